// Stand-in for BepInEx's plug-in model (BepInPlugin, BepInDependency, BaseUnityPlugin, PluginInfo,
// Paths, Chainloader). The host loads plug-in types itself through Chainloader.LoadPlugins; each one
// gets its own GameObject, a log source named after it and a config file <GUID>.cfg.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency = 2
        }

        public BepInDependency(string dependencyGuid, DependencyFlags flags)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Reads the subclass's [BepInPlugin]. When the Chainloader is loading this plug-in, its
        /// PluginInfo gets the instance here, before Awake runs.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) && info.Instance == null)
                info.Instance = this;
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>For the host: the folder that holds BepInEx/config. Defaults to the current directory.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();

        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins, keyed by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// For the host: loads each plug-in type on a GameObject named after it (its Awake runs) and
        /// registers it by GUID. Destroying a returned plug-in's gameObject runs its OnDestroy.
        /// </summary>
        public static BaseUnityPlugin[] LoadPlugins(params Type[] pluginTypes)
        {
            var plugins = new BaseUnityPlugin[pluginTypes.Length];
            for (int i = 0; i < pluginTypes.Length; i++)
            {
                var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginTypes[i], typeof(BepInPlugin));
                if (metadata == null)
                    throw new ArgumentException(pluginTypes[i].FullName + " has no [BepInPlugin] attribute.");
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(pluginTypes[i]);
                plugins[i] = info.Instance;
            }
            return plugins;
        }
    }
}
