// Plain stand-in of Valheim's own classes: attacks, projectiles, area damage and spawn abilities.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something fired or thrown that carries a hit.</summary>
public partial interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

/// <summary>A non-character target creatures may attack (pieces).</summary>
public partial class StaticTarget : MonoBehaviour
{
    public Vector3 GetCenter()
    {
        return transform.position;
    }
}

/// <summary>One attack of a weapon: melee sweep or fired projectile.</summary>
[System.Serializable]
public partial class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile,
        None,
        Area,
    }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_consumeItem;
    public bool m_hitTerrain = true;
    public float m_attackStamina = 20f;
    public float m_attackHitNoise = 30f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;
    public bool m_lowerDamagePerHit = true;
    public float m_attackDuration = 0.5f;
    public GameObject m_spawnOnTrigger;
    public GameObject m_spawnOnHit;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectiles = 1;

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;
    public GameObject m_lastProjectile;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    /// <summary>The hit this attack deals with the weapon.</summary>
    public HitData BuildHit(Humanoid character, ItemDrop.ItemData weapon)
    {
        HitData hit = new HitData();
        hit.m_damage = weapon.GetDamage();
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_pushForce = weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_backstabBonus = weapon.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_toolTier = (short)weapon.m_shared.m_toolTier;
        hit.m_skill = weapon.m_shared.m_skillType;
        hit.m_dodgeable = weapon.m_shared.m_dodgeable;
        hit.m_blockable = weapon.m_shared.m_blockable;
        hit.m_itemLevel = (byte)weapon.m_quality;
        hit.m_itemWorldLevel = (byte)weapon.m_worldLevel;
        if (weapon.m_shared.m_attackStatusEffect != null)
        {
            hit.m_statusEffectHash = weapon.m_shared.m_attackStatusEffect.NameHash();
        }
        hit.SetAttacker(character);
        character.GetSEMan()?.ModifyAttack(weapon.m_shared.m_skillType, ref hit);
        return hit;
    }

    /// <summary>Performs the attack at once: fires the projectile or hits what is in reach.</summary>
    public bool Start(Humanoid character, Rigidbody body, ItemDrop.ItemData weapon, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        if (character == null || weapon == null)
        {
            return false;
        }
        HitData hit = BuildHit(character, weapon);
        if (m_attackProjectile != null)
        {
            FireProjectile(character, weapon, hit, target);
        }
        else
        {
            MeleeHit(character, hit, target);
        }
        if (m_spawnOnTrigger != null)
        {
            GameObject go = Object.Instantiate(m_spawnOnTrigger, character.transform.position, character.transform.rotation);
            foreach (IProjectile p in go.GetComponentsInChildren<IProjectile>())
            {
                p.Setup(character, character.transform.forward * m_projectileVel, m_attackHitNoise, hit.Clone(), weapon, null);
            }
        }
        if (m_consumeItem)
        {
            Inventory inv = character.GetInventory();
            if (weapon.m_stack <= 1)
            {
                character.UnequipItem(weapon, false);
                inv.RemoveItem(weapon);
            }
            else
            {
                inv.RemoveItem(weapon, 1);
            }
        }
        return true;
    }

    public void FireProjectile(Humanoid character, ItemDrop.ItemData weapon, HitData hit, Character target)
    {
        Vector3 from = character.GetEyePoint() + character.transform.forward * 0.5f;
        Vector3 dir = target != null ? (target.GetCenterPoint() - from).normalized : character.GetLookDir();
        if (dir.sqrMagnitude < 0.0001f)
        {
            dir = character.transform.forward;
        }
        for (int i = 0; i < Mathf.Max(1, m_projectiles); i++)
        {
            GameObject go = Object.Instantiate(m_attackProjectile, from, Quaternion.LookRotation(dir));
            m_lastProjectile = go;
            weapon.m_lastProjectile = go;
            IProjectile p = go.GetComponent<IProjectile>();
            if (p != null)
            {
                p.Setup(character, dir * m_projectileVel, m_attackHitNoise, hit.Clone(), weapon, m_ammoItem ?? weapon);
            }
        }
    }

    /// <summary>Hits every enemy and destructible in front of the attacker within reach.</summary>
    public void MeleeHit(Humanoid character, HitData hit, Character target)
    {
        Vector3 origin = character.transform.position;
        Vector3 forward = character.GetLookDir();
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : character.transform.forward;
        float reach = m_attackRange + character.GetRadius();
        List<IDestructible> hits = new List<IDestructible>();
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == character || c.IsDead())
            {
                continue;
            }
            Vector3 to = c.transform.position - origin;
            float dist = to.magnitude - c.GetRadius();
            to.y = 0f;
            bool inFront = to.sqrMagnitude < 0.0001f || Vector3.Angle(forward, to) <= m_attackAngle * 0.5f + 5f;
            if (c == target || (dist <= reach && inFront && (character.IsPlayer() || BaseAI.IsEnemy(character, c))))
            {
                if (c == target && dist > reach + 1f)
                {
                    continue;
                }
                hits.Add(c);
            }
        }
        if (character.IsPlayer() || m_hitTerrain)
        {
            foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (mb is IDestructible d && !(mb is Character) && mb.gameObject != character.gameObject)
                {
                    Vector3 to = mb.transform.position - origin;
                    if (to.magnitude <= reach + 0.5f && !hits.Contains(d))
                    {
                        to.y = 0f;
                        if (to.sqrMagnitude < 0.0001f || Vector3.Angle(forward, to) <= m_attackAngle * 0.5f + 5f)
                        {
                            hits.Add(d);
                        }
                    }
                }
            }
        }
        float split = m_lowerDamagePerHit && hits.Count > 2 ? 1f / (hits.Count * 0.75f) : 1f;
        foreach (IDestructible d in hits)
        {
            HitData h = hit.Clone();
            if (split < 1f)
            {
                h.m_damage.Modify(split);
            }
            Component comp = (Component)d;
            h.m_point = comp.transform.position + Vector3.up;
            h.m_dir = (comp.transform.position - origin).normalized;
            h.m_hitCollider = comp.GetComponentInChildren<Collider>();
            d.Damage(h);
            if (m_spawnOnHit != null)
            {
                Object.Instantiate(m_spawnOnHit, h.m_point, Quaternion.identity);
            }
        }
    }
}

