// Stand-in for BepInEx.Configuration: settings bound per plugin and kept in a plain-text .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public string Section { get; }
    public string Key { get; }
    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => HashCode.Combine(Section, Key);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
}

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
    public Type ValueType { get; }
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be greater than maxValue");
        MinValue = minValue; MaxValue = maxValue;
    }
    public T MinValue { get; }
    public T MaxValue { get; }
    public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile owner, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        Owner = owner; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
        Type rangeType = Description.AcceptableValues?.ValueType;
        if (rangeType != null && rangeType != settingType) throw new ArgumentException($"{definition}: acceptable values of {rangeType.Name} for a {settingType.Name} setting");
    }
    internal ConfigFile Owner { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }
    protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    /// <summary>Takes a value read from the file (clamped, no event); false if it does not parse.</summary>
    internal abstract bool Load(string text);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T value;
    internal ConfigEntry(ConfigFile owner, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(owner, definition, typeof(T), defaultValue, description) { value = (T)ClampValue(defaultValue); }

    public event EventHandler SettingChanged;
    public new T DefaultValue => (T)base.DefaultValue;
    public override object BoxedValue { get => Value; set => Value = (T)value; }

    public T Value
    {
        get => value;
        set
        {
            T clamped = (T)ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(this.value, clamped)) return;
            this.value = clamped;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (Owner.SaveOnConfigSet) Owner.Save();
        }
    }

    internal override bool Load(string text)
    {
        if (!ConfigText.TryParse(text, typeof(T), out object parsed)) return false;
        value = (T)ClampValue(parsed);
        return true;
    }
}

public class ConfigFile
{
    readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
    readonly Dictionary<ConfigDefinition, string> unbound = new(); // raw values read from the file, not bound yet
    readonly object sync = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
        if (File.Exists(ConfigFilePath)) Read();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!typeof(IConvertible).IsAssignableFrom(typeof(T))) throw new ArgumentException($"Settings of type {typeof(T).Name} are not supported");
        var definition = new ConfigDefinition(CheckName(section), CheckName(key));
        ConfigEntry<T> entry;
        lock (sync)
        {
            if (entries.TryGetValue(definition, out ConfigEntryBase bound))
                return bound as ConfigEntry<T> ?? throw new InvalidOperationException($"{definition} is already bound as {bound.SettingType.Name}");
            entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (unbound.Remove(definition, out string saved)) entry.Load(saved);
            entries.Add(definition, entry);
        }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>Writes every bound entry and every raw value not bound yet, sections and keys in ordinal order.</summary>
    public void Save()
    {
        lock (sync)
        {
            var text = new StringBuilder();
            string section = null;
            foreach (ConfigDefinition d in entries.Keys.Concat(unbound.Keys).OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal))
            {
                if (d.Section != section) text.Append(section == null ? "[" : "\n[").Append(section = d.Section).Append("]\n");
                text.Append('\n');
                string value = unbound.GetValueOrDefault(d);
                if (entries.TryGetValue(d, out ConfigEntryBase e))
                {
                    foreach (string line in e.Description.Description.Replace("\r", "").Split('\n'))
                        if (line.Trim().Length > 0) text.Append("## ").Append(line).Append('\n');
                    text.Append("# Default value: ").Append(ConfigText.ToText(e.DefaultValue)).Append('\n');
                    value = ConfigText.ToText(e.BoxedValue);
                }
                text.Append(d.Key).Append(" = ").Append(value).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    void Read()
    {
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[' && line[^1] == ']') section = line[1..^1].Trim();
            else if (line.IndexOf('=') is int eq && eq > 0) unbound[new ConfigDefinition(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }

    static string CheckName(string name) => string.IsNullOrWhiteSpace(name) || name.Trim() != name || name.IndexOfAny("=[]#\r\n".ToCharArray()) >= 0
        ? throw new ArgumentException($"Invalid section or key name '{name}'") : name;
}

/// <summary>Values as the file holds them: invariant culture, bools as true/false, strings with \\ \n \r \t escaped.</summary>
static class ConfigText
{
    internal static string ToText(object value) => value switch
    {
        null => "",
        string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
        bool b => b ? "true" : "false",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };

    internal static bool TryParse(string text, Type type, out object value)
    {
        try
        {
            value = type == typeof(string) ? Unescape(text) : type.IsEnum ? Enum.Parse(type, text, true)
                : type == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return true;
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidCastException) { value = null; return false; }
    }

    static string Unescape(string text)
    {
        var s = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\\' && i + 1 < text.Length) { c = text[++i]; c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c; }
            s.Append(c);
        }
        return s.ToString();
    }
}
