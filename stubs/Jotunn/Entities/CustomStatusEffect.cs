// Small working replacement of Jotunn (written from the mod's callers).

namespace Jotunn.Entities
{
    /// <summary>A status effect a mod adds to ObjectDB through ItemManager.AddStatusEffect.</summary>
    public partial class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        /// <summary>Jötunn would swap mock references for the real vanilla objects; here references are already real.</summary>
        public bool FixReference { get; set; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }

        public bool IsValid() => StatusEffect != null && !string.IsNullOrEmpty(StatusEffect.name);

        public override string ToString() => StatusEffect != null ? StatusEffect.name : "(null status effect)";
    }
}
