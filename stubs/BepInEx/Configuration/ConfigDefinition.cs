// Small working replacement of BepInEx (written from the mod's callers).
using System;

namespace BepInEx.Configuration
{
    /// <summary>Section and key naming one setting.</summary>
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrEmpty(section)) throw new ArgumentException("section is empty");
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("key is empty");
            // This stub trims the names and checks no characters beyond empty, whereas BepInEx
            // rejects names with leading or trailing whitespace or with characters such as = or
            // brackets.
            Section = section.Trim();
            Key = key.Trim();
        }

        public bool Equals(ConfigDefinition other) => other is object && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>A setting's help text, allowed values and free tags (e.g. ConfigurationManagerAttributes).</summary>
    public partial class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty here, where BepInEx throws ArgumentNullException;
            // null tags become an empty array.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("", null);
    }

    /// <summary>What a setting may hold.</summary>
    public abstract partial class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        /// <summary>The nearest allowed value.</summary>
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Values between a minimum and a maximum (inclusive); others are clamped.</summary>
    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) +
            " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }
}
