using System;
using System.Collections.Generic;
using UnityEngine;

namespace Keystone
{
    // The maker's small settings kit: a mod registers under its name with its toggles and sliders,
    // and may hand it a panel of its own to draw under them.
    public static class Kit
    {
        static readonly Dictionary<string, Mod> mods = new Dictionary<string, Mod>();

        // A new registration under a name takes the old one's place.
        public static Mod Register(string name, string version, string description) =>
            mods[name] = new Mod(name, version, description);

        // The mod registered under the name, or null.
        public static Mod Find(string name) => mods.TryGetValue(name, out Mod mod) ? mod : null;
    }

    public sealed class Mod
    {
        public readonly string Name, Version, Description;
        public readonly List<Setting> Settings = new List<Setting>();
        // Drawn under the mod's settings while set.
        public Action Panel;

        internal Mod(string name, string version, string description)
        {
            Name = name;
            Version = version;
            Description = description;
        }

        public Toggle Toggle(string key, string label, bool value, string tip) =>
            Add(new Toggle(key, label, value, tip));

        public Slider Slider(string key, string label, float value, float min, float max, string unit,
            int decimals, string tip) => Add(new Slider(key, label, value, min, max, unit, decimals, tip));

        T Add<T>(T setting) where T : Setting
        {
            Settings.Add(setting);
            return setting;
        }
    }

    public abstract class Setting
    {
        public readonly string Key, Label, Tip;

        protected Setting(string key, string label, string tip)
        {
            Key = key;
            Label = label;
            Tip = tip;
        }
    }

    // A setting that is on or off; it reads as a bool.
    public sealed class Toggle : Setting
    {
        public bool Value;

        internal Toggle(string key, string label, bool value, string tip) : base(key, label, tip)
        {
            Value = value;
        }

        public static implicit operator bool(Toggle toggle) => toggle.Value;
    }

    // A number from Min to Max, shown in so many decimals and a unit; it reads as a float.
    public sealed class Slider : Setting
    {
        public float Value;
        public readonly float Min, Max;
        public readonly string Unit;
        public readonly int Decimals;

        internal Slider(string key, string label, float value, float min, float max, string unit,
            int decimals, string tip) : base(key, label, tip)
        {
            Value = value;
            Min = min;
            Max = max;
            Unit = unit;
            Decimals = decimals;
        }

        public static implicit operator float(Slider slider) => slider.Value;
    }

    public static class Names
    {
        // Whether an engine object goes by that name.
        public static bool Is(UnityEngine.Object thing, string name) => thing != null && thing.name == name;
    }

    public static class Host
    {
        // The small text style, for tips and a mod's own panel.
        public static readonly GUIStyle Small = new GUIStyle { fontSize = 11 };
    }
}
