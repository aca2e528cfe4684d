// Stand-in for the mod loader (BepInEx): the plugin attribute and base class that src/ uses,
// written from its callers.
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string guid, string name, string version)
    {
        GUID = guid;
        Name = name;
        Version = version;
    }

    public string GUID { get; }
    public string Name { get; }
    public string Version { get; }
}

public class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
        Logger = new ManualLogSource(info.Name);
        Config = new ConfigFile(System.IO.Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }

    public ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