/// <summary>Area damage around where it is spawned (explosions, fire, frost clouds).</summary>
public partial class Aoe : MonoBehaviour, IProjectile
{
    public string m_name = "";
    public bool m_useAttackSettings = true;
    public HitData.DamageTypes m_damage;
    public bool m_scaleDamageByDistance;
    public bool m_dodgeable;
    public bool m_blockable;
    public int m_toolTier;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public bool m_hitCharacters = true;
    public bool m_hitProps = true;
    public float m_radius = 4f;
    public float m_ttl = 4f;
    public GameObject m_spawnOnHitTerrain;
    public Character m_owner;
    public ItemDrop.ItemData m_itemData;
    public ItemDrop.ItemData m_ammo;
    public HitData m_hitData;
    public ZNetView m_nview;
    public bool m_didHit;
    public float m_lifeTime;

    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
    }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_itemData = item;
        m_ammo = ammo;
        m_hitData = hitData;
        if (hitData != null && m_useAttackSettings)
        {
            m_damage = hitData.m_damage;
        }
    }

    public void Start()
    {
        if (m_hitCharacters && !m_didHit)
        {
            DoHits();
        }
    }

    public void FixedUpdate()
    {
        m_lifeTime += Time.fixedDeltaTime;
        if (m_ttl > 0f && m_lifeTime > m_ttl)
        {
            Object.Destroy(gameObject);
        }
    }

    /// <summary>Damages every character (and prop) in the radius once.</summary>
    public void DoHits()
    {
        m_didHit = true;
        if (!m_damage.HaveDamage() && string.IsNullOrEmpty(m_statusEffect))
        {
            return;
        }
        Vector3 center = transform.position;
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == null || c.IsDead() || (c == m_owner && !m_hitOwner))
            {
                continue;
            }
            if (m_owner != null && c != m_owner)
            {
                bool enemy = BaseAI.IsEnemy(m_owner, c);
                if ((enemy && !m_hitEnemy) || (!enemy && !m_hitFriendly))
                {
                    continue;
                }
            }
            float dist = Vector3.Distance(c.GetCenterPoint(), center);
            if (dist > m_radius + c.GetRadius())
            {
                continue;
            }
            HitData hit = MakeHit(center, c.GetCenterPoint(), dist);
            c.Damage(hit);
        }
        if (m_hitProps)
        {
            foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (mb is IDestructible d && !(mb is Character) && Vector3.Distance(mb.transform.position, center) <= m_radius)
                {
                    d.Damage(MakeHit(center, mb.transform.position, Vector3.Distance(mb.transform.position, center)));
                }
            }
        }
    }

    public HitData MakeHit(Vector3 center, Vector3 at, float dist)
    {
        HitData hit = new HitData();
        hit.m_damage = m_damage;
        if (m_scaleDamageByDistance && m_radius > 0f)
        {
            hit.m_damage.Modify(Mathf.Clamp01(1f - dist / m_radius));
        }
        hit.m_point = at;
        hit.m_dir = (at - center).normalized;
        hit.m_pushForce = m_attackForce;
        hit.m_backstabBonus = m_backstabBonus;
        hit.m_toolTier = (short)m_toolTier;
        hit.m_dodgeable = m_dodgeable;
        hit.m_blockable = m_blockable;
        hit.m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode();
        hit.SetAttacker(m_owner);
        return hit;
    }
}

