// Plain stand-in of Valheim's own classes: what the world offers to harvest (destructibles, rocks, trees, pickables, plants).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Shared harvest helpers: health on the ZDO, drops around a point, removal.</summary>
public static partial class HarvestUtil
{
    /// <summary>Health on the ZDO when networked, else the health kept on the object (below 0: still full).</summary>
    public static float GetHealth(ZNetView nview, float max, float local)
    {
        return nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(ZDOVars.s_health, max) : (local < 0f ? max : local);
    }

    public static void SetHealth(ZNetView nview, float health)
    {
        if (nview != null && nview.IsValid())
        {
            nview.GetZDO().Set(ZDOVars.s_health, health);
        }
    }

    /// <summary>Damage a resource takes from a hit (tool tier gates it).</summary>
    public static float Resolve(HitData hit, HitData.DamageModifiers mods, int minToolTier)
    {
        if (hit.m_toolTier < minToolTier)
        {
            return 0f;
        }
        hit.ApplyResistance(mods, out HitData.DamageModifier _);
        return hit.GetTotalDamage();
    }

    /// <summary>Lands a hit: the damage (at least minDamage), the hit effect and the health left, written back.
    /// Returns false when the hit did nothing.</summary>
    public static bool Hit(HitData hit, HitData.DamageModifiers mods, int minToolTier, float minDamage, EffectList hitEffect, ZNetView nview, ref float health)
    {
        float damage = Resolve(hit, mods, minToolTier);
        if (damage <= 0f || damage < minDamage)
        {
            return false;
        }
        hitEffect?.Create(hit.m_point, Quaternion.identity);
        health -= damage;
        SetHealth(nview, health);
        return true;
    }

    public static void Drop(DropTable table, Vector3 at, float radius)
    {
        if (table == null)
        {
            return;
        }
        foreach (GameObject prefab in table.GetDropList())
        {
            Vector2 r = Random.insideUnitCircle * radius;
            GameObject go = Object.Instantiate(prefab, at + new Vector3(r.x, 0.3f, r.y), Quaternion.Euler(0f, Random.Range(0, 360), 0f));
            ItemDrop.OnCreateNew(go);
        }
    }

    public static void Remove(GameObject go, ZNetView nview)
    {
        if (ZNetScene.instance != null && nview != null && nview.IsValid())
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            Object.Destroy(go);
        }
    }
}

/// <summary>Loot dropped when the object is destroyed.</summary>
public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    public void OnDestroyed()
    {
        HarvestUtil.Drop(m_dropWhenDestroyed, transform.position + Vector3.up * m_spawnYOffset, 0.5f);
    }
}

/// <summary>A simple breakable object (stumps, nests, barrels...).</summary>
public partial class Destructible : MonoBehaviour, IDestructible
{
    public enum DestructibleType
    {
        None = 0,
        Default = 1,
        Tree = 2,
        Everything = 7,
    }

    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public float m_minDamageTreshold;
    public int m_minToolTier;
    public float m_ttl;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    public ZNetView m_nview;
    public bool m_destroyed;
    public float m_localHealth = -1f;
    public System.Action m_onDestroyed;
    public System.Action m_onDamaged;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth()
    {
        return HarvestUtil.GetHealth(m_nview, m_health, m_localHealth);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || m_destroyed)
        {
            return;
        }
        // This stub applies the hit locally by calling RPC_Damage directly, unlike Valheim, which
        // sends the hit to the object's owner as a networked call.
        RPC_Damage(ZNet.GetUID(), hit);
    }

    /// <summary>The owner's side of a hit: health down, destroyed at zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_destroyed)
        {
            return;
        }
        float health = GetHealth();
        if (!HarvestUtil.Hit(hit, m_damages, m_minToolTier, m_minDamageTreshold, m_hitEffect, m_nview, ref health))
        {
            return;
        }
        m_localHealth = health;
        m_onDamaged?.Invoke();
        if (health <= 0f)
        {
            Destroy(hit);
        }
    }

    public void Destroy(HitData hit = null)
    {
        if (m_destroyed)
        {
            return;
        }
        m_destroyed = true;
        m_onDestroyed?.Invoke();
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        if (drops != null)
        {
            drops.OnDestroyed();
        }
        if (m_spawnWhenDestroyed != null)
        {
            Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        }
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        HarvestUtil.Remove(gameObject, m_nview);
    }

    public void Update()
    {
        if (m_ttl > 0f)
        {
            m_ttl -= Time.deltaTime;
            if (m_ttl <= 0f)
            {
                Destroy();
            }
        }
    }
}

