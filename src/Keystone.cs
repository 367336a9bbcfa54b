using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Keystone
{
    // The maker's small settings kit: a mod registers under its name with its toggles and sliders,
    // and may hand it a panel of its own to draw under them. A value chosen in the window is kept in
    // a plain text file, a line each: mod, key and value, tab apart.
    public static class Kit
    {
        internal static readonly Dictionary<string, Mod> mods = new Dictionary<string, Mod>();
        public static readonly string SavedFile = Path.Combine(
            Path.GetDirectoryName(typeof(Kit).Assembly.Location), "PluginData", "Keystone.txt");

        // A new registration under a name takes the old one's place.
        public static Mod Register(string name, string version, string description) =>
            mods[name] = new Mod(name, version, description);

        // The mod registered under the name, or null.
        public static Mod Find(string name) => mods.TryGetValue(name, out Mod mod) ? mod : null;

        // The values saved, by mod and key; a missing or unreadable file means none.
        static Dictionary<string, string> Saved()
        {
            var values = new Dictionary<string, string>();
            try
            {
                foreach (string line in File.ReadAllLines(SavedFile))
                {
                    int cut = line.LastIndexOf('\t');
                    values[line.Substring(0, cut)] = line.Substring(cut + 1);
                }
            }
            catch (Exception) { values.Clear(); }
            return values;
        }

        internal static string Saved(string mod, string key) =>
            Saved().TryGetValue(mod + "\t" + key, out string value) ? value : null;

        internal static void Save(string mod, string key, string value)
        {
            Dictionary<string, string> values = Saved();
            values[mod + "\t" + key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(SavedFile));
            File.WriteAllLines(SavedFile, values.Select(v => v.Key + "\t" + v.Value));
        }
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

        // Each setting starts at the value saved for it, else at the value given.
        public Toggle Toggle(string key, string label, bool value, string tip) => Add(new Toggle(key, label,
            bool.TryParse(Kit.Saved(Name, key), out bool saved) ? saved : value, tip));

        public Slider Slider(string key, string label, float value, float min, float max, string unit,
            int decimals, string tip) => Add(new Slider(key, label, float.TryParse(Kit.Saved(Name, key),
            NumberStyles.Float, CultureInfo.InvariantCulture, out float saved) ? saved : value, min, max,
            unit, decimals, tip));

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

        // Draws the setting in the window; a value changed there is saved at once.
        internal abstract void Draw(string mod);
    }

    // A setting that is on or off; it reads as a bool.
    public sealed class Toggle : Setting
    {
        public bool Value;

        internal Toggle(string key, string label, bool value, string tip) : base(key, label, tip)
        {
            Value = value;
        }

        internal override void Draw(string mod)
        {
            bool now = GUILayout.Toggle(Value, Label);
            if (now != Value) Kit.Save(mod, Key, (Value = now).ToString());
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

        internal override void Draw(string mod)
        {
            GUILayout.Label((Label + ": " + Value.ToString("F" + Decimals) + " " + Unit).TrimEnd());
            float now = GUILayout.HorizontalSlider(Value, Min, Max);
            if (now != Value) Kit.Save(mod, Key, (Value = now).ToString(CultureInfo.InvariantCulture));
        }

        public static implicit operator float(Slider slider) => slider.Value;
    }

    public static class Names
    {
        // Whether an engine object goes by that name.
        public static bool Is(UnityEngine.Object thing, string name) => thing != null && thing.name == name;
    }

    // The settings window, kept across scenes: Alt+K shows and hides it.
    [KSPAddon(KSPAddon.Startup.Instantly, once: true)]
    public sealed class Host : MonoBehaviour
    {
        // The small text style, for tips and a mod's own panel.
        public static readonly GUIStyle Small = new GUIStyle { fontSize = 11 };
        bool shown;
        Rect window = new Rect(40f, 40f, 420f, 0f);

        void Awake() => DontDestroyOnLoad(gameObject);

        void Update()
        {
            if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && Input.GetKeyDown(KeyCode.K))
                shown = !shown;
        }

        void OnGUI()
        {
            if (shown) window = GUILayout.Window(0x4B53, window, Draw, "Keystone");
        }

        // Each mod: its name and version, its description, each setting with its tip, then its panel.
        static void Draw(int id)
        {
            foreach (Mod mod in Kit.mods.Values)
            {
                GUILayout.Label(mod.Name + " " + mod.Version);
                GUILayout.Label(mod.Description, Small);
                foreach (Setting setting in mod.Settings)
                {
                    setting.Draw(mod.Name);
                    GUILayout.Label(setting.Tip, Small);
                }
                mod.Panel?.Invoke();
            }
        }
    }
}
