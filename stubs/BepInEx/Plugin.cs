// Stand-in for BepInEx: the plug-in base class, its attributes, plug-in info and the folder paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    // A plug-in component; its config file and log source come from its [BepInPlugin] attribute.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // Set by the chainloader while it adds a plug-in component, so Awake already sees the info.
        internal static PluginInfo NextInfo;

        private PluginInfo _info;
        private ConfigFile _config;
        private ManualLogSource _logger;

        public PluginInfo Info
        {
            get
            {
                if (_info != null) return _info;
                // A type without [BepInPlugin] still gets an info here, with null Metadata, and
                // Config and Logger fall back to the type's names; BepInEx's BaseUnityPlugin
                // constructor throws InvalidOperationException when the attribute is missing.
                BepInPlugin meta = MetadataHelper.GetMetadata(GetType());
                if (NextInfo != null && meta != null && NextInfo.Metadata.GUID == meta.GUID) _info = NextInfo;
                else _info = new PluginInfo { Metadata = meta, Dependencies = MetadataHelper.GetDependencies(GetType()), TypeName = GetType().FullName, Location = GetType().Assembly.Location };
                if (_info.Instance == null) _info.Instance = this;
                return _info;
            }
            internal set { _info = value; }
        }

        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Info.Metadata?.GUID ?? GetType().FullName) + ".cfg"), false);

        protected ManualLogSource Logger => _logger ??= BepInEx.Logging.Logger.CreateLogSource(Info.Metadata?.Name ?? GetType().Name);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version that cannot be parsed becomes 0.0 here; BepInEx also accepts semantic
            // versions such as 1.2.3-beta and gives null only when both parses fail.
            System.Version.TryParse(Version, out Version parsed);
            this.Version = parsed ?? new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    // What the chainloader knows of one plug-in.
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public string TypeName { get; internal set; }
        internal Type PluginType;

        public override string ToString() => Metadata == null ? TypeName : Metadata.Name + " " + Metadata.Version;
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType) =>
            (BepInPlugin)pluginType.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();

        public static BepInPlugin GetMetadata(object plugin) => GetMetadata(plugin.GetType());

        public static BepInDependency[] GetDependencies(Type pluginType) =>
            pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray();
    }

    // Folders the host may set; by default everything lies under "BepInEx" in the current directory.
    public static class Paths
    {
        private static string _root, _config, _plugins;

        public static string BepInExRootPath
        {
            get => _root ??= Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            set => _root = value;
        }

        public static string ConfigPath
        {
            get => _config ?? Path.Combine(BepInExRootPath, "config");
            set => _config = value;
        }

        public static string PluginPath
        {
            get => _plugins ?? Path.Combine(BepInExRootPath, "plugins");
            set => _plugins = value;
        }
    }
}