/// <summary>A rock to mine: one health pool, drops its ore when broken.</summary>
public partial class MineRock : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 2f;
    public bool m_removeWhenDestroyed = true;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();

    public ZNetView m_nview;
    public bool m_destroyed;
    public float m_localHealth = -1f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetHoverText()
    {
        return m_name;
    }

    public float GetHealth()
    {
        return HarvestUtil.GetHealth(m_nview, m_health, m_localHealth);
    }

    public void Damage(HitData hit)
    {
        if (hit == null || m_destroyed)
        {
            return;
        }
        float health = GetHealth();
        if (!HarvestUtil.Hit(hit, m_damageModifiers, m_minToolTier, 0f, m_hitEffect, m_nview, ref health))
        {
            return;
        }
        m_localHealth = health;
        if (health <= 0f)
        {
            m_destroyed = true;
            HarvestUtil.Drop(m_dropItems, hit.m_point != Vector3.zero ? hit.m_point : transform.position, 0.5f);
            m_destroyedEffect?.Create(transform.position, Quaternion.identity);
            if (m_removeWhenDestroyed)
            {
                HarvestUtil.Remove(gameObject, m_nview);
            }
        }
    }
}

/// <summary>A large rock in parts; the stand-in keeps one health pool for all of them.</summary>
public partial class MineRock5 : MonoBehaviour, IDestructible, Hoverable
{
    public string m_name = "";
    public float m_health = 2f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();

    public ZNetView m_nview;
    public bool m_destroyed;
    public float m_localHealth = -1f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetHoverText()
    {
        return m_name;
    }

    public float GetHealth()
    {
        return HarvestUtil.GetHealth(m_nview, m_health, m_localHealth);
    }

    public void Damage(HitData hit)
    {
        if (hit == null || m_destroyed)
        {
            return;
        }
        float health = GetHealth();
        if (!HarvestUtil.Hit(hit, m_damageModifiers, m_minToolTier, 0f, m_hitEffect, m_nview, ref health))
        {
            return;
        }
        m_localHealth = health;
        if (health <= 0f)
        {
            m_destroyed = true;
            HarvestUtil.Drop(m_dropItems, transform.position, 1f);
            m_destroyedEffect?.Create(transform.position, Quaternion.identity);
            HarvestUtil.Remove(gameObject, m_nview);
        }
    }
}

/// <summary>A standing tree: chopped down into a stub and a log.</summary>
public partial class TreeBase : MonoBehaviour, IDestructible, Hoverable
{
    public float m_health = 1f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public GameObject m_stubPrefab;
    public GameObject m_logPrefab;
    public Transform m_logSpawnPoint;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    public ZNetView m_nview;
    public bool m_destroyed;
    public float m_localHealth = -1f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetHoverText()
    {
        return "$prop_tree";
    }

    public float GetHealth()
    {
        return HarvestUtil.GetHealth(m_nview, m_health, m_localHealth);
    }

    public void Damage(HitData hit)
    {
        if (hit == null || m_destroyed)
        {
            return;
        }
        float health = GetHealth();
        if (!HarvestUtil.Hit(hit, m_damageModifiers, m_minToolTier, 0f, m_hitEffect, m_nview, ref health))
        {
            return;
        }
        m_localHealth = health;
        if (health <= 0f)
        {
            Shake();
            m_destroyed = true;
            m_destroyedEffect?.Create(transform.position, transform.rotation);
            if (m_stubPrefab != null)
            {
                Object.Instantiate(m_stubPrefab, transform.position, transform.rotation);
            }
            if (m_logPrefab != null)
            {
                Transform at = m_logSpawnPoint != null ? m_logSpawnPoint : transform;
                Object.Instantiate(m_logPrefab, at.position, at.rotation);
            }
            HarvestUtil.Drop(m_dropWhenDestroyed, transform.position + Vector3.up * m_spawnYOffset, 0.5f);
            HarvestUtil.Remove(gameObject, m_nview);
        }
    }

