// Stand-in for BepInEx.Configuration: settings bound per plugin and kept in a plain-text .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
        Tags = tags ?? new object[0];
    }
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    /// <summary>
    /// BepInEx throws when the minimum is not below the maximum; this stub accepts any pair.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue)
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }
    public T MinValue { get; }
    public T MaxValue { get; }
    public override object Clamp(object value) =>
        MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile owner, object defaultValue, ConfigDescription description)
    {
        Owner = owner;
        DefaultValue = defaultValue;
        Description = description ?? new ConfigDescription("");
    }
    internal ConfigFile Owner { get; }
    public ConfigDescription Description { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; }
    protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    /// <summary>Takes a value read from the file, clamped and without an event; a value that does not
    /// parse leaves the default.</summary>
    internal abstract void Load(string text);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T value;
    internal ConfigEntry(ConfigFile owner, T defaultValue, ConfigDescription description)
        : base(owner, defaultValue, description) { value = (T)ClampValue(defaultValue); }

    public event EventHandler SettingChanged;
    public override object BoxedValue => Value;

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

    internal override void Load(string text)
    {
        try
        {
            // A value that fails to parse is dropped silently here, while BepInEx logs a warning
            // for it.
            object parsed = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            value = (T)ClampValue(parsed);
        }
        catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException) { }
    }
}

/// <summary>One plugin's settings: read from the file when made, written back by Save.</summary>
public class ConfigFile
{
    readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
    readonly Dictionary<(string, string), string> unbound = new(); // read from the file, not bound yet

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        if (File.Exists(ConfigFilePath)) Read();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (entries.TryGetValue((section, key), out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
        var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
        if (unbound.Remove((section, key), out string saved)) entry.Load(saved);
        entries.Add((section, key), entry);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>Writes every bound entry and every value read but not bound yet, by section and key.</summary>
    public void Save()
    {
        var text = new StringBuilder();
        string section = null;
        foreach (var (s, key) in entries.Keys.Concat(unbound.Keys).OrderBy(k => k.Item1, StringComparer.Ordinal).ThenBy(k => k.Item2, StringComparer.Ordinal))
        {
            if (s != section) text.Append(section == null ? "[" : "\n[").Append(section = s).Append("]\n");
            string value = unbound.GetValueOrDefault((s, key));
            if (entries.TryGetValue((s, key), out ConfigEntryBase e))
            {
                text.Append("\n## ").Append(e.Description.Description.Replace("\n", " ")).Append('\n');
                // BepInEx also writes a setting-type line and, for a range, an acceptable-range
                // line; this stub writes neither.
                text.Append("# Default value: ").Append(ToText(e.DefaultValue)).Append('\n');
                value = ToText(e.BoxedValue);
            }
            text.Append(key).Append(" = ").Append(value).Append('\n');
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    static string ToText(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

    void Read()
    {
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
            else if (!line.StartsWith('#') && eq > 0) unbound[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
        }
    }
}