/// <summary>A flying projectile: moves with gravity, hits the first character or the ground.</summary>
public partial class Projectile : MonoBehaviour, IProjectile
{
    public HitData.HitType m_type = HitData.HitType.Undefined;
    public ZNetView m_nview;
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public ItemDrop.ItemData m_spawnItem;
    public HitData m_originalHitData;
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public string m_statusEffect = "";
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_drag;
    public float m_rayRadius;
    public float m_hitNoise = 50f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_hitWaterEffects = new EffectList();
    public bool m_respawnItemOnHit;
    public bool m_spawnOnTerrain = true;
    public bool m_spawnOnCharacters = true;
    public bool m_spawnOnTtl;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;
    public int m_spawnCount = 1;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public int m_randomSpawnOnHitCount = 1;
    public bool m_staticHitOnly;
    public bool m_groundHitOnly;
    public Vector3 m_spawnOffset = Vector3.zero;
    public bool m_copyProjectileRotation = true;
    public float m_rotateVisual;
    public Skills.SkillType m_skill;

    public Vector3 m_vel = Vector3.zero;
    public bool m_didHit;
    public float m_lifeTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Launches the projectile with its owner, velocity and hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_ammo = ammo;
        m_weapon = item;
        if (hitNoise >= 0f)
        {
            m_hitNoise = hitNoise;
        }
        if (hitData != null)
        {
            m_originalHitData = hitData;
            m_damage = hitData.m_damage;
            m_blockable = hitData.m_blockable;
            m_dodgeable = hitData.m_dodgeable;
            m_attackForce = hitData.m_pushForce;
            m_backstabBonus = hitData.m_backstabBonus;
            m_skill = hitData.m_skill;
            if (hitData.m_hitType != HitData.HitType.Undefined)
            {
                m_type = hitData.m_hitType;
            }
        }
        if (m_respawnItemOnHit)
        {
            m_spawnItem = item ?? ammo;
        }
        if (velocity.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(velocity.normalized);
        }
    }

    public void FixedUpdate()
    {
        if (m_didHit)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_lifeTime += dt;
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        if (m_drag > 0f)
        {
            m_vel *= Mathf.Clamp01(1f - m_drag * dt);
        }
        Vector3 to = from + m_vel * dt;
        if (CheckHits(from, to))
        {
            return;
        }
        transform.position = to;
        if (m_ttl > 0f && m_lifeTime > m_ttl)
        {
            if (m_spawnOnTtl)
            {
                SpawnOnHit(null, null, transform.position, Vector3.up);
            }
            DestroyNow();
        }
    }

    /// <summary>First character on the way, then the ground and the water.</summary>
    public bool CheckHits(Vector3 from, Vector3 to)
    {
        Vector3 seg = to - from;
        float len = seg.magnitude;
        Character best = null;
        float bestT = float.MaxValue;
        Vector3 bestPoint = to;
        if (!m_staticHitOnly && !m_groundHitOnly)
        {
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == m_owner || c.IsDead())
                {
                    continue;
                }
                Vector3 center = c.GetCenterPoint();
                float t = len > 0f ? Mathf.Clamp01(Vector3.Dot(center - from, seg) / (len * len)) : 0f;
                Vector3 closest = from + seg * t;
                float reach = Mathf.Max(c.GetRadius(), c.GetHeight() * 0.5f) + m_rayRadius + 0.2f;
                if (Vector3.Distance(closest, center) <= reach && t < bestT)
                {
                    best = c;
                    bestT = t;
                    bestPoint = closest;
                }
            }
        }
        if (best != null)
        {
            OnHit(ColliderOf(best.gameObject), bestPoint, false, -seg.normalized);
            return true;
        }
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(to) : 0f;
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
        if (to.y <= ground)
        {
            Vector3 p = new Vector3(to.x, ground, to.z);
            if (ground < water)
            {
                p.y = water;
                OnHit(null, p, true, Vector3.up);
            }
            else
            {
                OnHit(null, p, false, Vector3.up);
            }
            return true;
        }
        if (to.y <= water && from.y > water)
        {
            OnHit(null, new Vector3(to.x, water, to.z), true, Vector3.up);
            return true;
        }
        return false;
    }

    /// <summary>The collider of a hit object (one is added when it has none).</summary>
    public static Collider ColliderOf(GameObject go)
    {
        Collider c = go.GetComponentInChildren<Collider>();
        if (c == null)
        {
            c = go.AddComponent<CapsuleCollider>();
        }
        return c;
    }

    /// <summary>The object a collider belongs to (the destructible it is part of).</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null)
        {
            return null;
        }
        IDestructible d = collider.gameObject.GetComponentInParent<IDestructible>();
        if (d is Component c)
        {
            return c.gameObject;
        }
        if (collider.attachedRigidbody != null)
        {
            return collider.attachedRigidbody.gameObject;
        }
        return collider.gameObject;
    }

    /// <summary>The hit: damages what was struck, plays effects, spawns what it spawns, then goes away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit)
        {
            return;
        }
        GameObject go = collider != null ? FindHitObject(collider) : null;
        m_didHit = true;
        transform.position = hitPoint;
        IDestructible target = go != null ? go.GetComponent<IDestructible>() : null;
        if (target != null && !(target is Character ch && ch == m_owner))
        {
            HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData();
            hit.m_damage = m_damage;
            hit.m_pushForce = m_attackForce;
            hit.m_backstabBonus = m_backstabBonus;
            hit.m_dodgeable = m_dodgeable;
            hit.m_blockable = m_blockable;
            hit.m_ranged = true;
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.sqrMagnitude > 0f ? m_vel.normalized : transform.forward;
            hit.m_hitCollider = collider;
            hit.m_hitType = m_type != HitData.HitType.Undefined ? m_type
                : (m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit);
            if (!string.IsNullOrEmpty(m_statusEffect))
            {
                hit.m_statusEffectHash = m_statusEffect.GetStableHashCode();
            }
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
        if (water)
        {
            m_hitWaterEffects?.Create(hitPoint, Quaternion.identity);
        }
        else
        {
            m_hitEffects?.Create(hitPoint, Quaternion.identity);
        }
        if (m_aoe > 0f)
        {
            DoAOE(hitPoint, go);
        }
        bool hitCharacter = target is Character;
        bool spawn = hitCharacter ? m_spawnOnCharacters : (go == null ? m_spawnOnTerrain : true);
        if (spawn && (m_spawnOnHit != null || m_spawnItem != null || (m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0)))
        {
            SpawnOnHit(go, collider, hitPoint, normal);
        }
        DestroyNow();
    }

    /// <summary>Area damage around the hit point.</summary>
    public void DoAOE(Vector3 hitPoint, GameObject direct)
    {
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == null || c.IsDead() || c == m_owner || (direct != null && c.gameObject == direct))
            {
                continue;
            }
            if (Vector3.Distance(c.GetCenterPoint(), hitPoint) > m_aoe + c.GetRadius())
            {
                continue;
            }
            HitData hit = new HitData();
            hit.m_damage = m_damage;
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = (c.transform.position - hitPoint).normalized;
            hit.m_pushForce = m_attackForce;
            hit.m_ranged = true;
            hit.SetAttacker(m_owner);
            c.Damage(hit);
        }
    }

    /// <summary>What the projectile leaves behind (its item back, or a spawned object).</summary>
    public void SpawnOnHit(GameObject go, Collider collider, Vector3 at, Vector3 normal)
    {
        Quaternion rot = m_copyProjectileRotation ? transform.rotation : Quaternion.identity;
        if (m_spawnOnHit != null && Random.value <= m_spawnOnHitChance)
        {
            for (int i = 0; i < Mathf.Max(1, m_spawnCount); i++)
            {
                GameObject spawned = Object.Instantiate(m_spawnOnHit, at + m_spawnOffset, rot);
                foreach (IProjectile p in spawned.GetComponentsInChildren<IProjectile>())
                {
                    p.Setup(m_owner, m_vel, m_hitNoise, m_originalHitData, m_weapon, m_ammo);
                }
            }
        }
        if (m_spawnItem != null)
        {
            ItemDrop.DropItem(m_spawnItem, 1, at + Vector3.up * 0.2f, rot);
        }
        if (m_randomSpawnOnHit != null && m_randomSpawnOnHit.Count > 0)
        {
            for (int i = 0; i < Mathf.Max(1, m_randomSpawnOnHitCount); i++)
            {
                GameObject prefab = m_randomSpawnOnHit[Random.Range(0, m_randomSpawnOnHit.Count)];
                if (prefab != null)
                {
                    Object.Instantiate(prefab, at + m_spawnOffset, rot);
                }
            }
        }
    }

    public void DestroyNow()
    {
        if (this == null)
        {
            return;
        }
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }
}