    /// <summary>
    /// Shake does nothing in this stub, unlike Valheim, where the tree visibly shakes when hit.
    /// </summary>
    public void Shake()
    {
    }
}

/// <summary>A fallen log: chopped into smaller logs and wood.</summary>
public partial class TreeLog : MonoBehaviour, IDestructible, Hoverable
{
    public float m_health = 60f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
    public bool m_useSubLogPointRotation;
    public float m_spawnDistance = 2f;

    public ZNetView m_nview;
    public bool m_destroyed;
    public float m_localHealth = -1f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetHoverText()
    {
        return "$prop_treelog";
    }

    public float GetHealth()
    {
        return HarvestUtil.GetHealth(m_nview, m_health, m_localHealth);
    }

    public void Damage(HitData hit)
    {
        if (hit == null || m_destroyed)
        {
            return;
        }
        float health = GetHealth();
        if (!HarvestUtil.Hit(hit, m_damages, m_minToolTier, 0f, m_hitEffect, m_nview, ref health))
        {
            return;
        }
        m_localHealth = health;
        if (health <= 0f)
        {
            m_destroyed = true;
            m_destroyedEffect?.Create(transform.position, transform.rotation);
            HarvestUtil.Drop(m_dropWhenDestroyed, transform.position, m_spawnDistance * 0.5f);
            if (m_subLogPrefab != null)
            {
                foreach (Transform t in m_subLogPoints)
                {
                    if (t != null)
                    {
                        Object.Instantiate(m_subLogPrefab, t.position, m_useSubLogPointRotation ? t.rotation : transform.rotation);
                    }
                }
            }
            HarvestUtil.Remove(gameObject, m_nview);
        }
    }
}

/// <summary>Something to pick (berries, mushrooms, crops); comes back after its respawn time.</summary>
public partial class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    public bool m_defaultPicked;
    public bool m_defaultEnabled = true;
    public GameObject m_hideWhenPicked;

    public ZNetView m_nview;
    public bool m_picked;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_picked = m_defaultPicked;
        if (m_nview != null && m_nview.IsValid())
        {
            m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, m_defaultPicked);
            m_nview.Register<int>("RPC_Pick", RPC_Pick);
            m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        }
        UpdateVisual();
    }

    public bool CanBePicked()
    {
        return !m_picked && m_defaultEnabled;
    }

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName))
        {
            return m_overrideName;
        }
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop != null ? drop.m_itemData.m_shared.m_name : name;
    }

    public string GetHoverText()
    {
        if (m_picked)
        {
            return "";
        }
        return GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!CanBePicked() || repeat)
        {
            return false;
        }
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Pick", 0);
        }
        else
        {
            RPC_Pick(0L, 0);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    /// <summary>Owner side of picking: drops the item and the extras, marks it picked.</summary>
    public void RPC_Pick(long sender, int bonus)
    {
        if (m_picked)
        {
            return;
        }
        Vector3 at = transform.position + Vector3.up * m_spawnOffset;
        m_pickEffector?.Create(at, Quaternion.identity);
        int amount = m_amount + bonus;
        if (m_itemPrefab != null)
        {
            Drop(m_itemPrefab, at, amount);
        }
        if (m_extraDrops != null && !m_extraDrops.IsEmpty())
        {
            foreach (ItemDrop.ItemData item in m_extraDrops.GetDropListItems())
            {
                ItemDrop.DropItem(item, item.m_stack, at, Quaternion.identity);
            }
        }
        SetPicked(true);
    }

    public void Drop(GameObject prefab, Vector3 at, int stack)
    {
        ItemDrop proto = prefab.GetComponent<ItemDrop>();
        if (proto == null)
        {
            Object.Instantiate(prefab, at, Quaternion.identity);
            return;
        }
        int max = Mathf.Max(1, proto.m_itemData.m_shared.m_maxStackSize);
        while (stack > 0)
        {
            GameObject go = Object.Instantiate(prefab, at, Quaternion.Euler(0f, Random.Range(0, 360), 0f));
            ItemDrop drop = go.GetComponent<ItemDrop>();
            int n = Mathf.Min(stack, max);
            drop.SetStack(n);
            stack -= n;
        }
    }

    public void RPC_SetPicked(long sender, bool picked)
    {
        SetPicked(picked);
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
            if (picked)
            {
                m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
            }
        }
        UpdateVisual();
        if (picked && m_respawnTimeMinutes <= 0f && m_hideWhenPicked == null)
        {
            HarvestUtil.Remove(gameObject, m_nview);
        }
    }

    public void UpdateVisual()
    {
        if (m_hideWhenPicked != null)
        {
            m_hideWhenPicked.SetActive(!m_picked);
        }
    }

    /// <summary>Grows back after the respawn time.</summary>
    public void Update()
    {
        if (!m_picked || m_respawnTimeMinutes <= 0f || m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
        {
            return;
        }
        long pickedAt = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L);
        System.TimeSpan since = ZNet.instance.GetTime() - new System.DateTime(pickedAt);
        if (since.TotalMinutes > m_respawnTimeMinutes)
        {
            SetPicked(false);
        }
    }
}

