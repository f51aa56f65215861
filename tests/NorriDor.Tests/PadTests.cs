/*
 * Checks the gamepad layer in a spawned world. It covers pages driven by pad buttons, the d-pad
 * and the sticks, their hint lines, and the hand-back of control when a page closes or a hold
 * applies. It also covers button names after the chosen type or the connected pad. Pages sit on
 * their own canvases, with rows that record clicks into the shared log string. Each test undoes
 * its settings, destroys its canvases and leaves through Quit.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace NorriDor.Tests
{
    public class PadTests
    {
        /// <summary>
        /// Shared by the page callbacks and the Clicks rows: each click or callback appends a short
        /// token, and the tests compare the whole string.
        /// </summary>
        static string log = "";
        /// <summary>
        /// Read by the HoldWhile predicate, so setting it pauses driving without touching the page.
        /// </summary>
        static bool busy;

        // A row that notes each click it gets, left or right.
        class Clicks : MonoBehaviour, IPointerClickHandler
        {
            /// <summary>
            /// Records the row's name and the button the click came as, such as Pad1:Left.
            /// </summary>
            public void OnPointerClick(PointerEventData e) => log += name + ":" + e.button + " ";
        }

        static void Tap(string control)
        {
            // Press and release fall in separate frames, so the control is seen down for one whole
            // frame.
            Host.PressPad(control);
            Host.Frame();
            Host.ReleasePad(control);
            Host.Frame();
        }

        // A pad plugged in and pressed, in a world with the player spawned.
        static void Play()
        {
            ZNet.StartServer("PadWorld");
            Player.Spawn();
            Host.ConnectGamepad();
            Tap("leftStickButton");
        }

        // Unplugged, a key hands the input back to the keyboard, and the world is left.
        static void Quit()
        {
            Host.DisconnectGamepad();
            Host.PressKey(KeyCode.F15);
            Host.Frame();
            Host.ReleaseKey(KeyCode.F15);
            Game.Logout();
            Host.Frame();
        }

        // A page on its own canvas: rows laid out top down in a list taller than the page.
        static RectTransform Page(string name, out RectTransform list)
        {
            var canvas = new GameObject(name + "Canvas", typeof(Canvas)).transform;
            var page = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            page.SetParent(canvas, false);
            page.sizeDelta = new Vector2(600f, 300f);
            list = (RectTransform)new GameObject(name + "List", typeof(RectTransform)).transform;
            list.SetParent(page, false);
            // The list hangs from the page's top edge, 500 tall against the page's 300, which
            // gives the right stick room to scroll.
            list.anchorMin = list.pivot = new Vector2(0f, 1f);
            list.anchorMax = Vector2.one;
            list.sizeDelta = new Vector2(0f, 500f);
            list.gameObject.AddComponent<VerticalLayoutGroup>().childForceExpandHeight = false;
            var scroll = page.gameObject.AddComponent<ScrollRect>();
            scroll.content = list;
            scroll.viewport = page;
            return page;
        }

        static T Row<T>(string name, Transform list) where T : Component
        {
            // Besides the requested component, each row gets an Image as its graphic and a Clicks
            // recorder.
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(T), typeof(Clicks));
            go.transform.SetParent(list, false);
            go.AddComponent<LayoutElement>().preferredHeight = 80f;
            return go.GetComponent<T>();
        }

        [Fact]
        public void PadDrivesAnOpenPage()
        {
            Boot.Up();
            log = "";
            bool open = true;
            var page = Page("PadPage", out var list);
            var first = Row<Button>("Pad1", list);
            var second = Row<Button>("Pad2", list);
            var slider = Row<Slider>("PadSlider", list);
            slider.wholeNumbers = true;
            slider.maxValue = 10f;
            slider.value = 5f;
            try
            {
                Play();
                // Arguments in order: whether the page is open, what Back does, what a tab step of
                // -1 or 1 does, and which row to select first.
                RhPad.Add(page, () => open, () => log += "B ", d => log += "T" + d + " ", () => first.gameObject);
                RhPad.Hints(page, "Pad tabs");
                RhPad.SubTabs(page, d => log += "S" + d + " ", "Pad sections");
                RhPad.Act(page, RhPad.Button.Y, "Pad act", () => log += "Y ");
                Host.Frames(2);
                // Two frames are enough for the page to be picked up with its first row selected;
                // while a page is driven, the player controller gets no input.
                Assert.Same(first.gameObject, RhPad.Selected);
                Assert.False(PlayerController.InputTaken);

                foreach (var c in new[] { "buttonSouth", "buttonWest", "buttonEast", "leftShoulder", "rightShoulder", "leftTrigger", "rightTrigger", "buttonNorth" })
                    Tap(c);
                // In order, the buttons give: select as a left click, a right click, Back, tabs -1
                // and 1 from the shoulders, sections -1 and 1 from the triggers, then the Y
                // action.
                Assert.Equal("Pad1:Left Pad1:Right B T-1 T1 S-1 S1 Y ", log);
                var hints = page.parent.Find("rhpad_hints").GetComponent<TMP_Text>();
                Assert.True(hints.gameObject.activeSelf);
                foreach (var part in new[] { "[A] Select", "[B] Back", "[LB] [RB] Pad tabs", "[LT] [RT] Pad sections", "Y Pad act" })
                    Assert.Contains(part, hints.text);
                // Half the page's 300 height is 150, so the hint line sits below the page's bottom
                // edge.
                Assert.True(hints.rectTransform.anchoredPosition.y < -150f);

                Tap("dpad.down");
                Assert.Same(second.gameObject, RhPad.Selected);
                Host.SetStick("leftStick", new Vector2(0f, -1f));
                Host.Frame();
                Host.SetStick("leftStick", Vector2.zero);
                Host.Frame();
                Assert.Same(slider.gameObject, RhPad.Selected);
                Tap("dpad.right");
                // On a slider, left and right change the value by one whole step, 5 to 6, instead
                // of moving the selection.
                Assert.Equal(6f, slider.value);
                Tap("dpad.up");
                Assert.Same(second.gameObject, RhPad.Selected);

                var scroll = page.GetComponent<ScrollRect>();
                Host.SetStick("rightStick", new Vector2(0f, -1f));
                Host.Frame();
                Host.SetStick("rightStick", Vector2.zero);
                // One frame of the right stick held down scrolls the list away from its top
                // position of 1.
                Assert.True(scroll.verticalNormalizedPosition < 0.99f);

                open = false;
                // Once the open check turns false, within 30 frames driving stops, the hints hide
                // and the player gets input back.
                Host.Frames(30);
                Assert.False(RhPad.Driving);
                Assert.False(hints.gameObject.activeSelf);
                Assert.True(PlayerController.InputTaken);
            }
            finally
            {
                open = false;
                Object.Destroy(page.parent.gameObject);
                Quit();
            }
        }

        [Fact]
        public void GroupTakesOtherPanelsFocusPicksARowAndHoldWhileStopsDriving()
        {
            Boot.Up();
            var page = Page("PadGroup", out var list);
            var other = Page("PadOther", out var otherList);
            // The other page is 600 wide and sits at x 650, wholly to the right, so d-pad right
            // from the group's row crosses into it.
            other.anchoredPosition = new Vector2(650f, 0f);
            Row<Button>("PadG1", list);
            var second = Row<Button>("PadG2", list);
            var far = Row<Button>("PadG3", otherList);
            try
            {
                Play();
                RhPad.HoldWhile(() => busy);
                RhPad.AddGroup(page, () => new[] { other }, () => true);
                RhPad.Focus(second.gameObject);
                Host.Frames(2);
                Assert.Same(second.gameObject, RhPad.Selected);
                Tap("dpad.right");
                Assert.Same(far.gameObject, RhPad.Selected);

                busy = true;
                // While busy is true, driving stops but the player controller still gets no input;
                // one frame after it clears, driving resumes.
                Host.Frames(30);
                Assert.False(RhPad.Driving);
                Assert.False(PlayerController.InputTaken);
                busy = false;
                Host.Frame();
                Assert.True(RhPad.Driving);
            }
            finally
            {
                busy = false;
                Object.Destroy(page.parent.gameObject);
                Object.Destroy(other.parent.gameObject);
                Quit();
            }
        }

        [Fact]
        public void NamesFollowTheChosenTypeOrThePadAndTheGamesGlyphs()
        {
            Boot.Up();
            int changed = 0;
            System.Action count = () => changed++;
            RhPad.KindChanged += count;
            var glyphWas = ZInput.CurrentGlyph;
            try
            {
                Host.ConnectGamepad();
                ZInput.CurrentGlyph = GamepadGlyphs.PlayStation;
                Assert.Equal("Cross", RhPad.Name(RhPad.Button.A));
                Host.ConnectGamepad("Pro Controller", "Nintendo");
                // A pad whose description names its make outranks the game's glyphs: every token
                // becomes that pad's name for the button, Start included.
                Assert.Equal("B + ZR", RhPad.Say("{A} {Start} {RT}"));
                Host.Frame(1.1f);
                // The 1.1 s frame lets the pad change settle, so its announcement is not counted
                // below.
                changed = 0;

                RhPad.TypeSetting.Value = RhPad.KindChoice.Xbox;
                // Choosing a type forces the game's glyph setting to match. Say uses that type's
                // short names, SayIcons writes sprite tags from its sheet, and the change is
                // announced once.
                Assert.Equal(GamepadGlyphs.Xbox, ZInput.CurrentGlyph);
                Assert.Equal("A LS", RhPad.Say("{A} {L3}"));
                Assert.Equal("<sprite=\"GamepadGlyphs_Xbox\" name=\"ButtonB\"> back", RhPad.SayIcons("{B} back"));
                Assert.Equal(1, changed);

                RhPad.TypeSetting.Value = RhPad.KindChoice.SameAsValheim;
                // Going back to following the game restores the earlier glyph setting, and names
                // follow the connected pad again.
                Assert.Equal(GamepadGlyphs.PlayStation, ZInput.CurrentGlyph);
                Assert.Equal("B", RhPad.Name(RhPad.Button.A));
                Assert.Equal(2, changed);

                // Same as Valheim on Auto: a Sony pad sets PlayStation pictures, a Switch pad after it
                // Switch pictures; an Xbox pad after them hands Auto back.
                ZInput.CurrentGlyph = GamepadGlyphs.Auto;
                foreach (var (product, maker) in new[] { ("Xbox Controller", "Microsoft"), ("Wireless Controller", "Sony Interactive Entertainment"), ("Pro Controller", "Nintendo") })
                {
                    Host.ConnectGamepad(product, maker);
                    Host.Frame(1.1f);
                }
                Assert.Equal(GamepadGlyphs.Switch, ZInput.CurrentGlyph);
                Assert.Equal("B", RhPad.Name(RhPad.Button.A));
                Host.ConnectGamepad("Xbox Controller", "Microsoft");
                Host.Frame(1.1f);
                Assert.Equal(GamepadGlyphs.Auto, ZInput.CurrentGlyph);
                Assert.Equal("A", RhPad.Name(RhPad.Button.A));
                // The count comes to 6: two type changes, then one announcement for each of the
                // four pad swaps.
                Assert.Equal(6, changed);
            }
            finally
            {
                RhPad.KindChanged -= count;
                RhPad.TypeSetting.Value = RhPad.KindChoice.SameAsValheim;
                ZInput.CurrentGlyph = glyphWas;
                Host.DisconnectGamepad();
            }
        }

        // A pad the game's own detection takes for Xbox is named after its description.
        [Theory]
        [InlineData("Wireless Controller", "Sony Interactive Entertainment", "Cross")]
        [InlineData("Wireless Controller", "Generic", "A")]
        public void PadMakeIsReadFromItsDescription(string product, string maker, string a)
        {
            Boot.Up();
            Host.ConnectGamepad(product, maker);
            try { Assert.Equal(a, RhPad.Name(RhPad.Button.A)); }
            finally { Host.DisconnectGamepad(); }
        }

        [Fact]
        public void WorldHintsShowWhilePlayingWithAPadAndHandTheGamesHintsBack()
        {
            Boot.Up();
            RhPad.SetWorldHints(() => "{A} Pad jump  {X} Pad use");
            bool was = RhPad.WorldHintsSetting.Value;
            try
            {
                Play();
                Host.Frame();
                var line = Hud.instance.transform.parent.Find("rhpad_worldhints").GetComponent<TMP_Text>();
                Assert.True(line.gameObject.activeSelf);
                // Tokens become button names, the line is anchored at the bottom right, and the
                // game's own key hints are hidden while it shows.
                Assert.Equal("A Pad jump  X Pad use", line.text);
                Assert.Equal(new Vector2(1f, 0f), line.rectTransform.anchorMin);
                Assert.False(KeyHints.Showing);

                Menu.Show(true);
                Host.Frame();
                Assert.False(line.gameObject.activeSelf);
                Menu.Show(false);
                RhPad.WorldHintsSetting.Value = false;
                Host.Frame();
                Assert.False(line.gameObject.activeSelf);
                // An open menu hides the line; turning the setting off hides it too and gives the
                // game's key hints back.
                Assert.True(KeyHints.Showing);
            }
            finally
            {
                Menu.Show(false);
                RhPad.WorldHintsSetting.Value = was;
                RhPad.SetWorldHints(null);
                Quit();
            }
        }
    }
}
