// Small working replacement of BepInEx (written from the mod's callers).
using System;
using System.IO;

namespace BepInEx.Configuration
{
    /// <summary>One bound setting, untyped.</summary>
    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        /// <summary>An auto-property: the mod swaps its backing field by reflection.</summary>
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues is for " + Description.AcceptableValues.ValueType + ", the setting is " + SettingType);
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                // Each failed parse creates and registers a new "Config" log source in this stub,
                // whereas BepInEx writes the same warning through its shared logger.
                BepInEx.Logging.Logger.CreateLogSource("Config").LogWarning(
                    $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
                return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        /// <summary>Writes the comment block above the setting in the .cfg file.</summary>
        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // Unlike BepInEx, an enum marked [Flags] gets no extra line saying several values may
            // be set at once, separated by commas.
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    /// <summary>One bound setting; setting Value clamps it, fires SettingChanged and (by default) saves the file.</summary>
    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;

        private T _typedValue;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        internal void RaiseSettingChanged(object sender)
        {
            // Handlers get EventArgs.Empty in this stub, while in BepInEx they receive the file's
            // SettingChangedEventArgs naming the changed entry.
            SettingChanged?.Invoke(sender, EventArgs.Empty);
        }

        internal override void RaiseTypedSettingChanged(object sender) => RaiseSettingChanged(sender);
    }

    public abstract partial class ConfigEntryBase
    {
        internal abstract void RaiseTypedSettingChanged(object sender);
    }

    /// <summary>Which setting changed (ConfigFile.SettingChanged).</summary>
    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }
}
