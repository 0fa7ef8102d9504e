// Stand-in for BepInEx: the chainloader that loads plug-in assemblies from a folder, orders them by dependency and starts each on its own GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static bool _started;
        private static bool _resolverHooked;

        // Loaded plug-ins by GUID, in load order.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads every plug-in found in pluginsFolder (default Paths.PluginPath). A second call before Quit does nothing.
        public static void Start(string pluginsFolder = null)
        {
            if (_started)
            {
                Log.LogWarning("Chainloader already started");
                return;
            }
            _started = true;
            if (pluginsFolder != null) Paths.PluginPath = Path.GetFullPath(pluginsFolder);
            string folder = Paths.PluginPath;
            if (!_resolverHooked)
            {
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                _resolverHooked = true;
            }
            Log.LogMessage("Chainloader started");

            var found = new Dictionary<string, PluginInfo>();
            foreach (PluginInfo info in Directory.Exists(folder) ? FindPlugins(folder) : Enumerable.Empty<PluginInfo>())
            {
                // The first plug-in found for a GUID wins, whatever its version, with files taken
                // in ordinal path order; BepInEx instead keeps the highest version of each GUID
                // and skips the others.
                if (found.ContainsKey(info.Metadata.GUID))
                    Log.LogWarning("Skipping [" + info + "] because a plug-in with GUID " + info.Metadata.GUID + " was already found");
                else found[info.Metadata.GUID] = info;
            }
            Log.LogInfo(found.Count + " plugins to load");

            foreach (PluginInfo info in Order(found))
            {
                // This checks only whether each hard dependency has loaded; this stub's
                // BepInDependency carries no version, so no minimum dependency version is compared
                // as BepInEx does.
                string[] missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                Load(info);
            }
            Log.LogMessage("Chainloader startup complete");
        }

        // Host exit: destroys the plug-in objects in reverse load order (OnDisable, OnDestroy), then forgets them.
        public static void Quit()
        {
            for (int i = Objects.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (Objects[i] != null) UnityEngine.Object.DestroyImmediate(Objects[i]);
                }
                catch (Exception e)
                {
                    Log.LogError("Error while destroying " + Objects[i].name + ": " + e);
                }
            }
            Objects.Clear();
            PluginInfos.Clear();
            _started = false;
        }

        private static void Load(PluginInfo info)
        {
            Log.LogInfo("Loading [" + info + "]");
            // BepInEx 5 adds every plug-in as a component of one shared manager GameObject; here
            // each plug-in gets its own object, named by its GUID, which is what lets Quit destroy
            // them one at a time.
            var go = new GameObject(info.Metadata.GUID);
            UnityEngine.Object.DontDestroyOnLoad(go);
            BaseUnityPlugin.NextInfo = info;
            try
            {
                var plugin = (BaseUnityPlugin)go.AddComponent(info.PluginType);
                if (plugin == null) throw new InvalidOperationException("the plug-in component could not be added");
                plugin.Info = info;
                info.Instance = plugin;
                PluginInfos[info.Metadata.GUID] = info;
                Objects.Add(go);
            }
            catch (Exception e)
            {
                Log.LogError("Error loading [" + info + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                UnityEngine.Object.DestroyImmediate(go);
            }
            finally
            {
                BaseUnityPlugin.NextInfo = null;
            }
        }

        private static IEnumerable<PluginInfo> FindPlugins(string folder)
        {
            foreach (string file in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly = LoadAssembly(file);
                if (assembly == null) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    BepInPlugin meta = MetadataHelper.GetMetadata(type);
                    if (meta == null) continue;
                    yield return new PluginInfo
                    {
                        Metadata = meta,
                        Dependencies = MetadataHelper.GetDependencies(type),
                        Location = file,
                        TypeName = type.FullName,
                        PluginType = type
                    };
                }
            }
        }

        // The copy already in the process if there is one (by simple name), else the file.
        private static Assembly LoadAssembly(string file)
        {
            AssemblyName name;
            try { name = AssemblyName.GetAssemblyName(file); }
            catch (BadImageFormatException) { return null; }
            Assembly loaded = Loaded(name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(new AssemblyName(name.Name)); }
            catch (Exception) { }
            try { return Assembly.LoadFrom(file); }
            catch (Exception e)
            {
                Log.LogWarning("Could not load " + Path.GetFileName(file) + ": " + e.Message);
                return null;
            }
        }

        private static Assembly Loaded(string simpleName) =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == simpleName);

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string simpleName = new AssemblyName(args.Name).Name;
            Assembly loaded = Loaded(simpleName);
            if (loaded != null) return loaded;
            string folder = Paths.PluginPath;
            if (!Directory.Exists(folder)) return null;
            string file = Directory.GetFiles(folder, simpleName + ".dll", SearchOption.AllDirectories).FirstOrDefault();
            return file == null ? null : Assembly.LoadFrom(file);
        }

        // Dependencies first (hard and soft ones that are present); otherwise by GUID. A cycle is logged and broken.
        private static List<PluginInfo> Order(Dictionary<string, PluginInfo> found)
        {
            var order = new List<PluginInfo>();
            var state = new Dictionary<string, int>();
            void Visit(PluginInfo info)
            {
                state.TryGetValue(info.Metadata.GUID, out int s);
                if (s == 2) return;
                if (s == 1)
                {
                    Log.LogWarning("Dependency cycle through [" + info + "]");
                    return;
                }
                state[info.Metadata.GUID] = 1;
                foreach (BepInDependency dep in info.Dependencies.OrderBy(d => d.DependencyGUID, StringComparer.Ordinal))
                    if (found.TryGetValue(dep.DependencyGUID, out PluginInfo target)) Visit(target);
                state[info.Metadata.GUID] = 2;
                order.Add(info);
            }
            foreach (PluginInfo info in found.Values.OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal)) Visit(info);
            return order;
        }
    }
}
