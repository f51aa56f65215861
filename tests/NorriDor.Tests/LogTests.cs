/*
 * Checks the log filter: the clean log keeps warnings, errors, load messages and the banner, folds
 * repeats into one note and drops the rest, while the full log keeps everything. Each test tags
 * its lines with a fresh id so that only its own lines match in the log files the whole run
 * shares. Each test also turns Clean log back on afterwards.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace NorriDor.Tests
{
    public class LogTests
    {
        static readonly ManualLogSource Src = Logger.CreateLogSource("LogTests");

        [Fact]
        public void CleanLogKeepsWarningsErrorsAndLoadedLinesWithRepeatsCollapsedWhileTheFullCopyKeepsAll()
        {
            Boot.Up();
            string id = Guid.NewGuid().ToString("N");
            try
            {
                // Cleanup is switched off partway through, and a line logged while it is off
                // reaches the clean log whole.
                RhLogFilter.Cleanup.Value = true;
                Src.LogInfo(id + " chatter");
                for (int i = 0; i < 3; i++) Src.LogWarning(id + " odd");
                Src.LogInfo(id + " Thing loaded");
                Src.LogError(id + " boom");
                RhLogFilter.Cleanup.Value = false;
                Src.LogInfo(id + " whole again");
            }
            finally { RhLogFilter.Cleanup.Value = true; }
            string n = Environment.NewLine, clean = Boot.Read("LogOutput.log"), full = Boot.Read("LogOutput_full.log");
            // The clean log opens with the early warning and the plugin's loading line; the early
            // info chatter before them is only in the full copy.
            Assert.StartsWith($"[Warning:     Early] early warning{n}[Info   :   BepInEx] Loading [NorriDor 1.7.1]{n}", clean);
            Assert.Contains("early chatter", full);
            // Three identical warnings become the first one plus a note that it repeated 2×. The
            // loaded line, the error and the line logged with Cleanup off then follow in order.
            Assert.Contains($"] {id} odd{n}[Warning:  LogTests] (the line above repeated 2×){n}" +
                $"[Info   :  LogTests] {id} Thing loaded{n}[Error  :  LogTests] {id} boom{n}[Info   :  LogTests] {id} whole again{n}", clean);
            Assert.DoesNotContain(id + " chatter", clean);
            Assert.Contains(id + " chatter", full);
            // Split yields one more piece than there are matches, so 3 means every warning reached
            // the full log.
            Assert.Equal(3, full.Split(id + " odd").Length - 1);
        }

        // RhLogFilter.Keep, as the filter applies it to new lines while Clean log is on.
        [Theory]
        [InlineData(LogLevel.Error, "LogTests", "# went wrong", false, true)]
        [InlineData(LogLevel.Warning, "LogTests", "# odd", false, true)]
        [InlineData(LogLevel.Warning, "LogTests", "# Could not load file or assembly Foo", false, false)]
        [InlineData(LogLevel.Warning, "LogTests", "# missing token $item_axe", false, false)]
        [InlineData(LogLevel.Info, "LogTests", "# language file loaded", false, false)]
        [InlineData(LogLevel.Info, "LogTests", "# chatter", false, false)]
        [InlineData(LogLevel.Info, "LogTests", "# chatter", true, true)]
        [InlineData(LogLevel.Info, "LogTests", "# Mod started successfully!", false, true)]
        [InlineData(LogLevel.Info, "LogTests", "# Mod initialized ok", false, true)]
        [InlineData(LogLevel.Info, "Unity Log", "# Mod loaded", false, false)]
        [InlineData(LogLevel.Info, "LogTests", "# details\nMod loaded", false, false)]
        [InlineData(LogLevel.Info, "LogTests", "Loading [Foo 1.0.0] #", false, true)]
        [InlineData(LogLevel.Info, "LogTests", "# 3 plugins to load", false, true)]
        [InlineData(LogLevel.Info, "NorriDor", "# R  U  N  E  H  E  I  M", false, true)]
        [InlineData(LogLevel.Info, "LogTests", "# R  U  N  E  H  E  I  M", false, false)]
        public void KeepChoosesTheLinesOfTheCleanLog(LogLevel level, string source, string text, bool bypass, bool kept)
        {
            Boot.Up();
            string id = Guid.NewGuid().ToString("N");
            try
            {
                RhLogFilter.Cleanup.Value = true;
                RhLogFilter.Bypass = bypass;
                // Each '#' becomes the id, so the check below finds only this line. The cases show
                // that a Unity Log source, a loaded word only on a later line, and the banner from
                // any source but NorriDor are all dropped.
                Logger.CreateLogSource(source).Log(level, text.Replace("#", id));
            }
            finally { RhLogFilter.Bypass = false; RhLogFilter.Cleanup.Value = true; }
            Assert.Equal(kept, Boot.Read("LogOutput.log").Contains(id));
        }

        // RhLogFilter.CleanText re-reads an earlier boot; only Install (in Awake, with the setting on) calls it.
        [Theory]
        [InlineData("junk before\n[Warning:  Foo] odd\n", "[Warning:  Foo] odd\n")]
        [InlineData("[Info   :   Foo] chatter\r\n[Info   :   Foo] Foo loaded\r\n", "[Info   :   Foo] Foo loaded\n")]
        [InlineData("[Error  :Foo] boom\n  at A.B()\n\n[Info:Foo] Bar\n  loaded\n", "[Error  :Foo] boom\n  at A.B()\n")]
        [InlineData("[Odd:Foo] Baz initialised\n[Debug:Foo] $item_axe: no translation\n", "[Odd:Foo] Baz initialised\n")]
        [InlineData("[Message:NorriDor] \n  R  U  N  E  H  E  I  M\n  NorriDor 1.7.1\n", "[Message:NorriDor] \n  R  U  N  E  H  E  I  M\n  NorriDor 1.7.1\n")]
        public void CleanTextKeepsWholeEntriesThatKeepAccepts(string log, string cleaned)
        {
            Boot.Up();
            // CleanText is private, so it is reached as a static delegate through reflection.
            var clean = AccessTools.MethodDelegate<Func<string, string>>(AccessTools.Method(typeof(RhLogFilter), "CleanText"));
            // Output lines end with the platform newline whatever the input used. Lines before the
            // first header are dropped, indented lines stay with their entry, and an entry is
            // judged by its first line only.
            Assert.Equal(cleaned.Replace("\n", Environment.NewLine), clean(log));
        }
    }
}
