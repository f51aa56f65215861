/*
 * Tests the support tools on the NorriDor page: the log bundle, the lag recorder and the text
 * cleaner that replaces personal details. Tests click real buttons found by their labels, then
 * wait with Until, because the work runs on a pool thread and only posts its result back in a
 * frame. Results are read from the game popup and from files whose names are pulled out of the
 * popup text with a regex. Each test ends in finally by stopping any recording, popping every
 * popup, closing Settings and logging out, so the next one starts with no menu, popup or world
 * open.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NorriDor.Tests
{
    public class SupportTests
    {
        /// <summary>
        /// The Harmony id the recorder patches under; HasAnyPatches on it tells whether recording
        /// is hooked in.
        /// </summary>
        const string LagId = "welnelix.norridor.lagrecorder";

        /// <summary>
        /// Matches a button by its label, including inactive ones; First throws if none match.
        /// </summary>
        static GameObject Button(string label) => Settings.instance.GetComponentsInChildren<Button>(true)
            .First(b => b.GetComponentInChildren<TMP_Text>(true)?.text == label).gameObject;

        // The player opens Settings, the Bravilor tab and a page of it.
        static void OpenPage(string title)
        {
            Settings.Open();
            Host.Frame();
            Host.Click(Button("Bravilor"));
            Host.Frame();
            Host.Click(Button(title));
            // Two frames let the page's rows be built before a test looks for its buttons.
            Host.Frames(2);
        }

        // The work runs on a pool thread and is posted back to a frame.
        static void Until(Func<bool> done)
        {
            // Steps up to 200000 frames; the final assert fails the test if the condition never
            // becomes true.
            for (int i = 0; i < 200000 && !done(); i++) Host.Frame();
            Assert.True(done());
        }

        /// <summary>
        /// Searches every loaded text object for the recording status label.
        /// </summary>
        static bool Recording() => UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Any(t => t.text.Contains("Recording lag  0:"));

        /// <summary>
        /// If the popup holds no report name, the match is empty and the read fails.
        /// </summary>
        static string Report(string popupText)
            => File.ReadAllText(Path.Combine(RhSupport.Folder, Regex.Match(popupText, @"Bravilor-lag-report-[\d_-]+\.txt").Value));

        [Fact]
        public void GetMyLogZipsLogsModsGameAndConfigsWithoutPersonalDetails()
        {
            Boot.Up();
            string cfg = Path.Combine(Paths.ConfigPath, "welnelix.test.cfg");
            File.WriteAllText(cfg, "[Net]\nPassword = hunter2x9\n");
            ZNet.Join(false, "Midgardia", "Hall of Odin", "odin-hall.example.net:2456");
            Player.Spawn("Sigrunhild");
            try
            {
                // One warning line carries every kind of detail the cleaner replaces, joined by
                // bars, so the cleaned line can be matched as a whole.
                Plugin.Log.LogWarning($"{Environment.UserName}|Sigrunhild|Midgardia|Hall of Odin|odin-hall.example.net:2456|203.0.113.7|76561198012345678");
                OpenPage("NorriDor");
                Host.Click(Button("Get my log"));
                Host.Click(Button("Get my log"));
                // Waits for the popup, then ten more frames before it is read.
                Until(() => UnifiedPopup.IsVisible());
                Host.Frames(10);
                Assert.Equal("Your log is saved", UnifiedPopup.ShownHeader);
                // The zip name is taken from the bold text in the popup, and the file sits under
                // BravilorSupport in Boot.Root.
                string zip = Path.Combine(Boot.Root, "BravilorSupport", Regex.Match(UnifiedPopup.ShownText, @"<b>(Bravilor-log-[\d_-]+\.zip)</b> is in the folder").Groups[1].Value);
                UnifiedPopup.Pop();
                Assert.False(UnifiedPopup.IsVisible());
                using var z = ZipFile.OpenRead(zip);
                // Subset requires these names among the entries; other entries may be present too.
                Assert.Subset(z.Entries.Select(e => e.FullName).ToHashSet(), new[] { "LogOutput.log", "LogOutput_full.log", "mods.txt",
                    "game.txt", "config/welnelix.norridor.cfg", "config/welnelix.test.cfg" }.ToHashSet());
                string all = string.Concat(z.Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()));
                // The fully cleaned line must appear exactly twice across all entries.
                Assert.Equal(2, all.Split("<user>|<character>|<world>|<server>|<server>|<ip>|<steamid>").Length - 1);
                // The secret-looking key in the test config keeps its name, but its value is
                // hidden.
                Assert.Contains("Password = <hidden>", all);
                Assert.Contains("NorriDor 1.7.1   [welnelix.norridor]", all);
                Assert.Contains("Valheim 0.221.4", all);
                // No raw detail may survive, not even a prefix of the Steam id.
                foreach (var s in new[] { "Sigrunhild", "Midgardia", "Hall of Odin", "odin-hall", "203.0.113.7", "7656119801", "hunter2x9" })
                    Assert.DoesNotContain(s, all);
            }
            finally
            {
                while (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
                Settings.Close();
                Game.Logout();
                Host.Frame();
                File.Delete(cfg);
            }
        }

        [Fact]
        public void RecordLagTimesTheModsFramesAndReportsTheTopThree()
        {
            Boot.Up();
            OpenPage("NorriDor");
            var button = Button("Start");
            var label = button.GetComponentInChildren<TMP_Text>(true);
            try
            {
                Host.Click(button);
                // The label switches to Stop at once, while the recording text appears only after
                // the background work starts.
                Assert.Equal("Stop", label.text);
                Until(Recording);
                // Recording hooks methods through Harmony under LagId.
                Assert.True(Harmony.HasAnyPatches(LagId));
                Host.Frames(10);
                Host.Click(button);
                // A ten-frame recording ends with the stopped popup rather than a report, and the
                // label shows Wait until the work is done.
                Assert.Equal("Wait", label.text);
                Assert.Equal("Lag recording stopped", UnifiedPopup.ShownHeader);
                UnifiedPopup.Pop();
                Until(() => label.text == "Start");

                Host.Click(button);
                Until(Recording);
                Host.Frames(40);
                // Forty frames and then one half-second frame give enough data and exactly one
                // stutter for the report.
                Host.Frame(0.5f);
                Host.Click(button);
                Until(() => label.text == "Start");
                // Stopping removes every patch and the status text.
                Assert.False(Harmony.HasAnyPatches(LagId));
                Assert.False(Recording());
                Assert.Equal("What slows your game", UnifiedPopup.ShownHeader);
                Assert.StartsWith("1. <b>", UnifiedPopup.ShownText);
                string report = Report(UnifiedPopup.ShownText);
                Assert.Contains("Stutters: 1 (", report);
                Assert.Matches(@"timed in [1-9]\d* methods", report);
                Assert.Matches(@"MODS BY TIME PER FRAME [^\n]*\n- NorriDor 1\.7\.1: ", report);
                // The slowest method is named with its type and an Update method, attributed to
                // NorriDor.
                Assert.Matches(@"SLOWEST METHODS [^\n]*\n- NorriDor 1\.7\.1: \w+\.\w*Update: ", report);
                Assert.Contains("STUTTERS BY CAUSE", report);
                Assert.Contains("\nMEMORY", report);
            }
            finally
            {
                // Stops a recording left running by a failed assertion, then waits for the
                // background work to finish.
                if (RhLagRecorder.Active) RhSupport.ToggleLag();
                Until(() => !RhLagRecorder.Busy);
                while (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
                Settings.Close();
                Host.Frame();
            }
        }

        /// <summary>
        /// Milliseconds that the Lag rule row sleeps while making its text; finally resets it to 0.
        /// </summary>
        static int slowMs;

        // A mod's Update that throws each frame, so its postfix never runs.
        class Thrower : MonoBehaviour { void Update() => throw new InvalidOperationException("thrown on purpose"); }

        // The stutter rule (over 25 ms and over 2.2 x the running median, once 30 frames are in) and the
        // first cause that holds: a busy mod, garbage collection, an area loading, many objects, else the game.
        [Fact]
        public void AStutterIsJudgedAgainstTheMedianAndBlamedOnItsCause()
        {
            Boot.Up();
            // A mod's row whose text takes slowMs to make: the recorder times the real time of a frame's work.
            RhSettings.AddPage("lag_rule", "Lag rule", "Mods", 52).Info(() => { if (slowMs > 0) Thread.Sleep(slowMs); return "slow"; });
            // A server world is needed for the object creation and the area spawn later in the
            // test.
            ZNet.StartServer("Lagworld");
            OpenPage("Lag rule");
            try
            {
                RhSupport.ToggleLag();
                Until(Recording);
                var thrower = new GameObject("Thrower").AddComponent<Thrower>();
                Host.Frame(0.5f);                  // within the first 30 frames: not judged
                Host.Frames(130);                  // past the 127 levels a throwing method could leave behind
                UnityEngine.Object.Destroy(thrower.gameObject);
                GC.Collect();
                Host.Frame(0.5f);                  // gc
                // A no-GC region of 1 << 26 bytes, 64 MiB, keeps collections out of the later
                // frames, so only the forced one counts as garbage collection.
                Assert.True(GC.TryStartNoGCRegion(1 << 26));
                Host.Frame(0.035f);                // under 2.2 x the 16.7 ms median
                Host.Frame(0.04f);                 // over it
                Host.Frame(0.5f);                  // the game's own work
                for (int i = 0; i < 20; i++) ZNetScene.instance.CreateObject("Rock1", Vector3.zero);
                Host.Frame(0.5f);                  // objects
                Player.Spawn("Lagtester");
                Host.Frame();
                Host.Frame(0.5f);                  // area: the zones around the player spawned
                slowMs = 40;
                Host.Frame();
                slowMs = 0;
                Host.Frame(0.05f);                 // the page's row kept NorriDor busy
                // 130 frames at 1/120 s pull the running median to about 8.3 ms. Since 2.2 × 8.3
                // is about 18.3 ms, the 25 ms floor decides the last two frames.
                Host.Frames(130, 1f / 120f);
                Host.Frame(0.024f);                // under 25 ms
                Host.Frame(0.026f);                // over it
                GC.EndNoGCRegion();
                RhSupport.ToggleLag();
                string report = Report(UnifiedPopup.ShownText);
                // Seven stutters: gc, the 0.04 s frame, game work, objects, area, the busy row and
                // the 0.026 s frame.
                Assert.Contains("Stutters: 7 (", report);
                Assert.Contains("- Memory cleanup (garbage collection): 1x", report);
                Assert.Contains("- Many objects appearing or disappearing at once: 1x", report);
                Assert.Contains("- A new area loading (terrain and buildings): 1x", report);
                // The two causes below also share the small stutters, which timing noise may tip either way.
                Assert.Contains("- The game's own work (not tied to a mod): ", report);
                Assert.Contains("- NorriDor 1.7.1 was busy: ", report);
            }
            finally
            {
                slowMs = 0;
                // Ended only if still active, since EndNoGCRegion throws outside a no-GC region.
                if (GCSettings.LatencyMode == GCLatencyMode.NoGCRegion) GC.EndNoGCRegion();
                if (RhLagRecorder.Active) RhSupport.ToggleLag();
                Until(() => !RhLagRecorder.Busy);
                while (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
                Settings.Close();
                RhSettings.RemovePage("lag_rule");
                Game.Logout();
                Host.Frame();
            }
        }

        // RhSanitize: gathered names longest first, whole words, any case; IPs, Steam IDs and secret settings.
        [Theory]
        [InlineData("Ash Walker left Ash", "<character> left <world>")]
        [InlineData("ASH WALKER in Ashes, ash", "<character> in Ashes, <world>")]
        [InlineData("Ashen Hall at ash.example.net:2456", "<server> at <server>")]
        [InlineData("from 203.0.113.7:2456, not 1.2.3.4.5 or 300.1.1.1", "from <ip>:2456, not 1.2.3.4.5 or 300.1.1.1")]
        [InlineData("76561198012345678 765611980123456789", "<steamid> 765611980123456789")]
        [InlineData("via 203.0.113.45:2456 as Steam_76561198765432109", "via <ip>:2456 as Steam_<steamid>")]
        [InlineData("2 mods (BepInEx 5.4.23.2)", "2 mods (BepInEx 5.4.23.2)")]
        [InlineData("joined ash.example.net", "joined <server>")]
        [InlineData("Server password = abc\nAPI key=k1\nAuth token = t\nKeyboard = F5\n# password = x\nPassword =",
            "Server password = <hidden>\nAPI key=<hidden>\nAuth token = <hidden>\nKeyboard = F5\n# password = x\nPassword =")]
        [InlineData(null, null)]
        public void SanitizeReplacesNamesAddressesIdsAndSecrets(string text, string cleaned)
        {
            // The cases show that longer names win, as Ash Walker before Ash; that only whole
            // words match, so Ashes stays; that malformed IPs and 18-digit numbers stay; and that
            // secret keys are hidden unless commented out or empty.
            Boot.Up();
            ZNet.Join(false, "Ash", "Ashen Hall", "ash.example.net:2456");
            Player.Spawn("Ash Walker");
            // Gather reads the world, server, address and character names while joined. The
            // finally logs out first, and Clean is called afterwards with the names still held.
            try { RhSanitize.Gather(); }
            finally { Game.Logout(); Host.Frame(); }
            // A null input comes back as null.
            Assert.Equal(cleaned, RhSanitize.Clean(text));
        }
    }
}
