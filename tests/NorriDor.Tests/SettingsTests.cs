/*
 * Drives the real Settings menu through Host clicks, frames and gamepad presses to check how
 * RhSettings pages are drawn and how they write back to BepInEx config entries. Each test calls
 * Boot.Up, binds entries in one shared test config file and registers a page by id. In finally it
 * closes Settings and removes that page, so a failing assertion leaves no page or open menu for
 * the next test. The helpers find UI by object name or by exact label text, and throw when nothing
 * matches. The later tests call row setters directly, with no UI, to check high-end confirmation,
 * the server-admin gate and choice filtering.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Xunit;

namespace NorriDor.Tests
{
    /// Settings pages on the Bravilor tab and in the Graphics tab, high-end confirmation and the server gate.
    public class SettingsTests
    {
        /// <summary>
        /// Three values, so a cycle control's single click can be traced from Low to Mid; the
        /// high-end rule test flags only High.
        /// </summary>
        public enum Tri { Low, Mid, High }

        // The marks a mod gives its server-synced entries, as mods declare them.
        class AdminOnly { public bool IsAdminOnly = true; }
        /// <summary>
        /// The property form defaults to false, so the tag test can show that only a true value
        /// marks an entry.
        /// </summary>
        class AdminProp { public bool IsAdminOnly { get; set; } }

        /// <summary>
        /// The waiting test loads this plugin at run time; the Enabled entry bound in Awake is what
        /// that test turns off so the tab can appear.
        /// </summary>
        [BepInPlugin("welnelix.bravilorui", "Own menu", "0.1.0")]
        public class OwnMenuMod : BaseUnityPlugin
        {
            /// <summary>
            /// Binding in Awake makes the entry exist as soon as the Chainloader loads the plugin,
            /// before the test reads it with TryGetEntry.
            /// </summary>
            void Awake() => Config.Bind("General", "Enabled", true);
        }

        /// <summary>
        /// Backing field for Cfg; it stays null until the first test asks for the file.
        /// </summary>
        static ConfigFile cfg;
        /// <summary>
        /// Created once and shared by every test. Bind returns the existing entry for a section and
        /// key already bound, so the tests use distinct sections or keys to keep values from
        /// carrying over.
        /// </summary>
        static ConfigFile Cfg => cfg ??= new ConfigFile(Path.Combine(Boot.Root, "config", "settings.tests.cfg"), true);

        /// <summary>
        /// Inactive children are searched too, so hidden pages can still be found; First throws
        /// when no object has the name.
        /// </summary>
        static Transform Find(string name) => Settings.instance.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        /// <summary>
        /// The label must match exactly, so titles and the reset mark are passed character for
        /// character.
        /// </summary>
        static TMP_Text Text(Transform under, string s) => under.GetComponentsInChildren<TMP_Text>(true).First(t => t.text == s);
        /// <summary>
        /// Every row kind is taken to be the label's grandparent, and the lookups inside a row rely
        /// on that layout.
        /// </summary>
        static Transform Row(Transform content, string title) => Text(content, title).transform.parent.parent;
        /// <summary>
        /// The frame after Close lets the menu's teardown take effect before the next test opens it
        /// again.
        /// </summary>
        static void Close() { Settings.Close(); Host.Frame(); }

        /// The player opens Settings, clicks the Bravilor tab, then the page.
        static Transform OpenPage(string title)
        {
            Settings.Open();
            Host.Frame();
            // A frame follows each click so the tab and the page list are built before the next
            // lookup.
            Host.Click(Find("BravilorTab").gameObject);
            Host.Frame();
            // The click goes to the label's parent, the clickable item that holds the page title.
            Host.Click(Text(Find("BravilorPage").Find("Pages"), title).transform.parent.gameObject);
            Host.Frame();
            // Returns the view's content, where the chosen page's rows are laid out.
            return Find("BravilorPage").Find("View/Content");
        }

        [Fact]
        public void BravilorTabListsThePagesAndEveryRowKindChangesItsEntry()
        {
            Boot.Up();
            var on = Cfg.Bind("Tab", "On", false);
            var size = Cfg.Bind("Tab", "Size", 0.5f);
            var tri = Cfg.Bind("Tab", "Tri", Tri.Low);
            var day = Cfg.Bind("Tab", "Day", DayOfWeek.Sunday);
            var name = Cfg.Bind("Tab", "Name", "");
            int clicks = 0;
            float width = 0f;
            // The id passed here is the one RemovePage takes in finally.
            var p = RhSettings.AddPage("settings_tab", "Settings Tab", "Mods");
            p.Section("S Section"); p.Heading("S Heading"); p.Info("S Info");
            p.Toggle(on, "S Toggle");
            p.Slider(size, "S Slider", null, 0f, 1f, null);
            p.Choice(tri, "S Cycle", null);
            p.Choice(day, "S Drop", null);
            p.Field(name, "S Field");
            p.Button("S Button", null, "Go", () => clicks++);
            // The builder records the width it was given and returns the row height, 30; the width
            // assertion shows it was called during layout.
            p.Custom("S Custom", (rt, w) => { width = w; return 30f; });
            // The gamepad flag is saved so finally can restore it after this test connects a pad.
            bool padWas = ZInput.IsGamepadEnabled();
            try
            {
                var content = OpenPage("Settings Tab");
                // Opening the mod's page hides every vanilla page.
                Assert.DoesNotContain(new[] { "Gameplay", "Controls", "Graphics", "Audio" }, n => Find(n + "Page").gameObject.activeSelf);
                var pages = Find("BravilorPage").Find("Pages").GetComponentsInChildren<TMP_Text>(true).Select(t => t.text);
                // Except yields any expected title missing from the list, so an empty result means
                // all three are listed.
                Assert.Empty(new[] { "NorriDor", "Controller", "Settings Tab" }.Except(pages));
                foreach (var s in new[] { "S Section", "S Heading", "S Info" }) Text(content, s);
                Assert.NotNull(content.Find("Custom S Custom"));
                Assert.True(width > 0f);

                Host.Click(Row(content, "S Toggle").GetComponentInChildren<Toggle>().gameObject);
                Assert.True(on.Value);
                Row(content, "S Slider").GetComponentInChildren<Slider>().value = 0.25f;
                Assert.Equal(0.25f, size.Value);
                // The three-value enum is drawn as a cycle button, and one click steps it from Low
                // to Mid. The seven-value DayOfWeek below is drawn as a dropdown.
                Host.Click(Row(content, "S Cycle").Find("Control").GetComponentInChildren<Button>().gameObject);
                Assert.Equal(Tri.Mid, tri.Value);
                // Dropdown index 3 is the fourth value in declared order: Sunday, Monday, Tuesday,
                // Wednesday.
                Row(content, "S Drop").GetComponentInChildren<TMP_Dropdown>().value = 3;
                Assert.Equal(DayOfWeek.Wednesday, day.Value);
                Host.Type(Row(content, "S Field").GetComponentInChildren<TMP_InputField>().gameObject, "Ymir");
                Assert.Equal("Ymir", name.Value);
                Host.Click(Row(content, "S Button").Find("Control").GetComponentInChildren<Button>().gameObject);
                Assert.Equal(1, clicks);

                // The reset button's visibility follows whether the entry differs from its
                // default, so a frame passes before it is read.
                Host.Frame();
                var reset = Text(Row(content, "S Toggle"), "↺").GetComponentInParent<Button>(true).gameObject;
                Assert.True(reset.activeSelf);
                Host.Click(reset);
                Assert.False(on.Value);
                // After the reset the entry equals its default again, so the next frame hides the
                // button.
                Host.Frame();
                Assert.False(reset.activeSelf);

                // Choosing a vanilla tab hides the mod's page.
                Host.Click(Find("Gameplay").gameObject);
                Assert.False(Find("BravilorPage").gameObject.activeSelf);
                Assert.True(Find("GameplayPage").gameObject.activeSelf);

                Host.ConnectGamepad();
                // With a pad connected, the north face button brings the mod's page back from a
                // vanilla tab.
                Host.PressPad("buttonNorth");
                Host.Frame();
                Assert.True(Find("BravilorPage").gameObject.activeSelf);
            }
            finally
            {
                Host.DisconnectGamepad();
                // Restored after the disconnect so later tests see the gamepad setting they
                // started with.
                ZInput.SetGamepadEnabled(padWas);
                Close();
                RhSettings.RemovePage("settings_tab");
            }
        }

        [Fact]
        public void BravilorTabWaitsWhileTheSuiteMenuShowsItsOwnPage()
        {
            Boot.Up();
            // Loading through the Chainloader adds the plugin to PluginInfos as if it were
            // installed.
            var info = Chainloader.LoadPlugin(typeof(OwnMenuMod));
            info.Instance.Config.TryGetEntry("General", "Enabled", out ConfigEntry<bool> enabled);
            try
            {
                Settings.Open();
                Host.Frame();
                // While that plugin's Enabled entry is true, no tab object is created at all.
                Assert.DoesNotContain(Settings.instance.GetComponentsInChildren<Transform>(true), t => t.name == "BravilorTab");
                enabled.Value = false;
                Host.Frame();
                // The change is picked up on the next frame, with no need to reopen Settings.
                Assert.Equal("Bravilor", Find("BravilorTab").GetComponentInChildren<TMP_Text>().text);
            }
            finally
            {
                // Removing the plugin from PluginInfos and destroying its instance undo the load,
                // so later tests never see it.
                Chainloader.PluginInfos.Remove(info.Metadata.GUID);
                UnityEngine.Object.Destroy(info.Instance.gameObject);
                Close();
            }
        }

        [Fact]
        public void GraphicsTabGetsThePageRowsAndAppliesTheirChanges()
        {
            Boot.Up();
            var sharp = Cfg.Bind("Gfx", "Sharp", false);
            var grain = Cfg.Bind("Gfx", "Grain", 1f);
            var day = Cfg.Bind("Gfx", "Day", DayOfWeek.Sunday);
            bool live = true;
            // ShowInVanillaTab puts the page into the game's Graphics tab, and the first assertion
            // shows that such pages are kept out of RhSettings.Pages.
            var p = RhSettings.AddPage("settings_gfx", "Settings Gfx", "Mods").ShowInVanillaTab("Graphics");
            p.Heading("G Heading"); p.Info("G Note");
            // active is polled: once live turns false, the row fades and ignores clicks.
            p.Toggle(sharp, "G Sharp", active: () => live);
            p.Slider(grain, "G Grain", null, 0f, 2f, null);
            p.Choice(day, "G Day", null);
            p.Custom("G Custom", (rt, w) => { new GameObject("G Box").transform.SetParent(rt, false); return 40f; });
            try
            {
                Assert.DoesNotContain(p, RhSettings.Pages);
                Settings.Open();
                Host.Click(Find("Graphics").gameObject);
                var list = Find("GraphicsPage").Find("List");
                // The page title and the headings both become rh_Heading objects inside the game's
                // list, and info lines become rh_Note.
                foreach (var s in new[] { "Settings Gfx", "G Heading" }) Assert.Equal("rh_Heading", Text(list, s).transform.parent.name);
                Assert.Equal("rh_Note", Text(list, "G Note").transform.parent.name);
                // The custom builder's content is placed under rh_Custom/Box.
                Assert.NotNull(list.Find("rh_Custom/Box/G Box"));

                // Changes are held until OK; Back drops them.
                bool Untouched() => !sharp.Value && grain.Value == 1f && day.Value == DayOfWeek.Sunday;
                // Edits three rows and waits 0.3 s. The toggle then shows on while every entry is
                // unchanged, because rows in a vanilla tab only stage their values.
                GameObject Change()
                {
                    var tg = Text(list, "G Sharp").GetComponentInParent<Toggle>();
                    Host.Click(tg.gameObject);
                    Text(list, "G Grain").GetComponentInParent<Slider>().value = 1.5f;
                    Text(list, "G Day").transform.parent.GetComponentInChildren<TMP_Dropdown>().value = 2;
                    Host.Frame(0.3f);
                    Assert.True(tg.isOn);
                    Assert.True(Untouched());
                    return tg.gameObject;
                }
                Change();
                // Back drops the staged edits.
                Host.Click(Find("Back").gameObject);
                Host.Frame();
                Assert.True(Untouched());

                Settings.Open();
                Host.Click(Find("Graphics").gameObject);
                // Reopening rebuilds the list, so it is looked up again.
                list = Find("GraphicsPage").Find("List");
                var toggle = Change();
                live = false;
                Host.Frame(0.3f);
                // An inactive row is drawn at alpha 0.4, and a click on it leaves the staged
                // toggle on.
                Assert.Equal(0.4f, toggle.GetComponent<CanvasGroup>().alpha);
                Host.Click(toggle);
                Assert.True(toggle.GetComponent<Toggle>().isOn);

                // A game without the upscaling dropdown: the choice becomes a stepped slider.
                UnityEngine.Object.DestroyImmediate(list.Find("Upscaling/Dropdown").gameObject);
                // Initialize rebuilds the tab. With the dropdown gone, the choice becomes an
                // rh_Choice slider whose value is an index: 4 is Thursday, which overrides the
                // earlier dropdown pick of 2, Tuesday.
                Find("GraphicsPage").GetComponent<GraphicsSettings>().Initialize();
                list.Find("rh_Choice").GetComponent<Slider>().value = 4;

                // OK commits every staged change, and the file read shows the config was saved to
                // disk.
                Settings.PressOk();
                Host.Frame();
                Assert.True(sharp.Value && grain.Value == 1.5f && day.Value == DayOfWeek.Thursday);
                Assert.Contains("Sharp = true", File.ReadAllText(Cfg.ConfigFilePath));
            }
            finally
            {
                Close();
                RhSettings.RemovePage("settings_gfx");
            }
        }

        [Fact]
        public void GraphicsPagesShowOnTheBravilorTabWhileTheGameTabIsUnusable()
        {
            Boot.Up();
            RhSettings.AddPage("settings_nogfx", "Settings NoGfx", "Mods").ShowInVanillaTab("Graphics").Info("N Info");
            try
            {
                // The page targets Graphics, so Pages leaves it out.
                Assert.DoesNotContain(RhSettings.Pages, p => p.Id == "settings_nogfx");  // the list is cached first
                // As Patch leaves it when this game's Graphics tab lacks the fields it reads.
                RhSettings.VanillaTabsUsable = false;
                // With vanilla tabs unusable, the Graphics page falls back to the mod's own tab
                // and opens there.
                Assert.NotNull(Text(OpenPage("Settings NoGfx"), "N Info"));
            }
            finally
            {
                // Restored first in finally so that later tests see usable tabs again.
                RhSettings.VanillaTabsUsable = true;
                RhSettings.RemovePage("settings_nogfx");
                Close();
            }
        }

        [Fact]
        public void HighEndRowAsksOnTheGamePopupAndAppliesOnlyOnConfirm()
        {
            Boot.Up();
            var fx = Cfg.Bind("High", "Fx", false);
            var tri = Cfg.Bind("High", "Tri", Tri.Low);
            var p = RhSettings.AddPage("settings_high", "Settings High", "Mods");
            // HighEnd routes changes through the game popup; the row is kept so the test can later
            // call Set directly.
            var row = p.Toggle(fx, "H Fx").HighEnd("Fx", "A fast card.");
            p.Choice(tri, "H Tri", null).HighEnd("Tri", "A fast card.");
            var popup = UnifiedPopup.instance;
            try
            {
                var content = OpenPage("Settings High");
                var toggle = Row(content, "H Fx").GetComponentInChildren<Toggle>().gameObject;
                Host.Click(toggle);
                // The click only asks; the entry stays unchanged until the right button, Confirm.
                Assert.Equal(RhConfirm.HighEndHeader, UnifiedPopup.ShownHeader);
                Assert.Equal(("Confirm", "Cancel"), (popup.buttonRightText.text, popup.buttonLeftText.text));
                // Cancel, the left button, leaves the entry false.
                UnifiedPopup.PressLeft();
                Assert.False(fx.Value);
                Host.Frame();
                Host.Click(toggle);
                UnifiedPopup.PressRight();
                Assert.True(fx.Value);

                // The cycle button asks too, and the value moves from Low to Mid only after
                // Confirm.
                Host.Click(Row(content, "H Tri").Find("Control").GetComponentInChildren<Button>().gameObject);
                Assert.Equal(Tri.Low, tri.Value);
                UnifiedPopup.PressRight();
                Assert.Equal(Tri.Mid, tri.Value);

                fx.Value = false;
                // With no popup instance, a high-end Set cannot ask, and it leaves the entry
                // unchanged.
                UnifiedPopup.instance = null;
                row.Set(true);
                Assert.False(fx.Value);
            }
            finally
            {
                // The real popup is put back before the loop so Pop acts on it.
                UnifiedPopup.instance = popup;
                while (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
                Close();
                RhSettings.RemovePage("settings_high");
            }
        }

        [Fact]
        public void ServerRowIsLockedForANonAdminUntilTheServerMakesThemAdmin()
        {
            Boot.Up();
            // The AdminOnly tag marks Pvp as a server entry; Mine is untagged and stays editable.
            var pvp = Cfg.Bind("Server", "Pvp", false, new ConfigDescription("", null, new AdminOnly()));
            var mine = Cfg.Bind("Server", "Mine", false);
            var p = RhSettings.AddPage("settings_server", "Settings Server", "Mods");
            var row = p.Toggle(pvp, "V Pvp");
            p.Toggle(mine, "V Mine");
            try
            {
                // Joining as a non-admin with a spawned player is the state in which tagged rows
                // lock.
                ZNet.Join(admin: false);
                Player.Spawn();
                var content = OpenPage("Settings Server");
                // A 1 s frame gives the gate time to read the admin status.
                Host.Frame(1f);
                var gated = Row(content, "V Pvp").GetComponentInChildren<Toggle>();
                Assert.False(gated.interactable);
                Host.Click(Row(content, "V Mine").GetComponentInChildren<Toggle>().gameObject);
                Assert.True(mine.Value);
                // Set on the locked row changes nothing and shows the player a message instead.
                row.Set(true);
                Assert.False(pvp.Value);
                Assert.Equal("Only a server admin can change this", Player.Messages.Last());

                ZNet.SetAdmin(true);
                // After the player is made admin, two 1 s frames let the gate unlock the same
                // toggle.
                Host.Frames(2, 1f);
                Host.Click(gated.gameObject);
                Assert.True(pvp.Value);
            }
            finally
            {
                Close();
                // Logout followed by frames clears the world state so later tests start outside a
                // world.
                Game.Logout();
                Host.Frames(2, 1f);
                RhSettings.RemovePage("settings_server");
            }
        }

        [Fact]
        public void HostAndPlayerOutsideAWorldMayChangeServerEntries()
        {
            Boot.Up();
            var e = Cfg.Bind("Server", "Host", 0, new ConfigDescription("", null, new AdminOnly()));
            // A page made with new and never added is enough to get a row to drive through SetF.
            var row = new RhSettings.Page().Slider(e, "Host", null, 0, 10, null);
            try
            {
                Host.Frame(1f);
                // Outside a world the tagged entry can be set, and 3.0 is stored as the int 3.
                row.SetF(3f);
                Assert.Equal(3, e.Value);
                // Starting a server makes this player the host, whose server rows stay active.
                ZNet.StartServer("Settings world");
                Host.Frame(1f);
                Assert.True(row.Active());
                row.SetF(5f);
                Assert.Equal(5, e.Value);
            }
            finally
            {
                Game.Logout();
                Host.Frames(2, 1f);
            }
        }

        [Fact]
        public void ServerEntryIsOneTaggedWithATrueIsAdminOnlyFieldOrProperty()
        {
            Boot.Up();
            // The tags go into the ConfigDescription tag array, which IsServerEntry inspects.
            ConfigEntryBase Bind(string key, params object[] tags) => Cfg.Bind("Tags", key, 0, new ConfigDescription("", null, tags));
            Assert.True(RhServer.IsServerEntry(Bind("Field", new AdminOnly())));
            // A true mark counts even when other tags, such as a string, come before it.
            Assert.True(RhServer.IsServerEntry(Bind("Prop", "other", new AdminProp { IsAdminOnly = true })));
            // A false field and a property left at its default false both leave the entry
            // unflagged.
            Assert.False(RhServer.IsServerEntry(Bind("False", new AdminOnly { IsAdminOnly = false }, new AdminProp())));
            Assert.False(RhServer.IsServerEntry(Bind("Untagged")));
            Assert.False(RhServer.IsServerEntry(null));
        }

        [Fact]
        public void ChoiceGivesOutTheFilteredValuesOrAllWhenTheFilterLetsNoneThrough()
        {
            Boot.Up();
            var e = Cfg.Bind("Rules", "Day", DayOfWeek.Monday);
            var page = new RhSettings.Page();
            // Filtered values keep enum order, Sunday then Saturday, and SetI indexes the filtered
            // list, so 1 is Saturday.
            var weekend = page.Choice(e, "Weekend", null, null, null, null, d => d == DayOfWeek.Sunday || d == DayOfWeek.Saturday);
            Assert.Equal(new[] { "Sunday", "Saturday" }, weekend.Options);
            weekend.SetI(1);
            Assert.Equal(DayOfWeek.Saturday, e.Value);
            // A filter that lets nothing through falls back to all seven days.
            Assert.Equal(7, page.Choice(e, "None", null, null, null, null, _ => false).Options.Length);
        }

        [Fact]
        public void HighEndAsksOnlyWhenSwitchingOnOrToAFlaggedOtherValue()
        {
            Boot.Up();
            var on = Cfg.Bind("Rules", "On", true);
            var tri = Cfg.Bind("Rules", "Tri", Tri.High);
            var page = new RhSettings.Page();
            var t = page.Toggle(on, "T").HighEnd("T", "n");
            var c = page.Choice(tri, "C", null).HighEnd("C", "n", v => (Tri)v == Tri.High);
            try
            {
                // Set(true) on an entry already true, and any switch to false, apply without
                // asking.
                t.Set(true);
                t.Set(false);
                // Only High is flagged. Index 2, High, equals the current value, and index 1, Mid,
                // is not flagged, so both apply without a popup.
                c.SetI(2);
                c.SetI(1);
                Assert.False(UnifiedPopup.IsVisible());
                Assert.Equal((false, Tri.Mid), (on.Value, tri.Value));
                t.Set(true);
                Assert.True(UnifiedPopup.IsVisible());
                UnifiedPopup.Pop();
                // Going from Mid to the flagged High asks, and the values stay unchanged while the
                // popup is up.
                c.SetI(2);
                Assert.True(UnifiedPopup.IsVisible());
                Assert.Equal((false, Tri.Mid), (on.Value, tri.Value));
            }
            finally
            {
                while (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
            }
        }
    }
}
