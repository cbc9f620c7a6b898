// Small working replacement of BepInEx (written from the mod's callers).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>A main key plus modifier keys, read from UnityEngine.Input.</summary>
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            var keys = new List<KeyCode> { mainKey };
            // With KeyCode.None as the main key, this stub silently drops the modifiers, where
            // BepInEx throws an ArgumentException.
            if (mainKey != KeyCode.None && modifiers != null)
                keys.AddRange(modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => (int)k));
            _allKeys = keys.ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => _allKeys == null ? Enumerable.Empty<KeyCode>() : _allKeys.Skip(1);

        /// <summary>True in the frame the main key went down while the modifiers are held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        /// <summary>True while the main key and the modifiers are held.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();

        /// <summary>
        /// This stub checks only that the modifiers are held, while BepInEx also requires that no
        /// other keys are down.
        /// </summary>
        private bool ModifiersHeld()
        {
            foreach (var k in Modifiers)
                if (!Input.GetKey(k)) return false;
            return true;
        }

        public string Serialize()
        {
            if (MainKey == KeyCode.None) return "None";
            return string.Join(" + ", _allKeys.Select(k => k.ToString()));
        }

        public static KeyboardShortcut Deserialize(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return Empty;
            // An unknown key name throws from Enum.Parse in this stub, where BepInEx logs an error
            // and returns Empty.
            var keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
            if (keys.Length == 0) return Empty;
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", _allKeys.Select(k => k.ToString()));

        public bool Equals(KeyboardShortcut other) =>
            MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);

        public override int GetHashCode()
        {
            int h = (int)MainKey;
            foreach (var k in Modifiers) h = h * 31 + (int)k;
            return h;
        }
    }
}
