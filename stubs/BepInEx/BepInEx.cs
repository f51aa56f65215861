// Stand-in for BepInEx (the plug-in loader's core types), not the real BepInEx: the BepInEx folder,
// a plug-in's attribute, info and base class, and the console, with only the members NorriDor calls.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        static string root;

        /// <summary>The BepInEx folder: the one the host set, else ./BepInEx.</summary>
        public static string BepInExRootPath => root ??= Path.GetFullPath("BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        // Host's part: the real BepInEx finds its folder beside the game; here the host names it.
        public static void SetRoot(string bepInExFolder)
        {
            root = Path.GetFullPath(bepInExFolder);
            Directory.CreateDirectory(ConfigPath);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        internal static BepInPlugin Of(Type type) => (BepInPlugin)GetCustomAttribute(type, typeof(BepInPlugin));
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>Null until the plug-in's Awake has run through; stays null when it threw.</summary>
        public BaseUnityPlugin Instance { get; internal set; }
        /// <summary>The plug-in's dll.</summary>
        public string Location { get; internal set; }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    /// <summary>
    /// A plug-in's component. Info, Logger and Config are set in the constructor, so they are there
    /// when Awake runs: Info is the chainloader's PluginInfo for the plug-in's GUID (one made from the
    /// attribute when the type was added some other way), Logger is a source named after the plug-in
    /// and Config is config/&lt;GUID&gt;.cfg.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = BepInPlugin.Of(GetType()) ?? throw new InvalidOperationException(GetType() + " has no [BepInPlugin] attribute");
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info))
                info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }

    /// <summary>The console BepInEx opens: here the process's own standard output.</summary>
    public static class ConsoleManager
    {
        /// <summary>True once the chainloader has started with its console listener.</summary>
        public static bool ConsoleActive { get; internal set; }

        public static TextWriter ConsoleStream => Console.Out;

        public static void SetConsoleColor(ConsoleColor color)
        {
            if (!Console.IsOutputRedirected) Console.ForegroundColor = color;
        }
    }
}
