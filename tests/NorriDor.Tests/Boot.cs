using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using NorriDor;
using UnityEngine;
using Xunit;

// The engine stand-in runs on one thread, and the plug-in is loaded once per run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorriDor.Tests
{
    /// <summary>
    /// Loads the plug-in as BepInEx does, once for the whole run: a BepInEx folder of its own, the
    /// chainloader's start (with Clean log on), NorriDor's Plugin, a suite mod whose Awake throws
    /// and one that logs an error, then the game's start and the first frame.
    /// </summary>
    public static class Boot
    {
        public static string Root { get; private set; }
        /// <summary>LogOutput.log as it stood when Awake had run, before the first frame.</summary>
        public static string LogAfterAwake { get; private set; }
        public static PluginInfo Info { get; private set; }

        public static void Up()
        {
            if (Root != null) return;
            Root = Path.Combine(Path.GetTempPath(), "norridor-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
            Paths.SetRoot(Root);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Path.GetDirectoryName(Root), true); } catch (IOException) { } };
            Chainloader.Initialize();
            // A player who turned Clean log on, and a boot that logged before NorriDor loaded.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), "[Log]\nClean log = true\n");
            var early = BepInEx.Logging.Logger.CreateLogSource("Early");
            early.LogInfo("early chatter");
            early.LogWarning("early warning");
            Info = Chainloader.LoadPlugin(typeof(Plugin));
            Chainloader.LoadPlugin(typeof(Broken));
            Chainloader.LoadPlugin(typeof(Grumpy));
            LogAfterAwake = Read("LogOutput.log");
            Game.Boot();
            Host.Frame();
        }

        public static string Read(string name) => RhSupport.ReadShared(Path.Combine(Root, name), 1 << 26);

        [BepInPlugin("welnelix.broken", "Broken", "0.1.0")]
        public class Broken : BaseUnityPlugin
        {
            void Awake() => throw new InvalidOperationException("broken on purpose");
        }

        [BepInPlugin("welnelix.grumpy", "Grumpy", "0.2.0")]
        public class Grumpy : BaseUnityPlugin
        {
            void Awake() => Logger.LogError("grumpy on purpose");
        }
    }
}
