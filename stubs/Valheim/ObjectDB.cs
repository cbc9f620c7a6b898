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

    public void UpdateItemHashes() => UpdateRegisters();

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());

    /// <summary>By hash; items added straight to m_items are found too.</summary>
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject go) && go != null) return go;
        foreach (GameObject item in m_items)
            if (item != null && item.name.GetStableHashCode() == hash) { m_itemByHash[hash] = item; return item; }
        return null;
    }

    public int GetPrefabHash(GameObject prefab) => prefab == null ? 0 : prefab.name.GetStableHashCode();

    /// <summary>Items whose shared data is of the type.</summary>
    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        var list = new List<ItemDrop>();
        foreach (GameObject go in m_items)
        {
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            if (d != null && d.m_itemData.m_shared.m_itemType == type && go.name.StartsWith(startWith ?? "")) list.Add(d);
        }
        return list;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        foreach (Recipe r in m_recipes)
        {
            if (r == null || r.m_item == null) continue;
            if (r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        }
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
    public float m_qualityResultAmountMultiplier = 1f;
    public int m_listSortWeight = 100;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);

    public CraftingStation GetRequiredStation(int quality) => m_craftingStation != null ? m_craftingStation : m_repairStation;

    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        return m_amount * craftMultiplier;
    }
}

/// <summary>A timed effect on a character; the base of every status effect.</summary>
public partial class StatusEffect : ScriptableObject
{
    [Flags]
    public enum StatusAttribute
    {
        None = 0,
        ColdResistance = 1,
        DoubleImpactDamage = 2,
        SailingPower = 4
    }

    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public bool m_cooldownIcon;
    public string m_tooltip = "";
    /// <summary>Shown on the status bar only, not in the character's effect list.</summary>
    public bool m_hidden;
    public StatusAttribute m_attributes;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public MessageHud.MessageType m_repeatMessageType = MessageHud.MessageType.TopLeft;
    public string m_repeatMessage = "";
    public float m_repeatInterval;
    public float m_cooldown;
    public string m_activationAnimation = "gpower";
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public float m_time;
    public Character m_character;
    public float m_msgTimer;
    public bool m_isNew = true;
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
    public float GetRemaningTime() => m_ttl - m_time;
    public float GetDuration() => m_time;
    public virtual string GetIconText() => m_ttl > 0f ? GetTimeString(m_ttl - m_time) : "";
    public virtual string GetTooltipString() => m_tooltip;
    public bool IsCooldown() => m_cooldownIcon;

    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyStealth(float baseStealth, ref float stealth) { }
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
    public float m_healthPerTickMinHealthPercentage;
    public float m_healthPerTick;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_healthOverTimeInterval = 5f;
    public float m_staminaOverTime;
    public float m_staminaOverTimeDuration;
    public float m_staminaDrainPerSec;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_eitrOverTime;
    public float m_eitrOverTimeDuration;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
    public float m_noiseModifier;
    public float m_stealthModifier;
    public float m_addMaxCarryWeight;
    public float m_speedModifier;
    public float m_maxMaxFallSpeed;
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

    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        if (m_healthRegenMultiplier > 1f) regenMultiplier += m_healthRegenMultiplier - 1f;
        else regenMultiplier *= m_healthRegenMultiplier;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        if (m_staminaRegenMultiplier > 1f) staminaRegen += m_staminaRegenMultiplier - 1f;
        else staminaRegen *= m_staminaRegenMultiplier;
    }

    public override void ModifyEitrRegen(ref float eitrRegen)
    {
        if (m_eitrRegenMultiplier > 1f) eitrRegen += m_eitrRegenMultiplier - 1f;
        else eitrRegen *= m_eitrRegenMultiplier;
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) => limit += m_addMaxCarryWeight;
    public override void ModifySpeed(float baseSpeed, ref float speed) => speed += baseSpeed * m_speedModifier;
    public override void ModifyFallDamage(float baseDamage, ref float damage) => damage += baseDamage * m_fallDamageModifier;
    public override void ModifyStealth(float baseStealth, ref float stealth) => stealth += baseStealth * m_stealthModifier;
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);
}

