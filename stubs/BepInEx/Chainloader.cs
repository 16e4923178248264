// Stand-in for BepInEx: the loader that starts plug-ins on a manager object and lists them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static GameObject manager;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static BaseUnityPlugin[] Start(Assembly assembly) => Start(assembly.GetTypes()
            .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToArray());

        public static BaseUnityPlugin[] Start(params Type[] pluginTypes)
        {
            if (!manager) { manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager); }
            var started = new List<BaseUnityPlugin>();
            // Types start in the given order with no dependency, incompatibility or process
            // checks, unlike BepInEx, which sorts and filters plug-ins by their attributes.
            foreach (var type in pluginTypes)
            {
                var guid = type.GetCustomAttribute<BepInPlugin>()?.GUID ?? throw new ArgumentException(type.FullName + " has no [BepInPlugin] attribute.");
                if (PluginInfos.TryGetValue(guid, out var loaded) && loaded.Instance) { Console.WriteLine($"[Warning:   BepInEx] Skipping {type.FullName}: {guid} is already loaded"); continue; }
                var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                PluginInfos[guid] = plugin.Info;
                started.Add(plugin);
            }
            return started.ToArray();
        }

        public static void Reset()
        {
            if (manager) UnityEngine.Object.DestroyImmediate(manager);
            manager = null;
            PluginInfos.Clear();
        }
    }
}
