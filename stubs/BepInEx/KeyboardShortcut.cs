// Stand-in for BepInEx.Configuration's KeyboardShortcut: a main key with modifier keys, written as "V + LeftShift"
// (main key first) and read back from that form.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers.Any())
            {
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            }
            List<KeyCode> keys = new List<KeyCode> { mainKey };
            foreach (KeyCode modifier in modifiers.Distinct().OrderBy(k => k))
            {
                if (modifier != KeyCode.None && modifier != mainKey)
                {
                    keys.Add(modifier);
                }
            }
            allKeys = keys.ToArray();
        }

        public KeyCode MainKey
        {
            get { return allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None; }
        }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return allKeys == null ? Enumerable.Empty<KeyCode>() : allKeys.Skip(1); }
        }

        // The file form: "V + LeftShift", or "None" when no key is set.
        public string Serialize()
        {
            return allKeys == null || allKeys.Length == 0 ? KeyCode.None.ToString() : string.Join(" + ", allKeys.Select(k => k.ToString()).ToArray());
        }

        // Reads the file form back; text that names no keys gives Empty.
        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] parts = str.Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true))
                .ToArray();
            if (parts.Length == 0)
            {
                return Empty;
            }
            return new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
        }

        // "V + LeftShift" as in the file, or "Not set" when there is no main key, as BepInEx shows it.
        public override string ToString()
        {
            return MainKey == KeyCode.None ? "Not set" : Serialize();
        }

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && Equals(other);
        }

        public override int GetHashCode()
        {
            int hash = (int)MainKey;
            foreach (KeyCode k in Modifiers)
            {
                hash = hash * 397 ^ (int)k;
            }
            return hash;
        }
    }
}