/// <summary>The wisp's mist-clearing effect.</summary>
public partial class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;
    public Vector3 m_offset = new Vector3(0f, 2f, 0f);
    public Vector3 m_offsetInterior = new Vector3(0.5f, 1.8f, 0f);
    public float m_maxDistance = 50f;
    public float m_ballAcceleration = 4f;
    public float m_ballMaxSpeed = 10f;
    public float m_ballFriction = 0.1f;
    public float m_noiseDistance = 1f;
    public float m_noiseDistanceInterior = 0.2f;
    public float m_noiseDistanceYScale = 1f;
    public float m_noiseSpeed = 1f;
    public float m_characterVelocityFactor = 1f;
    public float m_rotationSpeed = 1f;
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
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectEncumbered = "Encumbered".GetStableHashCode();
    public static readonly int s_statusEffectSoftDeath = "SoftDeath".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectShelter = "Shelter".GetStableHashCode();
    public static readonly int s_statusEffectCampFire = "CampFire".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectLightning = "Lightning".GetStableHashCode();
    public static readonly int s_statusEffectSmoked = "Smoked".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectTared = "Tared".GetStableHashCode();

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

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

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

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.Stop();
        m_statusEffects.Clear();
        UpdateAttributes();
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public bool HaveStatusEffectCategory(string cat)
    {
        foreach (StatusEffect se in m_statusEffects) if (se.m_category == cat && cat.Length > 0) return true;
        return false;
    }

    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value) => (m_statusEffectAttributes & (int)value) != 0;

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

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier); }
    public void ModifyEitrRegen(ref float eitrMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyEitrRegen(ref eitrMultiplier); }
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifySpeed(float baseSpeed, ref float speed) { foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed); }
    public void ModifyFallDamage(float baseDamage, ref float damage) { foreach (StatusEffect se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage); }
    public void ModifyStealth(float baseStealth, ref float stealth) { foreach (StatusEffect se in m_statusEffects) se.ModifyStealth(baseStealth, ref stealth); }
    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref modifiers); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
}

/// <summary>A player's skills and their levels.</summary>
public partial class Skills : MonoBehaviour
{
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
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Cooking = 105,
        Farming = 106,
        Crafting = 107,
        Ride = 110,
        All = 999
    }

    [Serializable]
    public partial class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public partial class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }

        /// <summary>Adds progress; true when a level was gained.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float need = GetNextLevelRequirement();
            if (m_accumulator < need) return false;
            m_level += 1f;
            m_level = Mathf.Clamp(m_level, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public float m_DeathLowerFactor = 0.25f;
    public bool m_useSkillCap;
    public float m_totalSkillCap = 600f;
    [NonSerialized] public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    [NonSerialized] public Player m_player;

    public void Awake()
    {
        m_skillData = new Dictionary<SkillType, Skill>();
        m_player = GetComponent<Player>();
    }

    public Skill GetSkill(SkillType skillType)
    {
        m_skillData ??= new Dictionary<SkillType, Skill>();
        if (m_skillData.TryGetValue(skillType, out Skill s)) return s;
        SkillDef def = m_skills.Find(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
        s = new Skill(def);
        m_skillData[skillType] = s;
        return s;
    }

    public float GetSkillLevel(SkillType skillType) => skillType == SkillType.None ? 0f : GetSkill(skillType).m_level;
    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        GetSkill(skillType).Raise(factor);
    }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
        {
            if (!string.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase)) continue;
            Skill s = GetSkill(t);
            s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f);
            return;
        }
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_skillData.Count);
        foreach (var kv in m_skillData)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value.m_level);
            pkg.Write(kv.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int n = pkg.ReadInt();
        m_skillData.Clear();
        for (int i = 0; i < n; i++)
        {
            Skill s = GetSkill((SkillType)pkg.ReadInt());
            s.m_level = pkg.ReadSingle();
            s.m_accumulator = pkg.ReadSingle();
        }
    }
}
