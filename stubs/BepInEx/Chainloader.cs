// Stand-in for BepInEx.Bootstrap's Chainloader: the table of loaded plugins by GUID, and the loader a host calls to
// create plugins, each on its own GameObject, in the order given. Load and ConfigPath are the stand-in's own entry
// points; BepInEx finds plugins in its plugins folder instead.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The folder for plugins' .cfg files (BepInEx's config folder); unless the host sets it, a fresh folder under
        // the temp folder for this process, so that runs do not see each other's settings.
        public static string ConfigPath { get; set; } =
            Path.Combine(Path.GetTempPath(), "standin-bepinex-" + System.Diagnostics.Process.GetCurrentProcess().Id, "config");

        // Creates each plugin on a GameObject named after its GUID, in order. Each plugin's entry is in PluginInfos
        // before its AddComponent (so its Awake sees the plugins before it and itself). A plugin whose hard
        // dependency is not loaded is skipped with an error, as BepInEx does.
        public static List<BaseUnityPlugin> Load(params Type[] pluginTypes)
        {
            List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
            foreach (Type type in pluginTypes)
            {
                BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (metadata == null)
                {
                    throw new ArgumentException(type.FullName + " has no BepInPlugin attribute.");
                }
                string missing = MissingHardDependency(type);
                if (missing != null)
                {
                    Console.WriteLine("[Error  :   BepInEx] Could not load [" + metadata.Name + " " + metadata.Version + "] because it has a missing dependency: " + missing);
                    continue;
                }
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                Console.WriteLine("[Info   :   BepInEx] Loading [" + metadata.Name + " " + metadata.Version + "]");
                GameObject host = new GameObject(metadata.GUID);
                loaded.Add((BaseUnityPlugin)host.AddComponent(type));
            }
            return loaded;
        }

        static string MissingHardDependency(Type type)
        {
            foreach (BepInDependency dependency in Attribute.GetCustomAttributes(type, typeof(BepInDependency)))
            {
                if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(dependency.DependencyGUID))
                {
                    return dependency.DependencyGUID;
                }
            }
            return null;
        }
    }
}
