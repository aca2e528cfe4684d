// Stand-in for the mod loader's settings (BepInEx.Configuration): reads the plugin's cfg file,
// [Section] headers and Key = Value lines, and gives each bound setting its value or default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<(string Section, string Key), string> _values = new();

    public ConfigFile(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        string section = string.Empty;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            int equals = line.IndexOf('=');
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
            }
            else if (!line.StartsWith("#") && equals > 0)
            {
                _values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var entry = new ConfigEntry<T>(defaultValue);
        if (_values.TryGetValue((section, key), out string? text))
        {
            try
            {
                entry.Value = (T)Parse(typeof(T), text);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException)
            {
                // A value that doesn't parse keeps the default.
            }
        }

        return entry;
    }

    private static object Parse(Type type, string text)
    {
        if (type == typeof(KeyboardShortcut))
        {
            return KeyboardShortcut.Deserialize(text);
        }

        return type.IsEnum
            ? Enum.Parse(type, text)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

public class ConfigEntry<T>
{
    public ConfigEntry(T value) => Value = value;

    public T Value { get; set; }
}

public class KeyboardShortcut
{
    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        Modifiers = modifiers;
    }

    public KeyCode MainKey { get; }
    public KeyCode[] Modifiers { get; }

    // True only on the frame the main key goes down, with every modifier held.
    public bool IsDown() =>
        MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

    // The main key first and the modifiers after it: "R + LeftShift".
    public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

    public static KeyboardShortcut Deserialize(string text)
    {
        KeyCode[] keys = text.Split('+')
            .Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key.Trim()))
            .ToArray();
        return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
    }
}
