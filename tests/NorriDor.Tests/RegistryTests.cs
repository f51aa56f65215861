/*
 * Checks several shared helpers: dropdown width fitting, page ordering, and the published theme
 * with when it is announced. It also checks the name tags and lists that decide which windows the
 * theme may touch. Last, it covers the fallbacks and warnings given when a field or method looked
 * up by name does not exist. Tests that publish a theme snapshot it first and restore it after,
 * and Loc-prefixed pages and objects are removed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;
using Look = NorriDor.RhTheme.Look;

namespace NorriDor.Tests
{
    public class RegistryTests
    {
        [Fact]
        public void ADropdownIsAsWideAsItsWordiestOptionWithinItsBandAndCutsWithAnEllipsis()
        {
            Boot.Up();
            var go = new GameObject("loc dropdown", typeof(RectTransform));
            var dd = go.AddComponent<TMP_Dropdown>();
            dd.captionText = new GameObject("loc caption", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            dd.captionText.transform.SetParent(go.transform, false);
            dd.itemText = new GameObject("loc item", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            dd.itemText.transform.SetParent(go.transform, false);
            dd.AddOptions(new List<string> { "Low", "A much wordier option", "" });
            // Fits the dropdown between min and max and reads back the width it set on its own
            // rect.
            float Width(float min, float max)
            {
                RhDropdownFit.Fit(dd, min, max);
                return ((RectTransform)go.transform).rect.width;
            }
            try
            {
                // The widest option, 10 of padding, 34 for the arrow and 8 spare.
                Assert.Equal(Mathf.Ceil(dd.captionText.GetPreferredValues("A much wordier option", 10000f, 100f).x + 52f), Width(10f, 2000f));
                // A minimum above the fitted width raises it and a maximum below caps it; when the
                // minimum exceeds the maximum, the minimum wins, so 300 against 100 gives 300.
                Assert.Equal(1900f, Width(1900f, 2000f));
                Assert.Equal(60f, Width(10f, 60f));
                Assert.Equal(300f, Width(300f, 100f));
                // A caption font too big for the height is clamped before the options are measured.
                ((RectTransform)go.transform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 30f);
                dd.captionText.fontSize = 36f;
                float once = Width(10f, 2000f);
                // A second fit gives the same width, so the result does not drift between calls.
                Assert.Equal(once, Width(10f, 2000f));
                foreach (var t in new[] { dd.captionText, dd.itemText })
                {
                    // Caption and items are set to one line with an ellipsis, so an option wider
                    // than the fitted width is cut.
                    Assert.Equal(TextWrappingModes.NoWrap, t.textWrappingMode);
                    Assert.Equal(TextOverflowModes.Ellipsis, t.overflowMode);
                }
            }
            finally
            {
                UnityEngine.Object.Destroy(go);
                Host.Frame();
            }
        }

        // The theme as it was, put back after a test (Present through its private setter: nothing else unsets it).
        static Action SavedTheme()
        {
            bool present = RhTheme.Present;
            var (look, gold, text, muted, panel) = (RhTheme.Current, RhTheme.Gold, RhTheme.Text, RhTheme.Muted, RhTheme.Panel);
            var (heading, body, frame, stone) = (RhTheme.HeadingFont, RhTheme.BodyFont, RhTheme.Frame, RhTheme.Stone);
            return () =>
            {
                // Publish turns Present on, so Present is set back to its saved value last.
                RhTheme.PublishColors(frame, stone);
                RhTheme.Publish(look, gold, text, muted, panel, heading, body);
                AccessTools.PropertySetter(typeof(RhTheme), nameof(RhTheme.Present)).Invoke(null, new object[] { present });
            };
        }

        [Fact]
        public void PagesStaySortedByOrderAndAThemeIsStoredAnnouncedAndKeptOffWhatItMayNotTouch()
        {
            Boot.Up();
            var restore = SavedTheme();
            int changed = 0;
            Action count = () => changed++;
            RhTheme.Changed += count;
            var root = new GameObject("loc window");
            var child = new GameObject("loc child");
            child.transform.SetParent(root.transform, false);
            try
            {
                var b = RhCompendium.Register(new RhCompendium.Page { Title = "Loc B", Order = 50 });
                var a = RhCompendium.Register(new RhCompendium.Page { Title = "Loc A", Order = 10 });
                var b2 = RhCompendium.Register(new RhCompendium.Page { Title = "Loc B", Order = 5 });
                // A second page titled Loc B replaces the first, and the list is kept in Order, so
                // b2 at 5 comes before a at 10.
                Assert.Equal(new[] { b2, a }, RhCompendium.Pages.Where(p => p.Title?.StartsWith("Loc ") == true));

                var gold = new Color(0.1f, 0.2f, 0.3f);
                for (int i = 0; i < 2; i++) RhTheme.Publish(Look.EldenRing, gold, Color.white, Gray, Color.black, null, null);
                // Publishing the same theme twice announces it once.
                Assert.Equal(1, changed);
                Assert.True(RhTheme.Present);
                Assert.Equal((Look.EldenRing, gold), (RhTheme.Current, RhTheme.Gold));

                RhTheme.NeverTouch(root);
                Assert.True(RhTheme.IsNever(child.transform));
                RhTheme.ThemeMe(root);
                // ThemeMe on the root lifts the NeverTouch mark from its subtree and adds the root
                // to the wanted list.
                Assert.False(RhTheme.IsNever(child.transform));
                Assert.Contains(root, RhTheme.Wanted);
            }
            finally
            {
                ((List<RhCompendium.Page>)RhCompendium.Pages).RemoveAll(p => p.Title?.StartsWith("Loc ") == true);
                RhTheme.Changed -= count;
                restore();
                UnityEngine.Object.Destroy(root);
                Host.Frame();
            }
        }

        static readonly Color Gray = new Color(0.5f, 0.5f, 0.5f), Yellow = new Color(1f, 1f, 0f), Red = new Color(1f, 0f, 0f),
            Blue = new Color(0f, 0f, 1f), Green = new Color(0f, 1f, 0f);

        [Fact]
        public void OnlyARealChangeOfTheLookInUseIsAnnounced()
        {
            Boot.Up();
            var restore = SavedTheme();
            int changed = 0;
            Action count = () => changed++;
            RhTheme.Changed += count;
            try
            {
                RhTheme.Publish(Look.Bravilor, Yellow, Color.white, Gray, Color.black, null, null);
                // The count starts after the baseline publish, whether or not that one announced.
                changed = 0;
                // Text, muted and panel colours count only for the PathOfValheiman look, but are stored; gold always counts.
                RhTheme.Publish(Look.Bravilor, Yellow, Red, Red, Red, null, null);
                Assert.Equal((0, Red), (changed, RhTheme.Panel));
                RhTheme.Publish(Look.Bravilor, Red, Red, Red, Red, null, null);
                RhTheme.Publish(Look.PathOfValheiman, Red, Red, Red, Red, null, null);
                RhTheme.Publish(Look.PathOfValheiman, Red, Red, Blue, Red, null, null);
                // The three announcements are the gold change, the look change, and the muted
                // colour changing under the look for which it counts.
                Assert.Equal(3, changed);
                // Frame and stone colours: only a change counts.
                RhTheme.PublishColors(Green, null);
                RhTheme.PublishColors(Green, null);
                // The first frame colour is a change and the identical second is not, so the count
                // goes from 3 to 4.
                Assert.Equal((4, Green), (changed, RhTheme.Frame));
            }
            finally
            {
                RhTheme.Changed -= count;
                restore();
            }
        }

        [Fact]
        public void NeverMarkersCoverTheSubtreeThemeTagsTheirOwnObjectAndDestroyedWindowsDrop()
        {
            Boot.Up();
            var root = new GameObject("Loc " + RhTheme.NeverTag + " " + RhTheme.ThemeTag);
            var child = new GameObject("loc child");
            child.transform.SetParent(root.transform, false);
            try
            {
                Assert.True(RhTheme.IsNever(child.transform));
                Assert.True(RhTheme.IsTagged(root.transform));
                Assert.False(RhTheme.IsTagged(child.transform));
                root.name = "Loc " + RhTheme.NeverTag.ToLowerInvariant();
                // With only a lower-cased never tag left in the name, the child is no longer
                // marked, so the tag must match in case.
                Assert.False(RhTheme.IsNever(child.transform));
                // A wanted window that is destroyed drops off the list.
                RhTheme.ThemeMe(root);
                UnityEngine.Object.Destroy(root);
                Host.Frame();
                Assert.DoesNotContain(root, RhTheme.Wanted);
            }
            finally
            {
                // Unity's null check is true for a destroyed object, so a root the test already
                // destroyed is skipped.
                if (root != null) UnityEngine.Object.Destroy(root);
                Host.Frame();
            }
        }

        /// <summary>
        /// Has one unrelated field, so every lookup by name below fails.
        /// </summary>
        class Target { int here; }

        sealed class Heard : ILogListener
        {
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// Keeps only lines from sources whose name ends in (checks), each prefixed with its
            /// level.
            /// </summary>
            public void LogEvent(object sender, LogEventArgs e) { if (e.Source.SourceName.EndsWith("(checks)")) Lines.Add(e.Level + " " + e.Data); }
            public void Dispose() { }
        }

        /// <summary>
        /// Returns the line it is called from through CallerLineNumber, so each warning can be
        /// matched to the lookup on the same line.
        /// </summary>
        static int Line([CallerLineNumber] int line = 0) => line;

        [Fact]
        public void AMissingFieldOrMethodGivesAHarmlessStandInAndOneWarningNamingItsLine()
        {
            Boot.Up();
            var heard = new Heard();
            BepInEx.Logging.Logger.Listeners.Add(heard);
            try
            {
                var field = RhSafe.FieldRef<Target, int>("locGone"); int lf = Line();
                // Looking up the same field again gives no second warning.
                RhSafe.FieldRef<Target, int>("locGone");
                var shared = RhSafe.StaticFieldRef<int>(typeof(Target), "locGoneToo"); int ls = Line();
                Action method = null;
                int lm = 0, lc = 0;
                // Two rounds of a failed method lookup and a swallowed exception each give one
                // warning, naming the first round's line and exception.
                for (int i = 0; i < 2; i++)
                {
                    method = RhSafe.MethodDelegate<Action>(null); lm = Line();
                    try { throw new InvalidOperationException("loc " + i); }
                    catch (Exception e) { RhSafe.Swallowed(e); lc = Line(); }
                }
                // A write through one stand-in is read back by neither it nor another.
                field(new Target()) = 99;
                Assert.Equal(0, field(new Target()));
                Assert.Equal(0, shared());
                // A method lookup with nothing to find gives null.
                Assert.Null(method);
                var said = new[] { ("Target.locGone ", lf), ("Target.locGoneToo ", ls), ("A method looked up at", lm), ("InvalidOperationException: loc 0", lc) };
                foreach (var (what, line) in said)
                    Assert.Single(heard.Lines, l => l.StartsWith("Warning") && l.Contains(what) && l.Contains("RegistryTests.cs:" + line));
                // Exactly the four expected warnings, and nothing else, came from the checks
                // source.
                Assert.Equal(said.Length, heard.Lines.Count);
            }
            finally
            {
                BepInEx.Logging.Logger.Listeners.Remove(heard);
            }
        }
    }
}
