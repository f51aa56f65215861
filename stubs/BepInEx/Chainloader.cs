// Stand-in for BepInEx's chainloader (BepInEx.Bootstrap), not the real BepInEx: it starts the log
// and loads one plug-in type at a time, the way BepInEx loads each plug-in it finds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every plug-in the chainloader has loaded, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");
        static readonly ManualLogSource UnityLog = Logger.CreateLogSource("Unity Log");
        static readonly List<ILogListener> listeners = new List<ILogListener>();
        static string startedIn;

        // Host's part: the real BepInEx starts itself inside the game; here the host calls this once
        // (LoadPlugin does if it has not). A new LogOutput.log (not appended) and the console listener
        // start listening; calling it again for the same folder does nothing, for another folder it
        // closes the old log and starts there.
        public static void Initialize()
        {
            string root = Paths.BepInExRootPath;
            if (startedIn == root) return;
            foreach (var l in listeners)
            {
                Logger.Listeners.Remove(l);
                l.Dispose();
            }
            listeners.Clear();
            Directory.CreateDirectory(root);
            listeners.Add(new DiskLogListener("LogOutput.log", LogLevel.All, false));
            listeners.Add(new ConsoleLogListener());
            foreach (var l in listeners) Logger.Listeners.Add(l);
            ConsoleManager.ConsoleActive = true;
            // Unity's own messages (Debug.Log, exceptions in messages) go into the log as "Unity Log".
            if (startedIn == null) Application.logMessageReceived += (text, stack, type) => UnityLog.Log(
                type == LogType.Warning ? LogLevel.Warning : type == LogType.Log ? LogLevel.Info : LogLevel.Error,
                type == LogType.Exception && !string.IsNullOrEmpty(stack) ? text + "\n" + stack.TrimEnd() : text);
            startedIn = root;
        }

        // Host's part: the real chainloader finds plug-ins in the plugins folder; here the host names
        // the type. Its PluginInfo goes into PluginInfos, then a GameObject gets the component, which
        // runs Awake. A plug-in whose Awake throws is logged as an error and keeps no Instance.
        public static PluginInfo LoadPlugin(Type pluginType, string location = null)
        {
            Initialize();
            var meta = BepInPlugin.Of(pluginType) ?? throw new ArgumentException(pluginType + " has no [BepInPlugin] attribute", nameof(pluginType));
            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            var info = new PluginInfo { Metadata = meta, Location = location ?? pluginType.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            // The engine logs an exception thrown by Awake rather than passing it on: one whose
            // stack reaches the plug-in's own Awake is the plug-in's (a component that Awake adds
            // and that fails in turn is not).
            string failed = null, awake = "at " + pluginType.FullName.Replace('+', '.') + ".Awake(";
            Application.LogCallback watch = (text, stack, type) =>
            {
                if (type == LogType.Exception && failed == null && stack != null && stack.Contains(awake)) failed = text;
            };
            Application.logMessageReceived += watch;
            try
            {
                var plugin = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(pluginType);
                if (failed == null) info.Instance = plugin;
            }
            catch (Exception e)
            {
                failed = ((e as TargetInvocationException)?.InnerException ?? e).ToString();
            }
            finally
            {
                Application.logMessageReceived -= watch;
            }
            if (failed != null) Log.LogError($"Error loading [{meta.Name}]: {failed}");
            return info;
        }
    }
}
