// Plain stand-in of Valheim's own classes (ObjectDB, recipes, status effects, skills), written from the mod's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>The game's item prefabs, recipes and status effects.</summary>
public partial class ObjectDB : MonoBehaviour
{
    private static ObjectDB s_instance;
    public static ObjectDB instance => s_instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        s_instance = this;
        // Filling the lists with the vanilla prefabs when all three are empty is a step of this
        // stub only; the game's ObjectDB gets its items, recipes and status effects from its own
        // prefab.
        if (m_items.Count == 0 && m_recipes.Count == 0 && m_StatusEffects.Count == 0) VanillaPrefabs.FillObjectDB(this);
        UpdateRegisters();
    }

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    /// <summary>Rebuilds the by-hash index from m_items.</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());

    /// <summary>By hash; items added straight to m_items are found too.</summary>
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject go) && go != null) return go;
        // The scan of m_items, which caches any match in the index, is a fallback of this stub
        // only. The game's lookup reads m_itemByHash alone, so an item that is missing from the
        // index gives null there.
        foreach (GameObject item in m_items)
            if (item != null && item.name.GetStableHashCode() == hash) { m_itemByHash[hash] = item; return item; }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    public Recipe GetRecipe(string itemPrefabName)
    {
        foreach (Recipe r in m_recipes)
            if (r != null && r.m_item != null && r.m_item.gameObject.name == itemPrefabName) return r;
        return null;
    }
}

/// <summary>How to craft an item: the item, how many, the station and the materials.</summary>
public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>A timed effect on a character; the base of every status effect.</summary>
public partial class StatusEffect : ScriptableObject
{
    /// <summary>
    /// This stub defines only two flags; the game's enum has further attribute flags.
    /// </summary>
    [Flags]
    public enum StatusAttribute
    {
        None = 0,
        ColdResistance = 1,
    }

    public string m_name = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    /// <summary>Shown on the status bar only, not in the character's effect list.</summary>
    public bool m_hidden;
    public StatusAttribute m_attributes;
    public float m_cooldown;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public float m_time;
    public Character m_character;
    public int m_nameHash;
    [NonSerialized] public GameObject[] m_startEffectInstances;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    /// <summary>A copy that keeps this effect's name (and so its hash).</summary>
    public StatusEffect Clone()
    {
        StatusEffect se = UnityEngine.Object.Instantiate(this);
        se.name = name;
        se.m_nameHash = 0;
        return se;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (character != null && m_startEffects != null && m_startEffects.HasEffects())
            m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Stop()
    {
        if (m_startEffectInstances != null)
            foreach (GameObject go in m_startEffectInstances)
                if (go != null) UnityEngine.Object.Destroy(go);
        m_startEffectInstances = null;
        if (m_character != null && m_stopEffects != null && m_stopEffects.HasEffects())
            m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
    }

    public virtual void ResetTime() => m_time = 0f;
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual bool CanAdd(Character character) => true;

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }

    /// <summary>"1:05" style, or "65s"; with alwaysShowMinutes the minutes show even when zero.</summary>
    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int total = Mathf.CeilToInt(time);
        int min = total / 60, sec = total % 60;
        if (min > 0 || alwaysShowMinutes) return min + ":" + sec.ToString("00");
        return sufix ? sec + "s" : sec.ToString();
    }
}

/// <summary>A status effect that changes a character's stats while it lasts.</summary>
public partial class SE_Stats : StatusEffect
{
    public float m_tickInterval;
    public float m_healthPerTick;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_stealthModifier;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_fallDamageModifier;
    public float m_tickTimer;
    public float m_healthOverTimeTimer;
    public float m_healthOverTimeTicks;
    public float m_healthOverTimeTickHP;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthOverTime > 0f && m_healthOverTimeInterval > 0f)
        {
            if (m_healthOverTimeDuration <= 0f) m_healthOverTimeDuration = m_ttl;
            m_healthOverTimeTicks = m_healthOverTimeDuration / m_healthOverTimeInterval;
            m_healthOverTimeTickHP = m_healthOverTime / Mathf.Max(1f, m_healthOverTimeTicks);
        }
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_character == null) return;
        if (m_tickInterval > 0f)
        {
            m_tickTimer += dt;
            if (m_tickTimer >= m_tickInterval)
            {
                m_tickTimer = 0f;
                if (m_healthPerTick > 0f) m_character.Heal(m_healthPerTick, true);
            }
        }
        if (m_healthOverTimeTicks > 0f)
        {
            m_healthOverTimeTimer += dt;
            if (m_healthOverTimeTimer > m_healthOverTimeInterval)
            {
                m_healthOverTimeTimer = 0f;
                m_healthOverTimeTicks -= 1f;
                m_character.Heal(m_healthOverTimeTickHP, true);
            }
        }
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);
}

/// <summary>The wisp's mist-clearing effect.</summary>
public partial class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
    public Vector3 m_offset = new Vector3(0f, 2f, 0f);
    [NonSerialized] public GameObject m_ballInstance;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_ballPrefab != null && character != null)
            m_ballInstance = UnityEngine.Object.Instantiate(m_ballPrefab, character.transform.position + m_offset, Quaternion.identity);
    }

    public override void Stop()
    {
        base.Stop();
        if (m_ballInstance != null) UnityEngine.Object.Destroy(m_ballInstance);
        m_ballInstance = null;
    }
}

/// <summary>The status effects on one character.</summary>
public partial class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();

    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public readonly List<StatusEffect> m_removeStatusEffects = new List<StatusEffect>();
    public Character m_character;
    public ZNetView m_nview;
    public int m_statusEffectAttributes;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (nameHash == 0) return null;
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template != null ? AddStatusEffect(template, false, itemLevel, skillLevel) : null;
    }

    /// <summary>Adds a copy of the effect (or restarts the one already on).</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect se = statusEffect.Clone();
        se.name = statusEffect.name;
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        UpdateAttributes();
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        if (nameHash == 0) return false;
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            if (m_statusEffects[i].NameHash() != nameHash) continue;
            StatusEffect se = m_statusEffects[i];
            m_statusEffects.RemoveAt(i);
            se.Stop();
            UpdateAttributes();
            return true;
        }
        return false;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }

    private void UpdateAttributes()
    {
        m_statusEffectAttributes = 0;
        foreach (StatusEffect se in m_statusEffects) m_statusEffectAttributes |= (int)se.m_attributes;
    }

    /// <summary>Ticks the effects and drops the finished ones.</summary>
    public void Update(float dt)
    {
        m_removeStatusEffects.Clear();
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_removeStatusEffects.Add(se);
        }
        foreach (StatusEffect se in m_removeStatusEffects)
        {
            se.Stop();
            m_statusEffects.Remove(se);
        }
        if (m_removeStatusEffects.Count > 0) UpdateAttributes();
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref modifiers); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
}

/// <summary>A player's skills and their levels.</summary>
public partial class Skills : MonoBehaviour
{
    /// <summary>
    /// This stub has fewer values than the game's enum. Skills such as WoodCutting (13), Run or
    /// Swim are absent here, so only the listed types can be named.
    /// </summary>
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        Crossbows = 14,
        Crafting = 107,
        All = 999
    }

    [Serializable]
    public partial class SkillDef
    {
    }

    public partial class Skill
    {
    }

    [NonSerialized] public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    [NonSerialized] public Player m_player;

    public void Awake()
    {
        m_skillData = new Dictionary<SkillType, Skill>();
        m_player = GetComponent<Player>();
    }
}
