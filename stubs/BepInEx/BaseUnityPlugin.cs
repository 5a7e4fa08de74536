// Stand-in for BepInEx's plugin base and attributes: BaseUnityPlugin (Config, Logger, Info, set up in the constructor
// so they exist when the plugin's Awake runs inside AddComponent), BepInPlugin, BepInDependency and PluginInfo.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version parsed;
            this.Version = System.Version.TryParse(Version, out parsed) ? parsed : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString()
        {
            return Metadata == null ? "(unknown plugin)" : Metadata.Name + " " + Metadata.Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Runs inside AddComponent, before Awake: finds the plugin's entry (made by Chainloader.Load, or made here when
        // a host adds the plugin itself) and opens its config file <Chainloader.ConfigPath>/<GUID>.cfg.
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException("Plugin type " + GetType().FullName + " has no BepInPlugin attribute.");
            }
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info))
            {
                info = new PluginInfo { Metadata = metadata };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Chainloader.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
