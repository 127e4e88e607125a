// Stand-in for BepInEx's plug-in base, attribute, paths and chainloader: only what the plug-in
// and the example/tests use. Chainloader.LoadPlugins is how a run starts the plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource _logger;
        private ConfigFile _config;

        private BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();

        // Made on first use, so they do not depend on how the engine constructs components.
        public ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Name);
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));
    }

    public static class Paths
    {
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// <summary>Loads the DLL and puts each plug-in class on its own kept GameObject (Awake runs).</summary>
        public static List<BaseUnityPlugin> LoadPlugins(string dllPath)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            var asm = Assembly.LoadFrom(Path.GetFullPath(dllPath));
            var plugins = new List<BaseUnityPlugin>();
            foreach (var type in asm.GetTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (type.IsAbstract || info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                var go = new GameObject(info.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                plugins.Add((BaseUnityPlugin)go.AddComponent(type));
            }
            return plugins;
        }
    }
}