/// <summary>A sapling or crop: grows into one of its grown prefabs after its grow time.</summary>
public partial class Plant : MonoBehaviour, Hoverable
{
    public enum Status
    {
        Healthy,
        NoSun,
        NotEnoughSpace,
        WrongBiome,
        NoAttachPiece,
        TooHot,
    }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_minScale = 1f;
    public float m_maxScale = 1f;
    public Heightmap.Biome m_biome;
    public EffectList m_growEffect = new EffectList();

    public ZNetView m_nview;
    public Status m_status;
    public float m_updateTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && ZNet.instance != null
            && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
        {
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        }
    }

    public string GetHoverText()
    {
        return m_name + " ( $piece_plant_" + m_status.ToString().ToLowerInvariant() + " )";
    }

    public float GetGrowTime()
    {
        int seed = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid.GetHashCode() : 0;
        float t = new System.Random(seed).Next(0, 1000) / 1000f;
        return Mathf.Lerp(m_growTime, m_growTimeMax, t);
    }

    /// <summary>Seconds since planted (ZNet time; moving the plant time back makes it grow sooner).</summary>
    public double TimeSincePlanted()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null)
        {
            return 0.0;
        }
        long planted = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        return (ZNet.instance.GetTime() - new System.DateTime(planted)).TotalSeconds;
    }

    public void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 1f)
        {
            return;
        }
        m_updateTimer = 0f;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        // Only the biome is checked in this stub, so the status is only ever Healthy or
        // WrongBiome. Valheim also checks sunlight and growing space before a plant can grow.
        m_status = Status.Healthy;
        if (m_biome != Heightmap.Biome.None && Heightmap.FindBiome(transform.position) != Heightmap.Biome.None
            && (m_biome & Heightmap.FindBiome(transform.position)) == 0)
        {
            m_status = Status.WrongBiome;
            return;
        }
        if (TimeSincePlanted() > GetGrowTime())
        {
            Grow();
        }
    }

    /// <summary>Replaces the sapling with a grown prefab.</summary>
    public void Grow()
    {
        if (m_grownPrefabs == null || m_grownPrefabs.Length == 0)
        {
            return;
        }
        GameObject prefab = m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)];
        if (prefab != null)
        {
            GameObject go = Object.Instantiate(prefab, transform.position, transform.rotation);
            go.transform.localScale = Vector3.one * Random.Range(m_minScale, m_maxScale);
            m_growEffect?.Create(transform.position, transform.rotation);
        }
        HarvestUtil.Remove(gameObject, m_nview);
    }
}
