using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace NorriDor
{
    /// <summary>
    /// NorriDor: shared building blocks for the Bravilor mods.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the hotkeys config file, so changing it moves every saved trigger to a new
        /// file.
        /// </summary>
        public const string Guid = "welnelix.norridor";
        public const string ModName = "NorriDor";
        public const string Version = "1.7.1";
        internal static readonly string Notice = "NorriDor (c) 2026 Welnelix. All rights reserved. Not open source; no reuse of this code, by hand or by AI, without permission.";

        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Each Harmony group gets its own id, so its patches can be told apart and removed
        /// separately.
        /// </summary>
        void Awake()
        {
            // Set first, before any other setup here runs.
            Log = Logger;

            gameObject.AddComponent<RhServer.Syncer>();

            RhLogFilter.Install(Config);
            RhLog.Banner(gameObject);
            RhPad.InitKind(Config);
            RhPad.InitWorldHints(Config);
            RhLogFilter.Rows();
            RhLoc.AddFolder(Path.Combine(Path.GetDirectoryName(Info.Location), "translations"));
            RhLoc.Patch(new Harmony("welnelix.norridor.loc"));
            RhVanillaTab.Patch(new Harmony("welnelix.norridor.vanillatab"));
            new Harmony("welnelix.norridor.loading").CreateClassProcessor(typeof(RhLoading.HudHold)).Patch();
            new Harmony("welnelix.norridor.loading.input").CreateClassProcessor(typeof(RhLoading.InputHold)).Patch();
            new Harmony("welnelix.norridor.loading.damage").CreateClassProcessor(typeof(RhLoading.DamageHold)).Patch();
            gameObject.AddComponent<RhLocSweep>();
            gameObject.AddComponent<RhPad.Runner>();
            gameObject.AddComponent<RhKeys.Runner>();
            RhPad.PatchRules();
            VanillaSettingsTab.Init();
        }
    }

    /// <summary>
    /// Where a Bravilor mod puts its own menu page. Any number of mods can
    /// register; the pages are kept sorted by their Order.
    /// </summary>
    public static class RhCompendium
    {
        static readonly List<Page> pages = new List<Page>();
        public static IReadOnlyList<Page> Pages { get { return pages; } }

        /// <summary>One menu page. `Title` keys it - register the same title
        /// twice and the second replaces the first. `Available`: whether to
        /// show this entry. `Build`/`Refresh`/`Hide`: fill the panel, update
        /// it while shown, clean up after it's hidden.</summary>
        public class Page
        {
            public string Title;
            public Func<bool> Available;
            public Action<RectTransform> Build;
            public Action Refresh;
            public Action Hide;
            public int Order = 100;
        }

        /// <summary>Add a page, or replace one with the same title.</summary>
        public static Page Register(Page page)
        {
            // Titles are compared with ==, so two null titles count as the same page.
            pages.RemoveAll(p => p.Title == page.Title);
            pages.Add(page);
            // Any mod order, any time: the list stays sorted by Order
            pages.Sort((a, b) => a.Order.CompareTo(b.Order));
            return page;
        }
    }

    /// <summary>
    /// A yes/no question before something irreversible, on Valheim's own
    /// popup. When no popup can be shown, the answer is no.
    /// </summary>
    public static class RhConfirm
    {
        /// <summary>The heading every "on a weaker PC it might not work" confirmation uses, for every mod that asks one</summary>
        public const string HighEndHeader = "Experimental: for high-end PCs";

        /// <summary>
        /// Looked up once. If the game renames a field, it stays null and the buttons simply keep
        /// their usual captions.
        /// </summary>
        static readonly FieldInfo fInst = AccessTools.Field(typeof(UnifiedPopup), "instance");
        static readonly FieldInfo fLeft = AccessTools.Field(typeof(UnifiedPopup), "buttonLeftText");
        static readonly FieldInfo fRight = AccessTools.Field(typeof(UnifiedPopup), "buttonRightText");

        /// <summary>
        /// Ask; `confirm` runs on Yes, `cancel` (optional) on No, or right
        /// away when the popup isn't available. The buttons are relabelled
        /// "Confirm" and "Cancel".
        /// </summary>
        public static void Ask(string header, string text, Action confirm, Action cancel = null)
        {
            // Here cancel runs synchronously, before Ask returns.
            if (!UnifiedPopup.IsAvailable())
            {
                if (cancel != null) cancel();
                return;
            }
            // Each button closes the popup before running its action. A null confirm just closes
            // it.
            UnifiedPopup.Push(new YesNoPopup(header, text,
                () => { UnifiedPopup.Pop(); if (confirm != null) confirm(); },
                () => { UnifiedPopup.Pop(); if (cancel != null) cancel(); },
                false, false));
            // The button captions are read late-bound from the popup instance
            var inst = fInst?.GetValue(null);
            if (inst != null)
            {
                // The right-hand button is the Yes button, so it gets "Confirm".
                var yes = fRight?.GetValue(inst) as TMP_Text;
                if (yes != null) yes.text = "Confirm";
                var no = fLeft?.GetValue(inst) as TMP_Text;
                if (no != null) no.text = "Cancel";
            }
        }

        /// <summary>
        /// Asks before turning on an experimental change made for high-end
        /// PCs; `needs` says what it needs of the PC. `confirm` runs on Yes,
        /// `cancel` on No.
        /// </summary>
        public static void HighEnd(string what, string needs, Action confirm, Action cancel = null)
        {
            // `what` and `needs` go in unescaped, so TextMeshPro will act on any rich-text tags
            // inside them.
            Ask(HighEndHeader,
                "<b>" + what + "</b> is experimental and made for high-end PCs.\n\n"
                + needs + "\n\n"
                + "On a weaker PC it can lower your frame rate a lot or make the game unstable. Turn it on anyway?",
                confirm, cancel);
        }
    }

    /// <summary>
    /// The width a mod's dropdown should be: its wordiest option plus room, in a
    /// band the mod sets.
    /// </summary>
    public static class RhDropdownFit
    {
        /// <summary>Room kept for the arrow button</summary>
        const float ArrowRoom = 34f;
        /// <summary>
        /// Room kept left of the caption.
        /// </summary>
        const float LeftPad = 10f;
        const float Spare = 8f;

        /// <summary>Measure the longest option, stretch the caption over the
        /// button clear of the arrow, and clamp the button's width to fit it
        /// with some air.</summary>
        /// <param name="min">Narrowest allowed (units).</param>
        /// <param name="max">Widest allowed (units).</param>
        public static void Fit(TMP_Dropdown dd, float min, float max)
        {
            if (dd == null) return;
            var cap = dd.captionText;
            // Stays 0 with no caption or no options, giving ceil(0+10+34+8) = 52 before clamping.
            float widest = 0;
            if (cap != null)
            {
                // Clamp the font too, so long captions fit the button's height; before the
                // options are measured, so they are measured at the font the caption shows.
                float rh = ((RectTransform)dd.transform).rect.height;
                // Capped at 62% of the height, e.g. height 30 gives at most 18.6. The floor of 12
                // wins below a height of about 19.4. Heights of 4 or less, as before layout, leave
                // the font alone.
                if (rh > 4 && cap.fontSize > rh * 0.62f) cap.fontSize = Mathf.Max(12, rh * 0.62f);
                foreach (var o in dd.options)
                    if (o != null && !string.IsNullOrEmpty(o.text))
                        widest = Mathf.Max(widest, cap.GetPreferredValues(o.text, 10000f, 100f).x);
                cap.textWrappingMode = TextWrappingModes.NoWrap;
                cap.overflowMode = TextOverflowModes.Ellipsis;

                // The caption anchored on all four sides, with the padding
                // and the arrow's room left clear, centred vertically.
                var ct = cap.rectTransform;
                ct.anchorMin = new Vector2(0, 0);
                ct.anchorMax = new Vector2(1, 1);
                ct.offsetMin = new Vector2(LeftPad, 0);
                ct.offsetMax = new Vector2(-ArrowRoom, 0);
                cap.verticalAlignment = VerticalAlignmentOptions.Middle;
            }

            var dtf = (RectTransform)dd.transform;
            // Example: widest 120 gives ceil(120+10+34+8) = 172, then clamped. If max is below
            // min, the result is min.
            float w = Mathf.Clamp(Mathf.Ceil(widest + LeftPad + ArrowRoom + Spare), min, Mathf.Max(min, max));
            dtf.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w);

            // The options list's items: no wrapping, cut off with an ellipsis.
            if (dd.itemText != null)
            {
                dd.itemText.textWrappingMode = TextWrappingModes.NoWrap;
                dd.itemText.overflowMode = TextOverflowModes.Ellipsis;
            }
        }
    }

    /// <summary>
    /// A key that does more than its two moments: press, release, a quick
    /// tap (let go within a quarter of a second), a double tap, or a hold of
    /// half a second.
    /// </summary>
    public static class RhKeys
    {
        /// <summary>
        /// The Tips wording ("quarter of a second", "half a second") and the text at Bind repeat
        /// these values.
        /// </summary>
        const float TapMax = 0.25f;    // press-to-release still counts as a tap
        const float DoubleGap = 0.3f;  // two taps this far apart: a double tap
        const float HoldTime = 0.5f;

        /// <summary>
        /// Names and Tips are indexed by this enum's values, so all three keep the same order and
        /// length.
        /// </summary>
        public enum Trigger { Press, Release, Tap, DoubleTap, Hold }
        public static readonly string[] Names = { "On press", "On release", "Single tap", "Double tap", "Hold" };
        public static readonly string[] Tips =
        {
            "The moment you press the key (the usual).",
            "When you let go of the key.",
            "A quick press: let go within a quarter of a second. Holding the key does nothing.",
            "Two quick presses in a row.",
            "Hold the key for half a second.",
        };

        class State
        {
            public ConfigEntry<KeyboardShortcut> Key;
            public ConfigEntry<Trigger> When;
            public bool Down, HoldDone;
            public float DownAt;
            public int Taps;
            /// <summary>
            /// Far enough in the past that a first tap can never pair with it.
            /// </summary>
            public float LastTap = -10f;
            public int FiredFrame = -1, SeenFrame = -1;
        }
        /// <summary>
        /// Keyed by entry reference. Entries are added and never removed.
        /// </summary>
        static readonly Dictionary<ConfigEntryBase, State> states = new Dictionary<ConfigEntryBase, State>();
        static ConfigFile file;

        /// <summary>Does the hotkey count this frame? Reading twice in one
        /// frame gives the same answer, and registers the key (so its
        /// trigger setting shows).</summary>
        public static bool Fired(ConfigEntry<KeyboardShortcut> key)
        {
            // A key first seen here is stepped on its first call. The SeenFrame guard makes the
            // Runner's step in the same frame a no-op.
            if (key == null) return false;
            var s = Track(key);
            Step(s);
            return s.FiredFrame == Time.frameCount;
        }

        /// <summary>Watch the key even without reading it, so its trigger
        /// setting shows up.</summary>
        public static void Register(ConfigEntry<KeyboardShortcut> key)
        {
            if (key != null) Track(key);
        }

        static State Track(ConfigEntry<KeyboardShortcut> key)
        {
            // Each key is bound to the hotkeys file only once.
            if (states.TryGetValue(key, out var s)) return s;
            states[key] = s = new State { Key = key, When = Bind(key) };
            return s;
        }

        /// <summary>Is this hotkey one of ours, watched here with its trigger
        /// in the hotkeys config file?</summary>
        public static bool Supports(ConfigEntryBase key)
            => key != null && states.ContainsKey(key);

        /// <summary>The hotkey's trigger, as the index into `Names`.</summary>
        public static int Get(ConfigEntryBase key)
            => key != null && states.TryGetValue(key, out var s) ? (int)s.When.Value : 0;

        public static void Set(ConfigEntryBase key, int trigger)
        {
            if (key != null && states.TryGetValue(key, out var s))
                s.When.Value = (Trigger)Mathf.Clamp(trigger, 0, Names.Length - 1);
        }

        static ConfigEntry<Trigger> Bind(ConfigEntry<KeyboardShortcut> key)
        {
            // Created on the first key, and written out at once.
            if (file == null) file = new ConfigFile(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".hotkeys.cfg"), true);
            // The key's own mod, grouped by name rather than the key's file name
            string mod = "Other";
            try
            {
                // Config files are named after the plugin's GUID, so this recovers the owning
                // plugin. An unknown GUID groups under the file name itself.
                string guid = Path.GetFileNameWithoutExtension(key.ConfigFile.ConfigFilePath);
                mod = Chainloader.PluginInfos.TryGetValue(guid, out var info) ? info.Metadata.Name : guid;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
            // Clean strips characters that would break the cfg syntax. Two keys that clean to the
            // same name share one trigger setting.
            string name = Clean(key.Definition.Section) + " - " + Clean(key.Definition.Key);
            return file.Bind(Clean(mod), name, Trigger.Press, "When this hotkey counts: Press, Release, Tap (a quick press), DoubleTap or Hold (half a second).");
        }
        static string Clean(string s) => new string((s ?? "").Where(c => "=[]\\\"'\n\t".IndexOf(c) < 0).ToArray()).Trim();

        static void Step(State s)
        {
            int frame = Time.frameCount;
            // Stepping twice in a frame would re-read the same key state, so only the first call
            // counts.
            if (s.SeenFrame == frame) return;
            s.SeenFrame = frame;

            var keys = s.Key.Value;
            // An unset key drops any press in progress.
            if (keys.MainKey == KeyCode.None) { s.Down = false; return; }
            // Unscaled time, so timings hold while the game is paused or time is slowed.
            float now = Time.unscaledTime;
            var when = s.When.Value;

            // Modifiers are checked only at the press. Release is judged on the main key alone.
            if (Input.GetKeyDown(keys.MainKey) && keys.Modifiers.All(Input.GetKey))
            {
                s.Down = true;
                s.DownAt = now;
                s.HoldDone = false;
                if (when == Trigger.Press) s.FiredFrame = frame;
            }
            if (!s.Down) return;

            // Checked before the release test, so a release on the frame the half second is
            // reached still fires. HoldDone keeps it to once per press.
            if (when == Trigger.Hold && !s.HoldDone && now - s.DownAt >= HoldTime)
            {
                s.HoldDone = true;
                s.FiredFrame = frame;
            }
            if (Input.GetKey(keys.MainKey)) return;

            s.Down = false;
            // Example: pressed at 2.00, released at 2.20, so 0.20 ≤ 0.25 counts as a tap.
            bool wasTap = now - s.DownAt <= TapMax;
            switch (when)
            {
                case Trigger.Release:
                    s.FiredFrame = frame;
                    break;
                case Trigger.Tap:
                    if (wasTap) s.FiredFrame = frame;
                    break;
                case Trigger.DoubleTap:
                    // A long press breaks a pending double tap.
                    if (!wasTap) { s.Taps = 0; break; }
                    // The gap runs from release to release, e.g. 1.00 and 1.28 fire. After firing,
                    // the count restarts, so a third tap begins a new pair.
                    if (s.Taps == 1 && now - s.LastTap <= DoubleGap) { s.FiredFrame = frame; s.Taps = 0; }
                    else { s.Taps = 1; s.LastTap = now; }
                    break;
            }
        }

        internal sealed class Runner : MonoBehaviour
        {
            /// <summary>
            /// Steps every tracked key each frame, so releases and holds are caught even on frames
            /// no mod asks. One failing key doesn't stop the rest.
            /// </summary>
            void Update()
            {
                foreach (var s in states.Values)
                    try { Step(s); }
                    catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }
    }
}
