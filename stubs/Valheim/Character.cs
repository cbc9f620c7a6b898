// Plain stand-in of Valheim's own classes: a living character (health, damage, death, level, faction).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A creature or player: health kept on its ZDO, damage with resistances, death with drops.</summary>
public partial class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        Dverger,
        PlayerSpawned,
        TrainingDummy,
    }

    /// <summary>Every live character.</summary>
    public static List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public bool m_flying;
    public float m_staggerDamageFactor;

    /// <summary>Base health at level 1.</summary>
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;

    public float m_walkSpeed = 5f;
    public float m_speed = 10f;
    public float m_turnSpeed = 300f;
    public float m_runSpeed = 20f;
    public float m_runTurnSpeed = 300f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_swimSpeed = 2f;

    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();

    public Transform m_eye;
    public GameObject m_visual;
    public Animator m_animator;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public SEMan m_seman;

    public HitData m_lastHit;
    public Vector3 m_pushForce = Vector3.zero;
    public Vector3 m_moveDir = Vector3.zero;
    public Vector3 m_lookDir = Vector3.forward;
    public Vector3 m_currentVel = Vector3.zero;
    public bool m_run;
    public bool m_walk;
    public bool m_dead;
    public bool m_swimming;
    public bool m_isFlyingNow;
    public int m_level = 1;
    public float m_staggerTimer;

    /// <summary>Runs when the character dies (drops, trackers).</summary>
    public System.Action m_onDeath;
    /// <summary>Runs on every hit taken (damage, attacker).</summary>
    public System.Action<float, Character> m_onDamaged;
    public System.Action<int> m_onLevelSet;

    /// <summary>Health/level/tame state when the character has no ZDO.</summary>
    public float m_localHealth = -1f;
    public float m_localMaxHealth = -1f;
    public bool m_localTamed;

    public int InNumShipVolumes { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        if (!s_characters.Contains(this))
        {
            s_characters.Add(this);
        }
        m_nview = GetComponent<ZNetView>();
        if (m_body == null)
        {
            m_body = GetComponent<Rigidbody>();
        }
        if (m_collider == null)
        {
            m_collider = GetComponent<CapsuleCollider>();
        }
        m_baseAI = GetComponent<BaseAI>();
        if (m_animator == null)
        {
            m_animator = GetComponentInChildren<Animator>();
        }
        m_lookDir = transform.forward;
        m_isFlyingNow = m_flying;
        m_seman = new SEMan(this, m_nview);
        ZDO zdo = GetZDOOrNull();
        if (zdo != null)
        {
            m_level = Mathf.Max(1, zdo.GetInt(ZDOVars.s_level, 1));
            if (zdo.GetFloat(ZDOVars.s_maxHealth, -1f) < 0f)
            {
                SetupMaxHealth();
            }
        }
        else
        {
            SetupMaxHealth();
        }
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    /// <summary>The ZDO of this character, or null when it has none (a plain GameObject).</summary>
    public ZDO GetZDOOrNull()
    {
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    public virtual void FixedUpdate()
    {
        if (IsDead())
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        if (m_staggerTimer > 0f)
        {
            m_staggerTimer -= dt;
        }
        m_seman?.Update(dt);
        UpdateMotion(dt);
    }

    /// <summary>Moves the character along its move direction and turns it towards its look direction.</summary>
    public virtual void UpdateMotion(float dt)
    {
        // This stub moves the transform (and the Rigidbody position) directly along the move
        // direction. It has no gravity, ground check or collision. Valheim instead drives movement
        // through the Rigidbody's physics.
        Vector3 dir = m_moveDir;
        dir.y = IsFlying() ? dir.y : 0f;
        if (dir.sqrMagnitude > 1f)
        {
            dir.Normalize();
        }
        float speed = GetMoveSpeed();
        m_currentVel = dir * speed;
        if (dir.sqrMagnitude > 0.0001f)
        {
            Vector3 pos = transform.position + m_currentVel * dt;
            transform.position = pos;
            if (m_body != null)
            {
                m_body.position = pos;
            }
        }
        Vector3 look = m_lookDir;
        look.y = 0f;
        if (look.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look.normalized),
                (m_run ? m_runTurnSpeed : m_turnSpeed) * dt);
        }
    }

    public float GetMoveSpeed()
    {
        if (IsSwimming())
        {
            return m_swimSpeed;
        }
        if (IsFlying())
        {
            return m_run ? m_flyFastSpeed : m_flySlowSpeed;
        }
        if (m_walk)
        {
            return m_walkSpeed;
        }
        return m_run ? m_runSpeed : m_speed;
    }

    // ---- damage ----------------------------------------------------------

    /// <summary>Deals a hit to this character (goes to its owner as RPC_Damage).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || this == null)
        {
            return;
        }
        // This stub calls RPC_Damage directly on the local instance. Valheim instead sends the hit
        // through the ZNetView as an RPC, so it runs on whichever peer owns the character.
        RPC_Damage(ZNet.GetUID(), hit);
    }

    /// <summary>The owner's side of a hit: resistances, status effect, then the damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // This stub has no owner check. Any instance that gets the call applies the hit. In
        // Valheim, RPC_Damage returns early unless the local ZNetView owns the object.
        if (hit == null || IsDead())
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (hit.m_hitType == HitData.HitType.Undefined && attacker != null)
        {
            hit.m_hitType = attacker.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        }
        // tools that fell trees and break rocks don't hurt creatures
        hit.m_damage.m_chop = 0f;
        hit.m_damage.m_pickaxe = 0f;
        HitData.DamageModifiers mods = GetDamageModifiers();
        hit.ApplyResistance(mods, out HitData.DamageModifier mod);
        OnDamagedBy(hit, attacker);
        if (hit.m_statusEffectHash != 0 && m_seman != null && hit.GetTotalDamage() > 0f)
        {
            m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
        }
        m_pushForce = hit.m_dir * hit.m_pushForce;
        ApplyDamage(hit, true, true, mod);
    }

    /// <summary>Hook for subclasses and AI: the character was hit by someone.</summary>
    public virtual void OnDamagedBy(HitData hit, Character attacker)
    {
        if (m_baseAI != null && attacker != null)
        {
            m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        }
        m_onDamaged?.Invoke(hit.GetTotalDamage(), attacker);
    }

    /// <summary>Takes the (already resisted) damage off the health; dies at zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (hit == null || IsDead())
        {
            return;
        }
        float total = hit.GetTotalDamage();
        if (showDamageText && DamageText.instance != null && total > 0f)
        {
            DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer());
        }
        m_lastHit = hit;
        if (total <= 0f)
        {
            return;
        }
        // This stub staggers only when a single hit passes the threshold, and then holds the
        // stagger for a fixed one second. Valheim adds up stagger damage across hits and compares
        // the running total against max health times m_staggerDamageFactor.
        if (hit.m_staggerMultiplier > 0f && m_staggerDamageFactor > 0f && total * hit.m_staggerMultiplier > GetMaxHealth() * m_staggerDamageFactor)
        {
            m_staggerTimer = 1f;
        }
        float health = GetHealth() - total;
        SetHealth(health);
        if (GetHealth() <= 0f && !IsDead())
        {
            OnDeath();
        }
    }

    /// <summary>Death: drops, messages, and the creature is removed from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead)
        {
            return;
        }
        m_dead = true;
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null && drop.enabled)
        {
            drop.OnDeath();
        }
        m_onDeath?.Invoke();
        if (m_baseAI != null && !string.IsNullOrEmpty(m_baseAI.m_deathMessage) && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, m_baseAI.m_deathMessage);
        }
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
        {
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        }
        s_characters.Remove(this);
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }

    public HitData.DamageModifiers GetDamageModifiers(Collider weakspot = null)
    {
        HitData.DamageModifiers mods = m_damageModifiers.Clone();
        ApplyArmorDamageMods(ref mods);
        m_seman?.ModifyDamageMods(ref mods);
        return mods;
    }

    /// <summary>Gear resistances (humanoids).</summary>
    public virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
    }

    // ---- health ----------------------------------------------------------

    public virtual float GetHealth()
    {
        ZDO zdo = GetZDOOrNull();
        if (zdo != null)
        {
            return zdo.GetFloat(ZDOVars.s_health, GetMaxHealth());
        }
        return m_localHealth < 0f ? GetMaxHealth() : m_localHealth;
    }

    /// <summary>Sets the health (clamped to 0..max).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health)
    {
        float max = GetMaxHealth();
        if (health < 0f)
        {
            health = 0f;
        }
        if (health > max)
        {
            health = max;
        }
        ZDO zdo = GetZDOOrNull();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_health, health);
        }
        m_localHealth = health;
    }

    public float GetMaxHealth()
    {
        ZDO zdo = GetZDOOrNull();
        if (zdo != null)
        {
            float max = zdo.GetFloat(ZDOVars.s_maxHealth, -1f);
            if (max >= 0f)
            {
                return max;
            }
        }
        return m_localMaxHealth < 0f ? GetMaxHealthBase() * Mathf.Max(1, m_level) : m_localMaxHealth;
    }

    public void SetMaxHealth(float health)
    {
        ZDO zdo = GetZDOOrNull();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_maxHealth, health);
        }
        m_localMaxHealth = health;
        if (GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    /// <summary>Base health of this kind of creature (before level).</summary>
    public float GetMaxHealthBase()
    {
        return m_health;
    }

    /// <summary>Max health from base health and level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMaxHealth()
    {
        int level = GetLevel();
        SetMaxHealth(GetMaxHealthBase() * level);
    }

    public float GetHealthPercentage()
    {
        float max = GetMaxHealth();
        return max > 0f ? GetHealth() / max : 0f;
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead())
        {
            return;
        }
        float before = GetHealth();
        float after = Mathf.Min(before + hp, GetMaxHealth());
        if (after > before)
        {
            SetHealth(after);
        }
    }

    public virtual bool IsDead()
    {
        return m_dead;
    }

    // ---- level, faction, tame ------------------------------------------------

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        if (level < 1)
        {
            return;
        }
        m_level = level;
        ZDO zdo = GetZDOOrNull();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_level, level);
        }
        SetupMaxHealth();
        m_onLevelSet?.Invoke(level);
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public string GetGroup()
    {
        return m_group;
    }

    public bool IsTamed()
    {
        ZDO zdo = GetZDOOrNull();
        if (zdo != null)
        {
            return zdo.GetBool(ZDOVars.s_tamed, false);
        }
        return m_localTamed;
    }

    public void SetTamed(bool tamed)
    {
        m_localTamed = tamed;
        ZDO zdo = GetZDOOrNull();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_tamed, tamed);
        }
        if (m_baseAI != null && tamed)
        {
            m_baseAI.SetAlerted(false);
        }
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public BaseAI GetBaseAI()
    {
        return m_baseAI;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public ZDOID GetZDOID()
    {
        ZDO zdo = GetZDOOrNull();
        return zdo != null ? zdo.m_uid : ZDOID.None;
    }

    // ---- hover -----------------------------------------------------------

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable != null ? tameable.GetHoverText() : "";
    }

    /// <summary>The shown name: a player's name, a tame's given name, else the creature's name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName()
    {
        if (this is Player player)
        {
            return player.GetPlayerName();
        }
        Tameable tameable = GetComponent<Tameable>();
        if (tameable != null)
        {
            return tameable.GetHoverName();
        }
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    // ---- body and motion ----------------------------------------------------

    public float GetHeight()
    {
        return m_collider != null ? m_collider.height * transform.localScale.y : 1.8f * transform.localScale.y;
    }

    public float GetRadius()
    {
        return m_collider != null ? m_collider.radius * transform.localScale.x : 0.5f * transform.localScale.x;
    }

    public Vector3 GetCenterPoint()
    {
        return transform.position + Vector3.up * (GetHeight() * 0.5f);
    }

    public Vector3 GetTopPoint()
    {
        return transform.position + Vector3.up * GetHeight();
    }

    public Vector3 GetEyePoint()
    {
        return m_eye != null ? m_eye.position : transform.position + Vector3.up * (GetHeight() * 0.9f);
    }

    public Vector3 GetHeadPoint()
    {
        return GetEyePoint();
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir.sqrMagnitude > 0f ? m_lookDir : transform.forward;
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 0.0001f)
        {
            m_lookDir = dir.normalized;
        }
    }

    public Vector3 GetVelocity()
    {
        if (m_body != null && m_body.linearVelocity.sqrMagnitude > 0f)
        {
            return m_body.linearVelocity;
        }
        return m_currentVel;
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public bool IsRunning()
    {
        return m_run && m_moveDir.sqrMagnitude > 0.01f;
    }

    public bool IsSwimming()
    {
        return m_swimming;
    }

    public bool IsFlying()
    {
        return m_flying && m_isFlyingNow;
    }

    public void TakeOff()
    {
        m_isFlyingNow = true;
    }

    public void Land()
    {
        m_isFlyingNow = false;
    }

    public bool IsStaggering()
    {
        return m_staggerTimer > 0f;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        return false;
    }

    public virtual bool IsAttachedToShip()
    {
        return false;
    }

    /// <summary>Dungeons and other interiors live high above the world.</summary>
    public bool InInterior()
    {
        return transform.position.y > 3000f;
    }

    public virtual bool IsSitting()
    {
        return false;
    }

    /// <summary>Shows a message to this character (players only).</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool localize = true)
    {
    }

    // ---- lookups -----------------------------------------------------------

    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(c => c == null);
        return s_characters;
    }
}
