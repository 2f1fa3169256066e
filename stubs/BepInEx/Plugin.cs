// Stand-in for the BepInEx loader: plug-in base class and attributes, folders, the chainloader and log sources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>The loader's folders, all under the folder the host picks with SetRoot.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        /// <summary>
        /// BepInEx fills these paths from the game's location when it starts; in this stub they
        /// stay null until SetRoot is called.
        /// </summary>
        public static void SetRoot(string folder)
        {
            GameRootPath = Path.GetFullPath(folder);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }

    /// <summary>Config, Logger and Info are ready from the constructor, so before Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            if (Paths.ConfigPath == null) throw new InvalidOperationException("BepInEx.Paths.SetRoot was not called");
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) || info.Instance != null)
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Starts the [BepInPlugin] classes of the assembly on one new GameObject, as the loader does:
        /// each is added as a component, so the engine runs its Awake and OnEnable. A plug-in whose
        /// GUID is already loaded and alive, or whose hard dependency is missing, is skipped.
        /// Returns the plug-ins created.
        /// </summary>
        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            var found = assembly.GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (type: t, meta: t.GetCustomAttribute<BepInPlugin>())).ToList();
            var known = new HashSet<string>(PluginInfos.Keys.Concat(found.Select(f => f.meta.GUID)));
            var started = new List<BaseUnityPlugin>();
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            // Plug-ins start in the assembly's type order here; BepInEx sorts them so that
            // dependencies load first, and it also checks a dependency's minimum version, which
            // this stub ignores.
            foreach (var (type, meta) in found)
            {
                if (PluginInfos.TryGetValue(meta.GUID, out var old) && old.Instance != null)
                { log.LogWarning("Skipping [" + meta.Name + "]: " + meta.GUID + " is already loaded"); continue; }
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !known.Contains(d.DependencyGUID)).ToList();
                if (missing.Count > 0)
                { log.LogError("Skipping [" + meta.Name + "]: missing " + string.Join(", ", missing.Select(d => d.DependencyGUID))); continue; }
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = assembly.Location };
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                try { ManagerObject.AddComponent(type); }
                catch (Exception e) { log.LogError("Error loading [" + meta.Name + "]: " + (e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e)); }
                if (ManagerObject.GetComponent(type) is BaseUnityPlugin plugin) started.Add(plugin);
                else PluginInfos.Remove(meta.GUID);
            }
            log.LogMessage("Chainloader startup complete");
            return started;
        }
    }
}

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    /// <summary>Prints each message to the console as "[Level  :Source] message".</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Each message is printed straight to the console; in BepInEx a log source hands messages
        /// to its listeners (console, disk log, Unity log), which filter by level. This stub also
        /// has no LogFatal or LogDebug.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
