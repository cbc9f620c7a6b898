// Plain stand-in of Valheim's own classes: one hit, its damage and how characters resist it.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Something that can be hit (characters, rocks, trees, pieces).</summary>
public partial interface IDestructible
{
    void Damage(HitData hit);
}

/// <summary>One hit: damage by type, where, from whom.</summary>
public partial class HitData
{
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512,
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak,
    }

    public enum HitType : byte
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
        Cart,
        Tree,
        Self,
        Structural,
        Turret,
        Boat,
        Stalagtite,
        Catapult,
        CinderFire,
    }

    /// <summary>A damage type with the modifier that applies to it.</summary>
    public partial struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    /// <summary>Damage amounts by type.</summary>
    public partial struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public DamageTypes Clone()
        {
            return this;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        /// <summary>All damage of the hit (characters ignore chop and pickaxe before it is counted).</summary>
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public float GetTotalPhysicalDamage()
        {
            return m_blunt + m_slash + m_pierce;
        }

        public bool HaveDamage()
        {
            return GetTotalDamage() > 0f;
        }

        /// <summary>Scales each type by the modifier that applies to it.</summary>
        public void ApplyResistance(DamageModifiers mods, out DamageModifier significant)
        {
            significant = DamageModifier.Normal;
            float most = 0f;
            Apply(ref m_blunt, mods.m_blunt, ref most, ref significant);
            Apply(ref m_slash, mods.m_slash, ref most, ref significant);
            Apply(ref m_pierce, mods.m_pierce, ref most, ref significant);
            Apply(ref m_chop, mods.m_chop, ref most, ref significant);
            Apply(ref m_pickaxe, mods.m_pickaxe, ref most, ref significant);
            Apply(ref m_fire, mods.m_fire, ref most, ref significant);
            Apply(ref m_frost, mods.m_frost, ref most, ref significant);
            Apply(ref m_lightning, mods.m_lightning, ref most, ref significant);
            Apply(ref m_poison, mods.m_poison, ref most, ref significant);
            Apply(ref m_spirit, mods.m_spirit, ref most, ref significant);
        }

        private static void Apply(ref float value, DamageModifier mod, ref float most, ref DamageModifier significant)
        {
            if (value <= 0f)
            {
                return;
            }
            float before = value;
            value *= DamageModifiers.Multiplier(mod);
            if (before > most)
            {
                most = before;
                significant = mod;
            }
        }

        public override string ToString()
        {
            return $"blunt {m_blunt} slash {m_slash} pierce {m_pierce} chop {m_chop} pickaxe {m_pickaxe} fire {m_fire} frost {m_frost} lightning {m_lightning} poison {m_poison} spirit {m_spirit}";
        }
    }

    /// <summary>How a character takes each damage type.</summary>
    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifiers Clone()
        {
            return this;
        }

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        public void SetModifier(DamageType type, DamageModifier mod)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = mod; break;
                case DamageType.Slash: m_slash = mod; break;
                case DamageType.Pierce: m_pierce = mod; break;
                case DamageType.Chop: m_chop = mod; break;
                case DamageType.Pickaxe: m_pickaxe = mod; break;
                case DamageType.Fire: m_fire = mod; break;
                case DamageType.Frost: m_frost = mod; break;
                case DamageType.Lightning: m_lightning = mod; break;
                case DamageType.Poison: m_poison = mod; break;
                case DamageType.Spirit: m_spirit = mod; break;
            }
        }

        /// <summary>Applies status-effect modifier pairs on top (a stronger resistance wins).</summary>
        public void Apply(List<DamageModPair> pairs)
        {
            if (pairs == null)
            {
                return;
            }
            // Every type that the pair's flags match is overwritten with the pair's modifier,
            // whatever its strength, so a later pair can replace a stronger resistance. Valheim's
            // own Apply keeps only the better of the old and new modifier.
            foreach (DamageModPair pair in pairs)
            {
                foreach (DamageType t in new[] { DamageType.Blunt, DamageType.Slash, DamageType.Pierce, DamageType.Chop,
                    DamageType.Pickaxe, DamageType.Fire, DamageType.Frost, DamageType.Lightning, DamageType.Poison, DamageType.Spirit })
                {
                    if ((pair.m_type & t) != 0)
                    {
                        SetModifier(t, pair.m_modifier);
                    }
                }
            }
        }

        /// <summary>The factor damage is multiplied by under a modifier.</summary>
        public static float Multiplier(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public byte m_itemLevel;
    public byte m_itemWorldLevel;
    public HitType m_hitType;
    public Collider m_hitCollider;

    public HitData()
    {
    }

    public HitData(float damage)
    {
        m_damage.m_damage = damage;
    }

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    /// <summary>The character that dealt the hit, if it is still around.</summary>
    public Character GetAttacker()
    {
        if (m_attacker.IsNone())
        {
            return null;
        }
        // The attacker is found by scanning Character.s_characters for a matching ZDOID, so an
        // attacker that is not a Character gives null here. Valheim's own GetAttacker looks the id
        // up through ZNetScene.
        foreach (Character c in Character.s_characters)
        {
            if (c != null && c.GetZDOID() == m_attacker)
            {
                return c;
            }
        }
        return null;
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    /// <summary>Applies a character's resistances; returns the modifier of the largest damage type.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        m_damage.ApplyResistance(modifiers, out significantModifier);
    }

    public override string ToString()
    {
        return $"HitData({m_damage}, type {m_hitType})";
    }
}
