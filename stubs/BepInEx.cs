// Stand-in for the BepInEx 5 plug-in loader: plug-in base class and attribute, log sources writing
// "[Level  : Source] text" lines to the console, and a stand-in loader that runs preloader patchers and then
// adds each plug-in to its own GameObject. Not the loader's code; written from the plug-in's callers.
// Stand-in calls: BepInEx.Bootstrap.StandInLoader.Run (loader entry point), ManualLogSource.LineWritten (log listener).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata != null ? metadata.Name : GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        /// <summary>Stand-in: raised with every line any log source writes, after it reaches the console.</summary>
        public static event Action<string> LineWritten;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var line = $"[{level,-7}: {SourceName}] {data}";
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Stand-in loader. Runs each preloader patcher as BepInEx 5 does (Initialize, Patch for each targeted dll found in
    /// ManagedDirectory, Finish; all found by reflection, so no Cecil reference is needed here), then adds every
    /// [BepInPlugin] BaseUnityPlugin type of the plug-in assemblies to its own new GameObject.
    /// </summary>
    public static class StandInLoader
    {
        static readonly ManualLogSource Log = new ManualLogSource("Preloader");

        /// <summary>Where patcher target dlls are looked up; the directory the running assemblies load from.</summary>
        public static string ManagedDirectory = AppContext.BaseDirectory;

        public static List<BaseUnityPlugin> Run(IEnumerable<Type> patchers, IEnumerable<Assembly> plugins)
        {
            foreach (var patcher in patchers) RunPatcher(patcher);
            var loaded = new List<BaseUnityPlugin>();
            foreach (var assembly in plugins)
                foreach (var type in assembly.GetTypes())
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var host = new GameObject(metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    loaded.Add((BaseUnityPlugin)host.AddComponent(type));
                }
            return loaded;
        }

        static void RunPatcher(Type patcher)
        {
            const BindingFlags Static = BindingFlags.Public | BindingFlags.Static;
            var targets = patcher.GetProperty("TargetDLLs", Static)?.GetValue(null) as IEnumerable<string>;
            var patch = patcher.GetMethods(Static).FirstOrDefault(m => m.Name == "Patch" && m.ReturnType == typeof(void) && m.GetParameters().Length == 1);
            if (targets == null || patch == null) throw new ArgumentException(patcher.FullName + " is not a BepInEx 5 preloader patcher.");
            patcher.GetMethod("Initialize", Static, Type.EmptyTypes)?.Invoke(null, null);
            foreach (var target in targets.ToList())
            {
                var path = Path.Combine(ManagedDirectory, target);
                if (!File.Exists(path)) continue;
                // The parameter type is Mono.Cecil.AssemblyDefinition, as the patcher references it.
                var read = patch.GetParameters()[0].ParameterType.GetMethod("ReadAssembly", Static, new[] { typeof(string) });
                var assembly = read.Invoke(null, new object[] { path });
                patch.Invoke(null, new[] { assembly });
                (assembly as IDisposable)?.Dispose();
            }
            patcher.GetMethod("Finish", Static, Type.EmptyTypes)?.Invoke(null, null);
            Log.LogInfo("Ran preloader patcher " + patcher.FullName);
        }
    }
}