/// <summary>An ability that spawns creatures or objects (summons).</summary>
public partial class SpawnAbility : MonoBehaviour, IProjectile
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public bool m_alertSpawnedCreature = true;
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    public float m_spawnRadius = 3f;
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
        Spawn();
    }

    /// <summary>Spawns its prefabs around itself.</summary>
    public void Spawn()
    {
        if (m_spawnPrefab == null)
        {
            return;
        }
        int n = Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < n; i++)
        {
            foreach (GameObject prefab in m_spawnPrefab)
            {
                if (prefab == null)
                {
                    continue;
                }
                Vector2 r = Random.insideUnitCircle * m_spawnRadius;
                Vector3 at = transform.position + new Vector3(r.x, 0f, r.y);
                GameObject go = Object.Instantiate(prefab, at, Quaternion.identity);
                Character c = go.GetComponent<Character>();
                if (c != null && m_owner != null && m_owner.IsTamed())
                {
                    c.SetTamed(true);
                }
                BaseAI ai = go.GetComponent<BaseAI>();
                if (ai != null && m_alertSpawnedCreature)
                {
                    ai.SetAlerted(true);
                }
            }
        }
    }
}

/// <summary>A dead character's body (looks only).</summary>
public partial class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public EffectList m_removeEffect = new EffectList();
    public float m_lifeTime;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// In this stub this gives only the object's own position. In Valheim it is the average
    /// position of the body parts.
    /// </summary>
    public Vector3 GetAverageBodyPosition()
    {
        return transform.position;
    }

    /// <summary>
    /// In this stub the body is empty, so every argument is ignored: the body gets no velocity, no
    /// color and no drops. In Valheim, Setup uses these values.
    /// </summary>
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
    }

    public void Update()
    {
        m_lifeTime += Time.deltaTime;
        if (m_ttl > 0f && m_lifeTime > m_ttl)
        {
            Object.Destroy(gameObject);
        }
    }
}
