/*
 * Drives a mod's own UI pages with a gamepad inside Valheim and shows button hints for them. Pages
 * register once with AddGroup or Add and a condition that says they are open. Each frame the
 * Runner component's Update checks whether a controller is in use and picks the last-registered
 * open page. It gathers that page's usable rows and turns stick, d-pad and button presses into
 * pointer events sent straight to the focused row, drawing a focus frame and a hint line on the
 * root canvas. Button names and pictures follow a controller type taken from the config setting,
 * or from the device and Valheim's glyph setting, rechecked once a second by CheckKind. A Harmony
 * prefix on PlayerController.TakeInput, installed once by PatchRules, keeps game movement off
 * while a page is driven, for 0.3 seconds after it closes, and while any HoldWhile condition
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Object = UnityEngine.Object;

namespace NorriDor
{
    /// <summary>Controller support for a mod's own page built with this library.
    ///  Register each screen once, with the condition that tells whether it is open:
    ///      RhPad.Add(root, open, back: Close, first: () => firstRow);
    ///      RhPad.AddGroup(root, () => rows, open);
    ///  What it does while a controller is in use:
    ///    stick / d-pad   move the focused row
    ///    A               activate the focused row
    ///    X               secondary action (a right click)
    ///    B               back
    ///    LB / RB         previous / next tab
    ///    triggers        the page's sub-tabs (registered with SubTabs)
    ///    buttons         registered with Act
    ///    right stick     scroll
    ///  Presses are sent to the focused row directly, so they work whichever
    ///  input module owns the shared EventSystem.</summary>
    public static class RhPad
    {
        /// <summary>
        /// Logical buttons named by their place in the Xbox layout: A is the bottom face button, B
        /// the right one, X the left one and Y the top one. Control maps each to an Input System
        /// control, and Name gives the label for the current Kind.
        /// </summary>
        public enum Button
        {
            A, B, X, Y, LB, RB, LT, RT, Start, Select, Up, Down, Left, Right, L3, R3
        }

        /// <summary>
        /// The three label and picture sets the code knows; Device and CurrentKind treat anything
        /// they do not recognise as Xbox.
        /// </summary>
        public enum Kind
        {
            Xbox, PlayStation, Switch
        }

        /// <summary>
        /// The player's Controller type setting: SameAsValheim leaves the choice to the device and
        /// Valheim's glyph setting, and each other value forces one Kind.
        /// </summary>
        public enum KindChoice
        {
            SameAsValheim, Xbox, PlayStation, Switch
        }

        /// <summary>
        /// One registered page: the root that bounds it, the condition that says it is open, and
        /// the optional callbacks the runner calls for B, LB/RB and the starting row.
        /// </summary>
        internal class Screen
        {
            /// <summary>
            /// The screen's identity in the registry: AddGroup replaces any screen with the same
            /// root, and screens whose root was destroyed are dropped before each pick.
            /// </summary>
            public RectTransform Root;
            /// <summary>
            /// Polled every frame while a controller is in use. An exception counts as closed, and
            /// the page is also skipped while Root is inactive in the hierarchy.
            /// </summary>
            public Func<bool> Open;
            /// <summary>
            /// Called on B. When null, B does nothing on this page and the hint line leaves out
            /// Back.
            /// </summary>
            public Action Back;
            /// <summary>
            /// Called with -1 for LB and +1 for RB. The runner then regathers rows at once, since
            /// the rows on the page may have changed.
            /// </summary>
            public Action<int> Tab;
            /// <summary>
            /// Gives the row focused when nothing is remembered. Its result is ignored if it is
            /// null, throws or is not Usable, and First then falls back to the topmost, leftmost
            /// row.
            /// </summary>
            public Func<GameObject> First;
            /// <summary>The page's own tab name for this screen ("Pieces", "Categories"),
            ///  for the "LB / RB, that tab" hint.</summary>
            public string TabName;
            /// <summary>Extra hint text with {A} {X} {Y} {B} {LB} {RB} for rows added
            ///  after registration.</summary>
            public string Extra;
            /// <summary>
            /// Extra roots gathered together with Root, for a group whose rows live in other
            /// panels. A non-null value also sends the hint line to the bottom of the screen.
            /// </summary>
            public Func<IEnumerable<RectTransform>> More;
        }

        /// <summary>What a button does on this page, shown as "Name label" in the hint line.</summary>
        internal class PadAct { public Button B; public string Label; public Action Run; public Func<bool> When; }

        /// <summary>The buttons mods bound their named actions to (SetAction).</summary>
        static readonly Dictionary<string, Button> actions = new Dictionary<string, Button>();
        /// <summary>The registered screens; later ones are pages opened over earlier ones.</summary>
        static readonly List<Screen> screens = new List<Screen>();

        /// <summary>
        /// Frame number of the last full button scan in Using, so the scan runs at most once per
        /// frame however many callers ask.
        /// </summary>
        static int pressFrame = -1;
        /// <summary>
        /// Result of that scan: whether any gamepad button went down in frame pressFrame.
        /// </summary>
        static bool pressNow;
        /// <summary>
        /// Unscaled times of the last gamepad input and of the last mouse or keyboard input, both
        /// set by TrackLastUsed. The controller counts as in use while lastPad is at least
        /// lastMouse.
        /// </summary>
        static float lastPad;
        /// <summary>
        /// Moved forward by mouse movement of more than 2 units in a frame, by a mouse click or by
        /// any key press.
        /// </summary>
        static float lastMouse;

        /// <summary>
        /// Component type names compared against Type.Name, without namespace, in HighlightsItself.
        /// </summary>
        static readonly HashSet<string> ownHighlight = new HashSet<string>();
        /// <summary>
        /// Conditions from HoldWhile. Any one returning true stops page driving and holds back game
        /// input; the shown code never removes an entry.
        /// </summary>
        static readonly List<Func<bool>> holds = new List<Func<bool>>();
        /// <summary>
        /// Roots registered with HintsAbove; ShowHints tries to place their hint line above the
        /// group's controls.
        /// </summary>
        static readonly HashSet<RectTransform> above = new HashSet<RectTransform>();
        /// <summary>Draws a page's own focus marker into the frame for the focused row;
        ///  returns whether it drew one.</summary>
        public static Func<RectTransform, GameObject, bool> FocusArt;
        /// <summary>
        /// Bumped by RedrawFocus. ShowFrame calls FocusArt again when this differs from the version
        /// it last drew for.
        /// </summary>
        static int focusVersion;
        public static Action ToolPicker;
        /// <summary>
        /// Text source for the world hint line, set by SetWorldHints and read by Runner.WorldHints
        /// only while the line may show.
        /// </summary>
        static Func<string> worldText;
        public static ConfigEntry<bool> WorldHintsSetting;
        public static ConfigEntry<KindChoice> TypeSetting;
        /// <summary>
        /// The Kind seen at the last CheckKind. It is null before the first check, so the first
        /// check always bumps KindVersion and raises KindChanged.
        /// </summary>
        static Kind? lastKind;
        /// <summary>Valheim's own glyph setting as it was before a fixed controller type
        ///  took over, handed back when "Same as Valheim" is chosen again.</summary>
        static GamepadGlyphs? valheimWas;
        /// <summary>The controller last written to the log.</summary>
        static Gamepad loggedPad;
        /// <summary>
        /// Cache for IconSprites, keyed by iconSetName, so a different sprite asset name in the
        /// game's picture string triggers a fresh lookup.
        /// </summary>
        static TMP_SpriteAsset iconSet;
        static string iconSetName;

        // The control that bounds a group for placing the hint line, per group.
        static readonly Dictionary<RectTransform, Func<RectTransform>> boxes =
            new Dictionary<RectTransform, Func<RectTransform>>();
        /// <summary>
        /// A private field of Valheim's KeyHints, read and written by reflection in
        /// KeyHintsOverride. If the field is not found this is null and the override does nothing.
        /// </summary>
        static readonly FieldInfo KeyHintsOn =
            typeof(KeyHints).GetField("m_keyHintsEnabled",
                BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Row waiting to be focused, set by Focus. Drive consumes it once it is active and Usable,
        /// or drops it after pendingUntil.
        /// </summary>
        internal static GameObject pendingFocus;
        internal static float pendingUntil;
        /// <summary>
        /// Bumped by RefreshHints; the runner compares it with its own copy and rebuilds the hint
        /// text when they differ.
        /// </summary>
        internal static int hintsVersion;
        /// <summary>
        /// Set on the first PatchRules call, so the Harmony prefix is installed at most once.
        /// </summary>
        static bool patched;
        /// <summary>
        /// Valheim's input action name for each button. Icon asks ZInput for the bound key string
        /// of these actions to get the game's sprite tag.
        /// </summary>
        static readonly Dictionary<Button, string> joy = new Dictionary<Button, string>
        {
            { Button.A, "JoyButtonA" },   { Button.B, "JoyButtonB" },
            { Button.X, "JoyButtonX" },   { Button.Y, "JoyButtonY" },
            { Button.LB, "JoyLBumper" },  { Button.RB, "JoyRBumper" },
            { Button.LT, "JoyLTrigger" }, { Button.RT, "JoyRTrigger" },
            { Button.Start, "JoyStart" }, { Button.Select, "JoyBack" },
            { Button.L3, "JoyLStick" },   { Button.R3, "JoyRStick" },
            { Button.Up, "JoyDPadUp" }, { Button.Down, "JoyDPadDown" },
            { Button.Left, "JoyDPadLeft" }, { Button.Right, "JoyDPadRight" },
        };

        /// <summary>A page's sub-tabs: LT / RT step them. The hint says
        ///  "LT / RT {name}" when given.</summary>
        static readonly Dictionary<RectTransform, (Action<int> step, string name)> subTabs =
            new Dictionary<RectTransform, (Action<int>, string)>();

        /// <summary>Extra things a button does on one page, with the hint text shown for it.</summary>
        static readonly Dictionary<RectTransform, List<PadAct>> acts =
            new Dictionary<RectTransform, List<PadAct>>();
        /// <summary>The focused row remembered per page, so re-entering the page
        ///  restores the same row instead of the top.</summary>
        static readonly Dictionary<RectTransform, Vector2> remembered =
            new Dictionary<RectTransform, Vector2>();

        /// <summary>
        /// Registers or replaces a page. A null root or open makes the call do nothing. The new
        /// entry always goes last, on top of every other page. Sub-tabs, actions and remembered
        /// positions are keyed by root and survive re-registration, but TabName and Extra from
        /// Hints do not.
        /// </summary>
        public static void AddGroup(RectTransform root, Func<IEnumerable<RectTransform>> more,
            Func<bool> open, Action back = null, Action<int> tab = null, Func<GameObject> first = null)
        {
            if (root == null || open == null) return;
            // Also drops screens whose root was destroyed, since Unity's null comparison treats a
            // destroyed RectTransform as null.
            screens.RemoveAll(s => s.Root == null || s.Root == root);
            screens.Add(new Screen { Root = root, Open = open, Back = back, Tab = tab, First = first, More = more });
        }

        /// <summary>The screen's tab name for the hints, and extra action hints
        ///  ("{A} category  {X} location") for rows added after registration.</summary>
        public static void Hints(RectTransform root, string tabName = null, string extra = null)
        {
            // Applies only to a screen already registered under this root, so it must be called
            // after Add or AddGroup.
            foreach (var s in screens)
                if (s.Root == root) { s.TabName = tabName; s.Extra = extra; }
        }

        /// <summary>
        /// A page with no extra roots. Its hint line is placed under its own controls rather than
        /// at the bottom of the screen.
        /// </summary>
        public static void Add(RectTransform root, Func<bool> open,
            Action back = null, Action<int> tab = null, Func<GameObject> first = null)
            => AddGroup(root, null, open, back, tab, first);

        /// <summary>Is a controller in use? Valheim's own gamepad state counts, and so
        ///  does a controller used more recently than the mouse or keyboard.</summary>
        public static bool Using
        {
            // Checks in order: no gamepad gives false; Valheim's active gamepad state gives true;
            // a gamepad used at least as recently as the mouse or keyboard gives true. Otherwise,
            // and only with Valheim's controller input enabled, a button pressed this very frame
            // counts.
            get
            {
                try
                {
                    var g = Gamepad.current;
                    if (g == null) return false;
                    if (ZInput.IsGamepadActive()) return true;
                    // Both times start at 0, so this test cannot pass before the first gamepad
                    // input.
                    if (lastPad > 0f && lastPad >= lastMouse) return true;
                    // With Valheim's controller input off, only the checks above count.
                    // WakeGamepad runs first in Update and may already have turned input on this
                    // frame.
                    if (!ZInput.IsGamepadEnabled()) return false;
                    // several callers per frame, so the scan runs once per frame.
                    if (pressFrame != Time.frameCount)
                    {
                        pressFrame = Time.frameCount;
                        pressNow = false;
                        // Looks at every ButtonControl, triggers and d-pad included, and stops at
                        // the first one pressed this frame.
                        foreach (var c in g.allControls)
                            if (c is ButtonControl bt && bt.wasPressedThisFrame) { pressNow = true; break; }
                    }
                    return pressNow;
                }
                catch { return false; }
            }
        }

        /// <summary>Notices controller and mouse use even while no page is open.
        ///  Keyboard counts as mouse use too.</summary>
        static void TrackLastUsed()
        {
            try
            {
                var g = Gamepad.current;
                if (g != null)
                {
                    // Face, d-pad, menu, shoulder and stick buttons count on the frame they go
                    // down. Triggers past half travel and sticks past 0.3 of their range (0.09
                    // squared) count on every frame they are held, so holding a stick keeps the
                    // controller in use.
                    if (g.buttonSouth.wasPressedThisFrame || g.buttonEast.wasPressedThisFrame
                        || g.buttonWest.wasPressedThisFrame || g.buttonNorth.wasPressedThisFrame
                        || g.dpad.up.wasPressedThisFrame || g.dpad.down.wasPressedThisFrame
                        || g.dpad.left.wasPressedThisFrame || g.dpad.right.wasPressedThisFrame
                        || g.startButton.wasPressedThisFrame || g.selectButton.wasPressedThisFrame
                        || g.leftShoulder.wasPressedThisFrame || g.rightShoulder.wasPressedThisFrame
                        || g.leftStickButton.wasPressedThisFrame || g.rightStickButton.wasPressedThisFrame
                        || g.leftTrigger.ReadValue() > 0.5f || g.rightTrigger.ReadValue() > 0.5f
                        || g.leftStick.ReadValue().sqrMagnitude > 0.09f
                        || g.rightStick.ReadValue().sqrMagnitude > 0.09f)
                        lastPad = Time.unscaledTime;
                }
                // Mouse movement above 2 units in a frame (a squared length over 4) or a click
                // moves lastMouse forward; smaller jitter is ignored.
                var m = Mouse.current;
                if (m != null && (m.delta.ReadValue().sqrMagnitude > 4f
                    || m.leftButton.wasPressedThisFrame || m.rightButton.wasPressedThisFrame))
                    lastMouse = Time.unscaledTime;
                var k = Keyboard.current;
                if (k != null && k.anyKey.wasPressedThisFrame)
                    lastMouse = Time.unscaledTime;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        /// <summary>Turns Valheim's controller input on when the controller is used
        ///  while it is still off.</summary>
        static void WakeGamepad()
        {
            try
            {
                // Acts only while Valheim's controller input is off and returns at once after
                // that.
                if (ZInput.IsGamepadEnabled()) return;
                var g = Gamepad.current;
                // only a device updated this frame counts; a stick push wakes it at
                // once, otherwise a button press that is not part of a stick.
                if (g == null || !g.wasUpdatedThisFrame) return;
                // A stick counts only past half its range (0.25 squared), a stronger push than
                // TrackLastUsed needs, so a slight stick drift does not turn input on.
                bool wake = g.leftStick.ReadValue().sqrMagnitude > 0.25f
                    || g.rightStick.ReadValue().sqrMagnitude > 0.25f;
                // Buttons whose parent is a stick are skipped, so a stick can wake input only
                // through the push test above.
                if (!wake)
                    foreach (var c in g.allControls)
                        if (c is ButtonControl b && b.wasPressedThisFrame
                            && !(c.parent is StickControl)) { wake = true; break; }
                if (!wake) return;
                // Turns Valheim's gamepad input on; nothing in this class turns it back off.
                ZInput.SetGamepadEnabled(true);
                Plugin.Log.LogInfo("Controller used: Valheim's controller input turned on for this session");
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        /// <summary>True while a page is open under a controller.</summary>
        public static bool Driving => Runner.Current != null;

        /// <summary>True while a page is open or has closed only a moment ago (used to
        ///  hold back game input).</summary>
        static float lastDriven = -10f;
        /// <summary>
        /// Stays true for 0.30 seconds of unscaled time after the last frame a page was driven, so
        /// game input stays held back briefly after a page closes.
        /// </summary>
        public static bool DrivingOrJustClosed => Runner.Current != null
            || Time.unscaledTime < lastDriven + 0.30f;

        /// <summary>Rows carrying a component of this type name show their own focus,
        ///  so no frame is drawn around them.</summary>
        public static void OwnHighlight(string componentTypeName)
        {
            // Null or empty names are ignored, and duplicates collapse in the set.
            if (!string.IsNullOrEmpty(componentTypeName)) ownHighlight.Add(componentTypeName);
        }

        /// <summary>
        /// Only bumps a counter. The custom marker is redrawn on the next ShowFrame call for the
        /// focused row.
        /// </summary>
        public static void RedrawFocus() { focusVersion++; }

        /// <summary>Does the row show its own focus (a registered component, a clear
        ///  colour tint, a highlight sprite or an animation)? Then the frame stays off.</summary>
        static bool HighlightsItself(GameObject go)
        {
            if (go == null) return false;
            // Registered component types are checked first, and a match wins whatever the
            // Selectable's transition is.
            if (ownHighlight.Count > 0)
                foreach (var c in go.GetComponents<Component>())
                    if (c != null && ownHighlight.Contains(c.GetType().Name)) return true;
            var sel = go.GetComponent<Selectable>();
            // Without a Selectable or its target graphic nothing changes colour, so the frame is
            // drawn.
            if (sel == null || sel.targetGraphic == null) return false;
            switch (sel.transition)
            {
                case Selectable.Transition.ColorTint:
                    {
                        Color n = sel.colors.normalColor;
                        Color h = sel.colors.highlightedColor;
                        // Sums the channel differences with alpha counted twice, then scales by
                        // the multiplier. Example: normal white and highlighted 0.5 grey with
                        // multiplier 1 gives 0.5+0.5+0.5 = 1.5 > 0.9, so the row tints itself. A
                        // highlight of 0.96 grey gives 0.12, so the frame is drawn.
                        return (Mathf.Abs(h.r - n.r) + Mathf.Abs(h.g - n.g) + Mathf.Abs(h.b - n.b)
                            + Mathf.Abs(h.a - n.a) * 2f) * sel.colors.colorMultiplier > 0.9f;
                    }
                case Selectable.Transition.SpriteSwap:
                    // Sprite swap counts only when a highlighted sprite is set.
                    return sel.spriteState.highlightedSprite != null;
                case Selectable.Transition.Animation:
                    // Animation counts only with an animator that is active and enabled.
                    return sel.animator != null && sel.animator.isActiveAndEnabled;
                default:
                    return false;
            }
        }

        /// <summary>While the condition holds, no page is driven and game input is held back.</summary>
        public static void HoldWhile(Func<bool> busy)
        {
            // Null is ignored. The same condition added twice is stored twice.
            if (busy != null) holds.Add(busy);
        }

        static bool Held()
        {
            // Every condition runs on each call. A condition that throws is passed to
            // RhSafe.Swallowed and counts as false.
            foreach (var hold in holds)
            {
                try { if (hold()) return true; }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
            return false;
        }

        /// <summary>The hint line of this group goes above its controls when it fits.</summary>
        public static void HintsAbove(RectTransform root)
        {
            // Null is ignored. There is no way in this class to take a root back out.
            if (root != null) above.Add(root);
        }

        /// <summary>Names the control the hint line of a group is placed under, instead
        ///  of the group's root.</summary>
        public static void HintsBox(RectTransform root, Func<RectTransform> box)
        {
            // Replaces any earlier box function for this root. ShowHints uses it only when this
            // page stands over no other open page.
            if (root != null && box != null) boxes[root] = box;
        }

        /// <summary>The row the controller reached, whatever page or panel holds it.</summary>
        public static GameObject Selected => Runner.Current == null ? null : Runner.Chosen;

        /// <summary>Buttons state this frame, for the rare case a controller action
        ///  belongs to a page itself.</summary>
        public static bool Down(Button b) { var g = Gamepad.current; var c = g == null ? null : Control(g, b); return c != null && c.wasPressedThisFrame; }
        /// <summary>
        /// True on every frame the button is down, not only the first.
        /// </summary>
        public static bool Held(Button b) { var g = Gamepad.current; var c = g == null ? null : Control(g, b); return c != null && c.isPressed; }
        public static bool Up(Button b) { var g = Gamepad.current; var c = g == null ? null : Control(g, b); return c != null && c.wasReleasedThisFrame; }

        /// <summary>
        /// Maps each logical button to its Input System control. Triggers are ButtonControls too,
        /// so Down, Held and Up treat them like buttons.
        /// </summary>
        static ButtonControl Control(Gamepad g, Button b)
        {
            switch (b)
            {
                case Button.A: return g.buttonSouth;
                case Button.B: return g.buttonEast;
                case Button.X: return g.buttonWest;
                case Button.Y: return g.buttonNorth;
                case Button.LB: return g.leftShoulder;
                case Button.RB: return g.rightShoulder;
                case Button.LT: return g.leftTrigger;
                case Button.RT: return g.rightTrigger;
                case Button.Start: return g.startButton;
                case Button.Select: return g.selectButton;
                case Button.Up: return g.dpad.up;
                case Button.Down: return g.dpad.down;
                case Button.Left: return g.dpad.left;
                case Button.Right: return g.dpad.right;
                case Button.L3: return g.leftStickButton;
                case Button.R3: return g.rightStickButton;
            }
            // Reached only for a value outside the enum; Down, Held and Up then return false.
            return null;
        }

        /// <summary>Sets the text of the hint line shown while playing with a controller
        ///  and no page is open.</summary>
        public static void SetWorldHints(Func<string> text) => worldText = text;

        /// <summary>
        /// Binds the world hint switch in the Controller section. WorldHints treats the line as off
        /// while WorldHintsSetting is still null.
        /// </summary>
        internal static void InitWorldHints(ConfigFile cfg)
        {
            WorldHintsSetting = cfg.Bind("Controller", "Button hints on screen", true,
                "While a controller is in use: the buttons and what they do, along the bottom of the screen, with your controller's button pictures.");
        }

        /// <summary>
        /// Adds the settings row for the world hint switch, and relies on InitWorldHints having
        /// bound WorldHintsSetting first.
        /// </summary>
        internal static void WorldHintRows(RhSettings.Page p)
        {
            p.Toggle(WorldHintsSetting, "Button hints on screen",
                "On by default. While you play with a controller, the buttons and what they do show along the bottom of the screen, with your controller's button pictures (Xbox, PlayStation or Switch). Hidden with the mouse and keyboard.",
                null, false);
        }

        /// <summary>Changes when the controller type flips or a button binding changes,
        ///  so anything showing button pictures can be redrawn.</summary>
        public static int KindVersion { get; internal set; }

        /// <summary>
        /// Raised by CheckKind when CurrentKind differs from its last value. A handler exception is
        /// logged as a warning and not rethrown.
        /// </summary>
        public static event Action KindChanged;

        // ---- settings

        internal static void InitKind(ConfigFile cfg)
        {
            // Binds the controller type with SameAsValheim as the default. A change runs ApplyKind
            // at once instead of waiting for the next timed CheckKind.
            TypeSetting = cfg.Bind(
                "Controller", "Controller type", KindChoice.SameAsValheim,
                "The controller you use, so buttons are named after yours (Xbox, PlayStation or Switch). "
                + "Same as Valheim: Valheim's Gamepad glyphs setting, which on Auto detects the controller. "
                + "Pick one if detection gets it wrong (Steam Input can make a PlayStation controller look like an Xbox one).");
            TypeSetting.SettingChanged += (_, __) => ApplyKind();
        }

        internal static void KindRows(RhSettings.Page p)
        {
            p.Section("Controller");
            // Labels for the choices: PlayStation and SameAsValheim get written-out labels, and
            // the rest use the enum name.
            p.Choice<KindChoice>(TypeSetting, "Controller type",
                "Names and pictures of the buttons: Same as Valheim follows Valheim's Gamepad glyphs setting (Auto detects your controller). Pick yours if they're wrong.",
                v =>
                {
                    switch (v)
                    {
                        case KindChoice.PlayStation: return "PlayStation";
                        case KindChoice.SameAsValheim: return "Same as Valheim";
                    }
                    return v.ToString();
                }, null, null);
        }

        static void ApplyKind()
        {
            try
            {
                var v = TypeSetting.Value;
                // Back to Same as Valheim: restores the glyph setting saved when a fixed type took
                // over and forgets it, so a later fixed choice saves afresh.
                if (v == KindChoice.SameAsValheim)
                {
                    if (valheimWas.HasValue) { ZInput.CurrentGlyph = valheimWas.Value; valheimWas = null; }
                }
                else
                {
                    // Saves the player's own glyph setting only the first time, so switching
                    // between fixed types keeps the player's value rather than one this code
                    // wrote.
                    if (!valheimWas.HasValue) valheimWas = ZInput.CurrentGlyph;
                    var g = v == KindChoice.Switch ? GamepadGlyphs.Switch
                        : v == KindChoice.PlayStation ? GamepadGlyphs.PlayStation
                        : GamepadGlyphs.Xbox;
                    ZInput.CurrentGlyph = g;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Controller type: " + e.Message); }
            // Runs even after a failure above, so KindVersion and KindChanged follow the new
            // setting at once.
            CheckKind();
        }

        /// <summary>The controller type now: the player's setting decides; Same as
        ///  Valheim reads the controller, then Valheim's glyph setting.</summary>
        public static Kind CurrentKind
        {
            get
            {
                // Before InitKind has bound the setting, this behaves as Same as Valheim.
                var c = TypeSetting != null ? TypeSetting.Value : KindChoice.SameAsValheim;
                if (c == KindChoice.Xbox) return Kind.Xbox;
                if (c == KindChoice.PlayStation) return Kind.PlayStation;
                if (c == KindChoice.Switch) return Kind.Switch;
                var device = Device();
                // A device recognised as PlayStation or Switch wins over Valheim's glyph setting;
                // only an Xbox or unknown device defers to that setting.
                if (device != Kind.Xbox) return device;
                GamepadGlyphs gl;
                try
                {
                    // On Auto, asks Valheim for the connected pad's glyph type. Any failure falls
                    // back to Xbox.
                    gl = ZInput.CurrentGlyph == GamepadGlyphs.Auto
                        ? ZInput.ConnectedGamepadTypeGlyphs() : ZInput.CurrentGlyph;
                }
                catch { gl = GamepadGlyphs.Xbox; }
                switch (gl)
                {
                    case GamepadGlyphs.Switch: return Kind.Switch;
                    case GamepadGlyphs.PlayStation: return Kind.PlayStation;
                    default: return Kind.Xbox;
                }
            }
        }

        /// <summary>The type of the connected controller, read from its class name and
        ///  description; anything unknown counts as Xbox.</summary>
        static Kind Device()
        {
            try
            {
                var g = Gamepad.current;
                // With no gamepad the result is Xbox.
                if (g == null) return Kind.Xbox;
                var name = g.GetType().Name;
                // Product, manufacturer and display name are joined and lowercased for matching,
                // while the class name is matched case-sensitively.
                var product = g.description.product + " " + g.description.manufacturer + " " + g.displayName;
                var text = product.ToLowerInvariant();
                // PlayStation markers are tested before Switch ones. Because '&&' binds tighter
                // than '||', 'wireless controller' counts only together with the manufacturer word
                // tested next to it. Example: a product text containing 'pro controller' gives
                // Switch, and a pad matching none of the words gives Xbox.
                var kind = name.Contains("DualShock") || name.Contains("DualSense")
                    || text.Contains("dualsense") || text.Contains("dualshock")
                    || text.Contains("wireless controller") && text.Contains("sony")
                    || text.Contains("playstation") ? Kind.PlayStation
                    : name.Contains("Switch") || text.Contains("pro controller")
                    || text.Contains("nintendo") ? Kind.Switch
                    : Kind.Xbox;
                // Logs once per Gamepad object, so a device that comes back as a new object is
                // logged again.
                if (loggedPad != g)
                {
                    loggedPad = g;
                    Plugin.Log.LogInfo(string.Format("Controller connected: {0} '{1}' -> {2} button names (Valheim's pictures: {3})",
                        name, product.Trim(), kind, ZInput.CurrentGlyph));
                }
                return kind;
            }
            catch { return Kind.Xbox; }
        }

        /// <summary>Keeps Valheim's glyph setting in line with the chosen controller type,
        ///  and fires KindChanged when the type has flipped. Called on a timer by the runner.</summary>
        internal static void CheckKind()
        {
            try
            {
                var k = TypeSetting != null ? TypeSetting.Value : KindChoice.SameAsValheim;
                // A fixed choice is enforced on every check, so any other change to
                // ZInput.CurrentGlyph is undone within about a second. The first overwrite saves
                // the player's value in valheimWas.
                if (k != KindChoice.SameAsValheim)
                {
                    var want = k == KindChoice.Switch ? GamepadGlyphs.Switch
                        : k == KindChoice.PlayStation ? GamepadGlyphs.PlayStation
                        : GamepadGlyphs.Xbox;
                    // The glyph is written only when it differs from the wanted one.
                    if (ZInput.CurrentGlyph != want)
                    {
                        if (!valheimWas.HasValue) valheimWas = ZInput.CurrentGlyph;
                        ZInput.CurrentGlyph = want;
                    }
                }
                else
                {
                    // Same as Valheim: a detected PlayStation or Switch controller sets
                    // the pictures only while the player's own setting (valheimWas, once held)
                    // is Auto or Xbox. Any other
                    // controller hands the player's own setting back, as ApplyKind does.
                    var auto = Device() switch
                    {
                        Kind.Switch => GamepadGlyphs.Switch,
                        Kind.PlayStation => GamepadGlyphs.PlayStation,
                        _ => (GamepadGlyphs?)null,
                    };
                    // Example: the player's setting is Xbox and a PlayStation pad is connected, so
                    // the glyphs become PlayStation and Xbox is saved. If the player's setting
                    // were Switch, a PlayStation pad would leave it alone.
                    if (auto.HasValue && ZInput.CurrentGlyph != auto.Value
                        && (valheimWas ?? ZInput.CurrentGlyph) is GamepadGlyphs.Auto or GamepadGlyphs.Xbox)
                    {
                        if (!valheimWas.HasValue) valheimWas = ZInput.CurrentGlyph;
                        ZInput.CurrentGlyph = auto.Value;
                    }
                    else if (!auto.HasValue && valheimWas.HasValue) { ZInput.CurrentGlyph = valheimWas.Value; valheimWas = null; }
                }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
            // Read after the glyph update so the new glyphs count. It runs even if the block above
            // threw.
            var now = CurrentKind;
            if (lastKind != now)
            {
                lastKind = now;
                // KindVersion lets pollers such as the runner's hint lines know to rebuild, and
                // KindChanged tells subscribers.
                KindVersion++;
                try { KindChanged?.Invoke(); }
                catch (Exception e) { Plugin.Log.LogWarning("Controller type: " + e.Message); }
            }
        }

        // ---- button names per controller type

        public static string Name(Button b)
        {
            var k = CurrentKind;
            switch (b)
            {
                // On Switch the bottom face button is labelled B and the right one A, and X and Y
                // swap the same way, so Button.A reads 'B' there. PlayStation uses shape names.
                case Button.A: return k == Kind.Switch ? "B" : k == Kind.PlayStation ? "Cross" : "A";
                case Button.B: return k == Kind.Switch ? "A" : k == Kind.PlayStation ? "Circle" : "B";
                case Button.X: return k == Kind.Switch ? "Y" : k == Kind.PlayStation ? "Square" : "X";
                case Button.Y: return k == Kind.Switch ? "X" : k == Kind.PlayStation ? "Triangle" : "Y";
                case Button.LB: return k == Kind.Switch ? "L" : k == Kind.PlayStation ? "L1" : "LB";
                case Button.RB: return k == Kind.Switch ? "R" : k == Kind.PlayStation ? "R1" : "RB";
                case Button.LT: return k == Kind.Switch ? "ZL" : k == Kind.PlayStation ? "L2" : "LT";
                case Button.RT: return k == Kind.Switch ? "ZR" : k == Kind.PlayStation ? "R2" : "RT";
                case Button.Start: return k == Kind.Switch ? "+" : k == Kind.PlayStation ? "Options" : "Menu";
                case Button.Select: return k == Kind.Switch ? "−" : k == Kind.PlayStation ? "Create" : "View";
                // Xbox labels the stick clicks LS and RS; the other two kinds use L3 and R3.
                case Button.L3: return k == Kind.Xbox ? "LS" : "L3";
                case Button.R3: return k == Kind.Xbox ? "RS" : "R3";
                case Button.Up: return "D-pad Up";
                case Button.Down: return "D-pad Down";
                case Button.Left: return "D-pad Left";
                case Button.Right: return "D-pad Right";
            }
            // Reached only for values outside the enum.
            return b.ToString();
        }

        /// <summary>Tells this library which button a mod's named action uses, so a hint
        ///  line can write {@Action} for it.</summary>
        public static void SetAction(string action, Button b)
        {
            // Null or empty action names are ignored. Binding an action again replaces its button.
            if (string.IsNullOrEmpty(action)) return;
            actions[action] = b;
            KindVersion++; // hints redraw
        }

        /// <summary>The button a mod bound an action to (SetAction).</summary>
        public static bool ActionButton(string action, out Button b) => actions.TryGetValue(action, out b);

        /// <summary>Replaces {A} {B} {X} {Y} {LB} {RB} {LT} {RT} {L3} {R3} {Start}
        ///  {View}, {@Action} and {#GameKey} with the names of the buttons this
        ///  controller type has, so a hint line is written once.</summary>
        public static string Say(string text)
        {
            // Text with no '{' at all is returned untouched.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text;
            // {@Name} becomes the bound button's name, or the bare action name when SetAction was
            // never called for it. Example: with Build bound to X under the PlayStation kind,
            // '{@Build} place' becomes 'Square place'.
            if (text.Contains("{@")) text = Regex.Replace(text, "\\{@([A-Za-z]+)\\}", m => actions.TryGetValue(m.Groups[1].Value, out var ab) ? Name(ab) : m.Groups[1].Value);
            // {#Name} becomes the game's bound key text for that action. It becomes nothing when
            // the key is unbound, the lookup fails or the text is only a sprite tag, since this
            // variant is plain text.
            if (text.Contains("{#")) text = Regex.Replace(text, "\\{#([A-Za-z]+)\\}", m => GameKey(m.Groups[1].Value, false));
            // The fixed tokens are replaced after the regex passes. {View} stands for the Select
            // button, and any other braces, {Select} included, are left as written.
            return text
                .Replace("{A}", Name(Button.A)).Replace("{B}", Name(Button.B)).Replace("{X}", Name(Button.X)).Replace("{Y}", Name(Button.Y))
                .Replace("{LB}", Name(Button.LB)).Replace("{RB}", Name(Button.RB)).Replace("{LT}", Name(Button.LT)).Replace("{RT}", Name(Button.RT))
                .Replace("{L3}", Name(Button.L3)).Replace("{R3}", Name(Button.R3))
                .Replace("{Start}", Name(Button.Start)).Replace("{View}", Name(Button.Select));
        }

        private static string GameKey(string action, bool picture)
        {
            // the game's bound key for an action; a sprite is only used where pictures are wanted
            try
            {
                // Empty without a ZInput instance. The result is used only if it is non-empty and,
                // when picture is false, has no sprite tag.
                var key = ZInput.instance != null ? ZInput.instance.GetBoundKeyString(action, true) : "";
                if (!string.IsNullOrEmpty(key) && (picture || !key.Contains("<sprite"))) return key;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
            return "";
        }

        /// <summary>The game's picture of a button; falls back to the bracketed name.</summary>
        public static string Icon(Button b)
        {
            try
            {
                // Asks ZInput for the bound key string of the button's joystick action. Only a
                // string containing a sprite tag is taken as a picture.
                if (joy.TryGetValue(b, out var act) && ZInput.instance != null)
                {
                    var key = ZInput.instance.GetBoundKeyString(act, true);
                    if (!string.IsNullOrEmpty(key) && key.Contains("<sprite")) return key;
                }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
            // Falls back to the label in brackets, for example '[Cross]' for Button.A under the
            // PlayStation kind.
            return "[" + Name(b) + "]";
        }

        /// <summary>
        /// Same token rules as Say, but each button becomes Icon's sprite tag or bracketed name,
        /// and {#Name} keeps sprite tags.
        /// </summary>
        public static string SayIcons(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text;
            // An unbound action still becomes its bare name, not a bracketed one.
            if (text.Contains("{@")) text = Regex.Replace(text, "\\{@([A-Za-z]+)\\}", m => actions.TryGetValue(m.Groups[1].Value, out var ab) ? Icon(ab) : m.Groups[1].Value);
            if (text.Contains("{#")) text = Regex.Replace(text, "\\{#([A-Za-z]+)\\}", m => GameKey(m.Groups[1].Value, true));
            return text
                .Replace("{A}", Icon(Button.A)).Replace("{B}", Icon(Button.B)).Replace("{X}", Icon(Button.X)).Replace("{Y}", Icon(Button.Y))
                .Replace("{LB}", Icon(Button.LB)).Replace("{RB}", Icon(Button.RB)).Replace("{LT}", Icon(Button.LT)).Replace("{RT}", Icon(Button.RT))
                .Replace("{L3}", Icon(Button.L3)).Replace("{R3}", Icon(Button.R3))
                .Replace("{Start}", Icon(Button.Start)).Replace("{View}", Icon(Button.Select));
        }

        /// <summary>Finds a sprite asset by name: every loaded one first, then the
        ///  default asset and its fallback chain, then the resources paths.</summary>
        internal static TMP_SpriteAsset FindSprites(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            try
            {
                // Searches every loaded sprite asset by exact name, including ones that are not in
                // any scene.
                foreach (var s in Resources.FindObjectsOfTypeAll<TMP_SpriteAsset>())
                    if (s != null && s.name == name) return s;
                // Then walks TextMesh Pro's default sprite asset and its fallback chains depth
                // first.
                var start = TMP_Settings.defaultSpriteAsset;
                var seen = new HashSet<TMP_SpriteAsset>();
                var stack = new Stack<TMP_SpriteAsset>();
                if (start) stack.Push(start);
                while (stack.Count > 0)
                {
                    var a = stack.Pop();
                    // The seen set skips an asset met twice, so a fallback cycle cannot loop
                    // forever.
                    if (a == null || !seen.Add(a)) continue;
                    if (a.name == name) return a;
                    if (a.fallbackSpriteAssets != null)
                        foreach (var f in a.fallbackSpriteAssets) stack.Push(f);
                }
                // Last, tries Resources under the default sprite asset path plus the name, then
                // the bare name.
                var asset = Resources.Load<TMP_SpriteAsset>(TMP_Settings.defaultSpriteAssetPath + name)
                    ?? Resources.Load<TMP_SpriteAsset>(name);
                if (asset != null) return asset;
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
            return null;
        }

        /// <summary>The sprite asset the game's picture of {A} comes from.</summary>
        public static TMP_SpriteAsset IconSprites()
        {
            // Reads the asset name out of the sprite tag in A's picture string. The bracketed
            // fallback has no tag, so the result is then null.
            var m = Regex.Match(Icon(Button.A), "<sprite=\"([^\"]+)\"");
            if (!m.Success) return null;
            // Cached by name, so repeated calls skip the FindObjectsOfTypeAll scan while the game
            // keeps the same asset name.
            if (iconSet != null && iconSetName == m.Groups[1].Value) return iconSet;
            var asset = FindSprites(m.Groups[1].Value);
            // A failed lookup is not cached and is tried again on every call.
            if (asset != null) { iconSet = asset; iconSetName = asset.name; }
            return asset;
        }

        #region Sub-tabs and buttons

        /// <summary>Registers a page's sub-tabs: LT / RT step them, and the hint names
        ///  them. Pass a null step to remove them.</summary>
        public static void SubTabs(RectTransform root, Action<int> step, string name = null)
        {
            // A null root is ignored.
            if (root == null) return;
            // A null step removes the sub-tabs; any other value replaces the entry and its hint
            // name.
            if (step == null) subTabs.Remove(root);
            else subTabs[root] = (step, name);
        }

        /// <summary>What a button does on one page, with the hint label shown for it.
        ///  Pass the same root as the page's screen.</summary>
        public static void Act(RectTransform root, Button b, string label, Action run,
            Func<bool> when = null)
        {
            if (root == null || run == null) return;
            // A page gets its action list on first use.
            if (!acts.TryGetValue(root, out var list)) acts[root] = list = new List<PadAct>();
            // One action per button per page: registering a button again replaces the earlier
            // action.
            list.RemoveAll(a => a.B == b);
            list.Add(new PadAct { B = b, Label = label, Run = run, When = when });
        }

        internal static bool SubTabsOf(Screen s, out Action<int> step, out string name)
        {
            step = null; name = null;
            if (s == null || s.Root == null || !subTabs.TryGetValue(s.Root, out var t)) return false;
            step = t.step; name = t.name;
            return true;
        }

        /// <summary>Visible actions of a screen (the ones whose condition holds now).</summary>
        internal static IEnumerable<PadAct> ActsOf(Screen s)
        {
            // Lazy: conditions are evaluated as the caller enumerates, so Drive and HintText each
            // see the state at their own moment.
            if (s == null || s.Root == null) yield break;
            if (!acts.TryGetValue(s.Root, out var list)) yield break;
            foreach (var a in list)
            {
                bool on;
                // A condition that throws hides its action instead of breaking the loop.
                try { on = a.When == null || a.When(); } catch { on = false; }
                if (on) yield return a;
            }
        }
        #endregion

        /// <summary>
        /// Triggers use the same press test as the other buttons; Drive calls this for LT and RT.
        /// </summary>
        internal static bool TriggerDown(Button b)
        {
            return Down(b);
        }

        #region Interface for other mods

        /// <summary>Ask to focus a row once its page is open; the runner picks it up
        ///  within the next second.</summary>
        public static void Focus(GameObject go) { pendingFocus = go; pendingUntil = Time.unscaledTime + 1f; }

        /// <summary>Refresh the page's hint line.</summary>
        public static void RefreshHints() { hintsVersion++; }

        /// <summary>Remember the focused row's position of a page.</summary>
        internal static void Remember(RectTransform root, Vector2 at)
        {
            // Stores a world-space point (the row's Centre), not the row itself, so a rebuilt list
            // can still restore focus to the nearest row.
            if (root != null) remembered[root] = at;
        }

        /// <summary>
        /// The caller must pass a non-null root, since a Dictionary lookup throws on a null key.
        /// </summary>
        internal static bool Recall(RectTransform root, out Vector2 at)
            => remembered.TryGetValue(root, out at);

        #endregion
        #region Patch and rules

        internal static void PatchRules()
        {
            if (patched) return;
            // Set before the attempt, so a failure is not retried on later calls.
            patched = true;
            try
            {
                // TakeInput is found by name through AccessTools. If it is missing, only a warning
                // is logged and pages are driven without holding back game input.
                var h = new Harmony("example.norridor.pad");
                var take = AccessTools.Method(typeof(PlayerController), "TakeInput");
                if (take != null)
                    h.Patch(take, prefix: new HarmonyMethod(typeof(RhPad), nameof(TakeInputPrefix)));
                else Plugin.Log.LogWarning("Controller rules: PlayerController.TakeInput not found (game input isn't held back under pages)");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Controller rules: " + e.Message); }
        }

        /// <summary>While a page is open (or has just closed, or a hold applies) under a
        ///  controller, TakeInput returns false, so the game reads no movement.</summary>
        static bool TakeInputPrefix(ref bool __result)
        {
            try
            {
                // The original runs when no controller is in use, or when no page is driven, none
                // closed within 0.3 seconds and no hold applies.
                if (!Using || (!DrivingOrJustClosed && !Held())) return true;
                // Returning false skips the original method and leaves __result false, so the
                // player controller takes no input that frame.
                __result = false;
                return false;
            }
            catch { return true; }
        }
        #endregion

        /// <summary>
        /// A MonoBehaviour whose Update does all the per-frame work. Its state is per instance
        /// except Current, Chosen, warned, gameFont and band, which are static.
        /// </summary>
        internal class Runner : MonoBehaviour
        {
            /// <summary>
            /// The screen being driven, or null; Driving and Selected read it.
            /// </summary>
            internal static Screen Current;
            /// <summary>
            /// Row under controller focus. It changes only through Select, so enter and exit events
            /// stay paired.
            /// </summary>
            private GameObject selected;
            /// <summary>
            /// Static copy of selected, read by RhPad.Selected.
            /// </summary>
            internal static GameObject Chosen;
            /// <summary>
            /// Time of the next regather of rows; 0 forces one on the next Drive.
            /// </summary>
            private float gatherAt;
            /// <summary>
            /// Rows of the current screen, rebuilt by Gather: Selectables first, then other click
            /// handlers.
            /// </summary>
            private readonly List<GameObject> found = new List<GameObject>();
            /// <summary>
            /// Time a held direction repeats; Drive sets it 0.38 seconds ahead for a new direction
            /// and 0.11 seconds ahead for a repeat.
            /// </summary>
            private float repeatAt;
            /// <summary>
            /// Direction of the previous step, zero once released, so a new direction moves at
            /// once.
            /// </summary>
            private Vector2 lastDir;
            /// <summary>
            /// The focus frame on the root canvas, made by MakeFrame and reused while its canvas
            /// and style stay the same.
            /// </summary>
            private RectTransform frame;
            /// <summary>
            /// Next time Update runs CheckKind, once per second.
            /// </summary>
            private float kindAt;
            /// <summary>
            /// KindVersion the hint line was built for; -1 forces a rebuild at the first check.
            /// </summary>
            private int hintKind = -1;
            /// <summary>
            /// The last hintsVersion seen.
            /// </summary>
            private int hintsSeen;
            /// <summary>
            /// The page hint line, recreated when the page's root canvas changes.
            /// </summary>
            private TextMeshProUGUI hints;
            /// <summary>
            /// Root of the open page this one stands over, chosen in Update; ShowHints places the
            /// line by it.
            /// </summary>
            private RectTransform under;
            /// <summary>
            /// Whether that lower page is a group (has More), which sends the line to the bottom of
            /// the screen.
            /// </summary>
            private bool underGroup;
            /// <summary>
            /// Next time the line is repositioned, every half second.
            /// </summary>
            private float placeAt;
            /// <summary>
            /// Screen the hint text was built for. Setting it to null anywhere forces a text
            /// rebuild.
            /// </summary>
            private Screen hintFor;
            /// <summary>
            /// True when the line fell back to plain text because no sprite asset was found.
            /// </summary>
            private bool hintsAsText;
            /// <summary>
            /// Next retry of sprite pictures for a plain-text line, once per second.
            /// </summary>
            private float hintRetryAt;
            /// <summary>
            /// Messages already logged, so a repeating error is written only once.
            /// </summary>
            private static readonly HashSet<string> warned = new HashSet<string>();

            /// <summary>
            /// Font found by GameFont, kept for the session once found.
            /// </summary>
            private static TMP_FontAsset gameFont;

            /// <summary>
            /// Centre of the last focused row, used to pick the nearest row when the focused one
            /// goes away.
            /// </summary>
            private Vector2 lastPos;
            private bool hasLast;
            /// <summary>
            /// Screen that lastPos belongs to, so a position from another page is not reused.
            /// </summary>
            private Screen lastScreen;
            /// <summary>
            /// Scratch arrays for GetWorldCorners, reused to avoid an allocation each frame. In
            /// ShowHints, corners also carries the lowered bottom edge.
            /// </summary>
            private readonly Vector3[] corners = new Vector3[4];
            private static readonly Vector3[] childCorners = new Vector3[4];
            /// <summary>
            /// Using as it was on the previous frame, to catch the switch from mouse to controller.
            /// </summary>
            private bool wasUsing;

            /// <summary>The row, size and version the custom focus art was last drawn for.</summary>
            private GameObject artFor;
            private Vector2 artSize;
            /// <summary>
            /// focusVersion the art was drawn for; -1 makes the first draw always happen.
            /// </summary>
            private int artVersion = -1;
            /// <summary>
            /// What FocusArt last returned. When false, the frame stays hidden for that row until
            /// the row or the version changes.
            /// </summary>
            private bool artShown = true;
            /// <summary>
            /// Whether the frame was made for custom art, so MakeFrame runs again when FocusArt is
            /// set or cleared.
            /// </summary>
            private bool frameCustom;

            /// <summary>The hint line shown while playing (no page open), with a dim band behind it.</summary>
            private TextMeshProUGUI world;
            /// <summary>
            /// Text and KindVersion the world line was last written for, with worldAt as the next
            /// forced rewrite time.
            /// </summary>
            private string worldShown;
            private int worldKind = -1;
            private float worldAt;
            /// <summary>
            /// True while KeyHintsOverride has changed the game's key hint field and not yet handed
            /// it back.
            /// </summary>
            private bool keyHintsForced;
            /// <summary>
            /// Shared soft-edged sprite, made once by Band.
            /// </summary>
            private static Sprite band;

            private void Update()
            {
                // Waking and tracking run every frame, even with no page open, so Using is current
                // before anything reads it.
                WakeGamepad();
                TrackLastUsed();
                bool use = Using;
                // On the frame the controller takes over, mouse hover is cleared so two rows do
                // not look focused at once.
                if (use && !wasUsing) ClearMouseHover();
                wasUsing = use;
                // Once per second: syncs the controller type and drops the hint text if button
                // names changed.
                if (Time.unscaledTime >= kindAt)
                {
                    kindAt = Time.unscaledTime + 1f;
                    CheckKind();
                    if (hintKind != KindVersion)
                    {
                        hintKind = KindVersion;
                        hintFor = null; // the hint keys become the other controller's
                    }
                }
                if (hintsSeen != hintsVersion)
                {
                    hintsSeen = hintsVersion;
                    hintFor = null;
                }
                Screen s = null;
                // No page is driven while no controller is in use or a hold applies; s stays null
                // and the page is released below.
                if (Using && !Held())
                {
                    // Destroyed roots are pruned before polling, so cand.Root below always refers
                    // to a live object.
                    screens.RemoveAll(x => x.Root == null);
                    // later registrations are pages opened on top of the first ones
                    for (int si = screens.Count - 1; si >= 0; si--)
                    {
                        var cand = screens[si];
                        bool open;
                        try { open = cand.Open(); } catch { open = false; }
                        if (open && cand.Root.gameObject.activeInHierarchy)
                        {
                            s = cand;
                            break;
                        }
                    }
                    // the open page this one stands over, for placing the hint line
                    under = null;
                    underGroup = false;
                    // Walks from the first registration up to the chosen page and takes the
                    // earliest open page below it.
                    if (s != null)
                        foreach (var cand in screens)
                        {
                            if (cand == s) break;
                            bool open;
                            try { open = cand.Open(); } catch { open = false; }
                            if (open && cand.Root.gameObject.activeInHierarchy)
                            {
                                under = cand.Root;
                                underGroup = cand.More != null;
                                break;
                            }
                        }
                }
                // On a page change, the old page's focused position is remembered and focus is
                // cleared. Rows are then gathered afresh and the hint text is rebuilt.
                if (s != Current)
                {
                    if (Current != null && selected != null)
                        RhPad.Remember(Current.Root, Centre(selected));
                    Select(null);
                    Current = s;
                    gatherAt = 0f;
                    hintFor = null;
                }
                // Feeds DrivingOrJustClosed.
                if (s != null) lastDriven = Time.unscaledTime;
                // Called every frame while a page is driven or a hold applies, passing a 0.3
                // second delay to the game's player controller.
                if (use && (s != null || Held()))
                    try { PlayerController.SetTakeInputDelay(0.3f); } catch (Exception e) { RhSafe.Swallowed(e); }
                // With no page, the frame and page hints are hidden and the world line decides
                // whether to show.
                if (s == null)
                {
                    ShowFrame(false);
                    ShowHints(null);
                    WorldHints();
                    return;
                }
                // the world line is hidden while a page is driven
                if (world != null && world.gameObject.activeSelf)
                    world.gameObject.SetActive(false);
                // An exception is logged once per message and the rest of the frame is skipped;
                // the next frame tries again.
                try { Drive(s); }
                catch (Exception e) { if (warned.Add(e.Message)) Plugin.Log.LogWarning("Controller: " + e); }
            }

            private void Drive(Screen s)
            {
                // A Focus request wins for up to a second. It is applied once the row is active
                // and Usable, after a regather so found includes it.
                if (pendingFocus != null)
                {
                    if (Time.unscaledTime > pendingUntil) pendingFocus = null;
                    else if (pendingFocus.activeInHierarchy && Usable(pendingFocus))
                    {
                        Gather(s);
                        Select(pendingFocus);
                        ScrollTo(pendingFocus);
                        lastPos = Centre(pendingFocus);
                        hasLast = true;
                        lastScreen = s;
                        pendingFocus = null;
                    }
                }
                if (Time.unscaledTime >= gatherAt) Gather(s);
                // A new row is sought only when none is focused, the page changed or the row is
                // hidden, and then only if the current row is not usable.
                if (selected == null || lastScreen != s || !OnScreen(selected))
                {
                    if (selected == null || !Usable(selected))
                    {
                        GameObject go = null;
                        // Priority: the last position on this same page, then the position
                        // remembered from an earlier visit, then First. Nearest searches only
                        // found, so each path regathers first.
                        if (hasLast && lastScreen == s) { Gather(s); go = Nearest(lastPos); }
                        else if (RhPad.Recall(s.Root, out var at)) { Gather(s); go = Nearest(at); }
                        Select(go ?? First(s));
                    }
                }
                // Recorded every frame, so the nearest row can be found if this one disappears.
                if (selected != null) { lastPos = Centre(selected); hasLast = true; lastScreen = s; }
                // The order settles conflicts: B back, then LB/RB tabs, then LT/RT sub-tabs, then
                // Act actions, then A and X on the row, and each handled press ends the frame. So
                // an Act bound to A replaces the row press, and one bound to B never runs on a
                // page with Back.
                if (Down(Button.B) && s.Back != null) { s.Back(); return; }
                // Rows are regathered at once after a tab change.
                if (Down(Button.LB) && s.Tab != null) { s.Tab(-1); gatherAt = 0f; return; }
                if (Down(Button.RB) && s.Tab != null) { s.Tab(1); gatherAt = 0f; return; }
                if (RhPad.SubTabsOf(s, out var step, out _))
                {
                    if (TriggerDown(Button.LT)) { step(-1); gatherAt = 0f; return; }
                    if (TriggerDown(Button.RT)) { step(1); gatherAt = 0f; return; }
                }
                // Only actions whose condition holds are checked. After one runs, rows are
                // regathered 0.05 seconds later so the page can settle.
                foreach (var act in RhPad.ActsOf(s))
                    if (Down(act.B)) { try { act.Run(); } catch (Exception e) { Plugin.Log.LogWarning("Controller " + act.B + ": " + e.Message); } gatherAt = Time.unscaledTime + 0.05f; return; }
                // A presses the focused row as a left click, and X as a right click.
                if (Down(Button.A) && selected != null) { Press(selected); gatherAt = Time.unscaledTime + 0.05f; return; }
                if (Down(Button.X) && selected != null) { Press(selected, right: true); gatherAt = Time.unscaledTime + 0.05f; return; }
                var gp = Gamepad.current;
                Vector2 dir = Vector2.zero;
                // The d-pad wins over the stick, and opposite d-pad directions cancel.
                if (gp.dpad.up.isPressed) dir.y += 1;
                if (gp.dpad.down.isPressed) dir.y -= 1;
                if (gp.dpad.left.isPressed) dir.x -= 1;
                if (gp.dpad.right.isPressed) dir.x += 1;
                if (dir == Vector2.zero)
                {
                    Vector2 stick = gp.leftStick.ReadValue();
                    // A stick push past 0.55 snaps to its stronger axis. Example: (0.6, -0.7) has
                    // magnitude 0.92 and becomes (0, -1), down.
                    if (stick.magnitude > 0.55f)
                        dir = Mathf.Abs(stick.x) > Mathf.Abs(stick.y) ? new Vector2(Mathf.Sign(stick.x), 0f) : new Vector2(0f, Mathf.Sign(stick.y));
                }
                // Releasing clears lastDir, so the next press moves at once.
                if (dir == Vector2.zero) lastDir = Vector2.zero;
                else if (dir != lastDir || Time.unscaledTime >= repeatAt)
                {
                    // A new direction moves at once and then waits 0.38 seconds; holding it
                    // repeats every 0.11 seconds.
                    repeatAt = Time.unscaledTime + (dir != lastDir ? 0.38f : 0.11f);
                    lastDir = dir;
                    if (dir.x != 0 && dir.y != 0) dir.y = 0; // one step at a time
                    // Sideways on a slider changes its value instead of moving focus. Otherwise
                    // rows are regathered so Move sees current positions.
                    if (!Adjust(selected, dir.x)) { Gather(s); Move(dir); }
                }
                // Right stick y past 0.25 scrolls the focused row's ScrollRect, or the page's
                // first ScrollRect when nothing is focused.
                float rs = gp.rightStick.ReadValue().y;
                if (Mathf.Abs(rs) > 0.25f)
                {
                    var scroll = selected != null ? selected.GetComponentInParent<ScrollRect>() : s.Root.GetComponentInChildren<ScrollRect>();
                    if (scroll != null && scroll.content != null)
                    {
                        // Dividing by the overflow keeps the speed near 900 content units per
                        // second whatever the list length. Example: content 2000 high and viewport
                        // 500 give over 1500, and full tilt at 60 fps adds 900/60/1500 = 0.01 per
                        // frame.
                        float over = Mathf.Max(1f, scroll.content.rect.height - (scroll.viewport != null ? scroll.viewport.rect.height : 0f));
                        scroll.verticalNormalizedPosition = Mathf.Clamp01(scroll.verticalNormalizedPosition + rs * Time.unscaledDeltaTime * 900f / over);
                    }
                }
                // Frame and hints are refreshed only on frames that reach this point; a handled
                // press returns early and skips them for that frame.
                ShowFrame(selected != null);
                ShowHints(s);
            }

            /// <summary>The game's own font for the hint line (Averia, bold preferred).</summary>
            private static TMP_FontAsset GameFont()
            {
                if (gameFont != null) return gameFont;
                TMP_FontAsset anyAveria = null;
                foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    // Takes the first loaded TMP font with Averia in its name that also has Bold.
                    // Otherwise it takes the first Averia match. A null result leaves gameFont
                    // null, so the search repeats on the next call.
                    if (f == null || f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (f.name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0) return gameFont = f;
                    if (anyAveria == null) anyAveria = f;
                }
                return gameFont = anyAveria;
            }

            /// <summary>Shows the open page's button hints under it while the controller
            ///  drives it.</summary>
            private void ShowHints(Screen s)
            {
                if (s == null)
                {
                    if (hints != null && hints.gameObject.activeSelf) hints.gameObject.SetActive(false);
                    return;
                }
                // Drawn over every other window of the root canvas.
                var canvas = s.Root.GetComponentInParent<Canvas>();
                // A page outside any canvas gets no hint line.
                if (canvas == null) return;
                canvas = canvas.rootCanvas;
                // The line lives on the page's root canvas, so a page on another canvas gets a new
                // line object.
                if (hints == null || hints.transform.parent != canvas.transform)
                {
                    if (hints != null) Object.Destroy(hints.gameObject);
                    var go = new GameObject("rhpad_hints", typeof(RectTransform));
                    go.transform.SetParent(canvas.transform, false);
                    hints = go.AddComponent<TextMeshProUGUI>();
                    // Not a raycast target, so it never blocks clicks on the page below.
                    hints.raycastTarget = false;
                    hints.fontSize = 18f;
                    hints.alignment = TextAlignmentOptions.Center;
                    hints.textWrappingMode = TextWrappingModes.NoWrap;
                    hints.overflowMode = TextOverflowModes.Overflow;
                    hints.color = new Color(0.95f, 0.9f, 0.78f);
                    hintFor = null;
                }
                // A line written as plain text is revisited: the sprites behind it
                // may not have been loaded when the page opened.
                if (hintsAsText && hintFor == s && Time.unscaledTime >= hintRetryAt)
                {
                    // Forces a rebuild once a second while the line is plain text.
                    hintRetryAt = Time.unscaledTime + 1f;
                    hintFor = null;
                }
                // Position is recomputed on a text rebuild or every half second. The text is
                // rebuilt only when hintFor was cleared or the page changed.
                bool place = hintFor != s || Time.unscaledTime >= placeAt;
                if (hintFor != s)
                {
                    hintFor = s;
                    var label = s.Root.GetComponentInChildren<TMP_Text>(true);
                    // Font choice: RhTheme's body font under the PathOfValheiman look, else the
                    // font of the page's first text (inactive ones included), else the game's
                    // font.
                    if (RhTheme.Present && RhTheme.Current == RhTheme.Look.PathOfValheiman
                        && RhTheme.BodyFont != null)
                        hints.font = RhTheme.BodyFont;
                    else if (label != null && label.font != null)
                        hints.font = label.font;
                    else
                    {
                        var af = GameFont();
                        // Casting to object tests for a real null reference instead of Unity's
                        // overloaded comparison.
                        if ((object)af != null)
                            hints.font = af;
                    }
                    // Built with pictures first. If their sprite asset cannot be found, it is
                    // rebuilt with bracketed names.
                    hints.text = HintText(s);
                    // The labels are game sprites while their asset is found; otherwise
                    // the text line is the fallback.
                    var sprite = Regex.Match(hints.text, "<sprite=\"([^\"]+)\"");
                    TMP_SpriteAsset foundSprites = null;
                    if (sprite.Success) foundSprites = FindSprites(sprite.Groups[1].Value);
                    // This flag drives the once-a-second retry above.
                    hintsAsText = foundSprites == null;
                    if (foundSprites != null) hints.spriteAsset = foundSprites;
                    else hints.text = HintText(s, pictures: false);
                    // Outline is set only when the font has a material; any error is swallowed.
                    if (hints.font != null && hints.font.material != null)
                        try { hints.outlineWidth = 0.2f; hints.outlineColor = new Color32(0, 0, 0, 220); } catch (Exception e) { RhSafe.Swallowed(e); }
                }
                if (!hints.gameObject.activeSelf) hints.gameObject.SetActive(true);
                if (!place) return; // the line does not move while it is read
                placeAt = Time.unscaledTime + 0.5f;
                // Scales layout to a 1080-pixel-high reference in canvas units. Example: a
                // 2160-high screen with canvas scale 1 gives 2 and font 36; with scale 2 it gives
                // 1 and font 18.
                float scale = UnityEngine.Screen.height / 1080f / Mathf.Max(0.01f, canvas.scaleFactor);
                hints.fontSize = 18f * scale;
                hints.transform.SetAsLastSibling();
                RectTransform focus = null;
                // A HintsBox is used only when this page stands over no other page.
                if (under == null && boxes.TryGetValue(s.Root, out var boxFn))
                {
                    try { focus = boxFn(); } catch (Exception e) { RhSafe.Swallowed(e); }
                }
                // The line is placed by the lower page if there is one, else by the box if it is
                // active, else by the page root.
                RectTransform group = under != null ? under
                    : focus != null && focus.gameObject.activeInHierarchy ? focus : s.Root;
                group.GetWorldCorners(corners);
                // Bottom edge of the group in world space, lowered by any active direct child that
                // reaches further down.
                float bottom = Mathf.Min(corners[0].y, corners[2].y);
                // A direct child hanging lower moves the line under it.
                foreach (Transform child in group)
                {
                    var rt = child as RectTransform;
                    if (rt == null || !child.gameObject.activeInHierarchy || child == hints.transform) continue;
                    rt.GetWorldCorners(childCorners);
                    bottom = Mathf.Min(bottom, Mathf.Min(childCorners[0].y, childCorners[2].y));
                }
                corners[0].y = bottom;
                var layer = (RectTransform)hints.transform.parent; // the canvas itself
                // Corners are converted to canvas-local space, and positions below are measured
                // from the canvas centre to match the centred anchors.
                Vector2 a = layer.InverseTransformPoint(corners[0]);
                Vector2 b = layer.InverseTransformPoint(corners[2]);
                hints.rectTransform.pivot = hints.rectTransform.anchorMin = hints.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                // The line is at least 420 scaled units wide, or as wide as the group.
                float width = Mathf.Max(420f * scale, Mathf.Abs(b.x - a.x));
                // 28 units below the group. floorY is 22 units above the canvas bottom, and the
                // final Mathf.Max keeps the line above it.
                float y = Mathf.Min(a.y, b.y) - 28f * scale - layer.rect.center.y;
                float floorY = layer.rect.yMin - layer.rect.center.y + 22f * scale;
                hints.rectTransform.sizeDelta = new Vector2(width, 34f * scale);
                // Groups, and pages standing over a group, put the line at the bottom
                // of the screen; a page registered with HintsAbove puts it above its
                // controls when it still fits.
                if (s.More != null || (under != null && underGroup)) y = floorY;
                if (above.Contains(s.Root))
                {
                    float top = Mathf.Max(a.y, b.y);
                    foreach (var rt in group.GetComponentsInChildren<RectTransform>(false))
                    {
                        if (rt == hints.transform) continue;
                        rt.GetWorldCorners(childCorners);
                        top = Mathf.Max(top, layer.InverseTransformPoint(childCorners[1]).y);
                    }
                    float raised = top + 44f * scale - layer.rect.center.y;
                    if (raised + 17f * scale < layer.rect.yMax - layer.rect.center.y - 130f * scale)
                        y = raised;
                }
                // Centred horizontally on the group; the Max also keeps a raised line above the
                // floor.
                hints.rectTransform.anchoredPosition = new Vector2((a.x + b.x) * 0.5f - layer.rect.center.x, Mathf.Max(y, floorY));
            }

            private static string HintText(Screen s, bool pictures = true)
            {
                // The game's picture of the bound key, or the name in brackets when no
                // pictures are wanted.
                string Key(string joy, string fallback)
                {
                    // Without pictures every key is shown as its fallback name in brackets.
                    if (!pictures) return "[" + fallback + "]";
                    // An unbound key shows the fallback name without brackets.
                    try { var b = ZInput.instance != null ? ZInput.instance.GetBoundKeyString(joy, true) : ""; return string.IsNullOrEmpty(b) ? fallback : b; }
                    catch { return fallback; }
                }
                // Move and Select are always listed.
                var parts = new List<string>
                {
                    (pictures ? Key("JoyLStick", MoveName()) : "[" + MoveName() + "]") + " Move",
                    Key("JoyButtonA", Name(Button.A)) + " Select"
                };
                // The generic X 'Use' entry is left out when Extra or an X action already
                // describes X.
                bool hasX = s.Extra != null && s.Extra.Contains("{X}");
                foreach (var act in RhPad.ActsOf(s)) if (act.B == Button.X) hasX = true;
                if (!hasX) parts.Add(Key("JoyButtonX", Name(Button.X)) + " Use");
                if (s.Back != null) parts.Add(Key("JoyButtonB", Name(Button.B)) + " Back");
                // The tabs entry appears only with a Tab callback, labelled with TabName or
                // 'Tabs'.
                if (s.Tab != null) parts.Add(Key("JoyLBumper", Name(Button.LB)) + " " + Key("JoyRBumper", Name(Button.RB)) + " " + (string.IsNullOrEmpty(s.TabName) ? "Tabs" : s.TabName));
                if (RhPad.SubTabsOf(s, out _, out var stName)) parts.Add(Key("JoyLTrigger", Name(Button.LT)) + " " + Key("JoyRTrigger", Name(Button.RT)) + " " + (string.IsNullOrEmpty(stName) ? "Sections" : stName));
                // Act entries use Icon when pictures are wanted and Name otherwise.
                foreach (var act in RhPad.ActsOf(s)) parts.Add((pictures ? Icon(act.B) : Name(act.B)) + " " + act.Label);
                if (!string.IsNullOrEmpty(s.Extra)) parts.Add(pictures ? SayIcons(s.Extra) : Say(s.Extra));
                parts.Add(Key("JoyRStick", "Right stick") + " Scroll");
                // Entries are separated by five spaces. Example in plain text on the Xbox kind
                // with Back and nothing else: '[D-pad] Move     [A] Select     [X] Use     [B]
                // Back     [Right stick] Scroll'.
                return string.Join("     ", parts);
            }

            /// <summary>The name of the movement control in a text hint line.</summary>
            private static string MoveName() => "D-pad";

            private void Gather(Screen s)
            {
                // The next regather is half a second away. found is emptied and refilled from Root
                // and then from each active extra root.
                gatherAt = Time.unscaledTime + 0.5f;
                found.Clear();
                GatherIn(s.Root);
                if (s.More != null)
                {
                    IEnumerable<RectTransform> more = null;
                    // A More callback that throws adds nothing, and the rows from Root still
                    // stand.
                    try { more = s.More(); } catch (Exception e) { RhSafe.Swallowed(e); }
                    if (more != null)
                        foreach (var extra in more)
                            if (extra != null && extra != s.Root && extra.gameObject.activeInHierarchy) GatherIn(extra);
                }
            }

            private void GatherIn(RectTransform root)
            {
                // Usable Selectables come first, without duplicates across roots.
                foreach (var sel in root.GetComponentsInChildren<Selectable>())
                    if (Usable(sel.gameObject) && !found.Contains(sel.gameObject)) found.Add(sel.gameObject);
                // clickers that are not Selectables
                foreach (var beh in root.GetComponentsInChildren<MonoBehaviour>())
                {
                    // Then other pointer-click components. ScrollRects are skipped so a scroll
                    // area is not taken for a row.
                    if (!(beh is IPointerClickHandler) || beh is Selectable || beh is ScrollRect) continue;
                    var go = beh.gameObject;
                    if (found.Contains(go) || !Usable(go)) continue;
                    // A click handler inside a row already found belongs to that row and is not
                    // added on its own; the parent walk stops at root.
                    bool inside = false;
                    for (var p = go.transform.parent; p != null && p != root; p = p.parent)
                        if (found.Contains(p.gameObject)) { inside = true; break; }
                    if (!inside) found.Add(go);
                }
            }

            private static bool OnScreen(GameObject go)
            {
                // Visible means active and not under a CanvasGroup that is nearly transparent or
                // blocks raycasts. The walk stops at a group that ignores its parents.
                if (go == null || !go.activeInHierarchy) return false;
                for (var t = go.transform; t != null; t = t.parent)
                {
                    var cg = t.GetComponent<CanvasGroup>();
                    if (cg != null)
                    {
                        if (cg.alpha < 0.05f || !cg.blocksRaycasts) return false;
                        if (cg.ignoreParentGroups) break;
                    }
                }
                return true;
            }

            private static bool Usable(GameObject go)
            {
                // Stricter than OnScreen: it also needs an enabled, interactable Selectable if one
                // is present, and a size of at least 4 by 4 units.
                if (go == null || !go.activeInHierarchy) return false;
                var sel = go.GetComponent<Selectable>();
                if (sel != null && (!sel.interactable || !sel.enabled)) return false;
                var rt = go.transform as RectTransform;
                if (rt == null || rt.rect.width < 4 || rt.rect.height < 4) return false;
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                if (Mathf.Abs(c[2].x - c[0].x) > UnityEngine.Screen.width * 0.8f && Mathf.Abs(c[2].y - c[0].y) > UnityEngine.Screen.height * 0.8f) return false; // a whole-screen panel
                for (var t = go.transform; t != null; t = t.parent)
                {
                    var cg = t.GetComponent<CanvasGroup>();
                    if (cg != null)
                    {
                        // A non-interactable group rules out Selectables only; plain click
                        // handlers under it still count.
                        if (cg.alpha < 0.05f || (!cg.interactable && sel != null) || !cg.blocksRaycasts) return false;
                    }
                    if (cg != null && cg.ignoreParentGroups) break;
                }
                return true;
            }

            /// <summary>
            /// Reused result list for ClearMouseHover's raycast.
            /// </summary>
            private static readonly List<RaycastResult> mouseHits = new List<RaycastResult>();

            /// <summary>Sends pointer-exit to what is under the mouse, so its hover look
            ///  goes when the controller takes over.</summary>
            private void ClearMouseHover()
            {
                try
                {
                    var es = EventSystem.current;
                    var mouse = Mouse.current;
                    if (es == null || mouse == null) return;
                    // Raycasts at the mouse position through every raycaster of the current
                    // EventSystem.
                    var ped = new PointerEventData(es) { position = mouse.position.ReadValue() };
                    mouseHits.Clear();
                    es.RaycastAll(ped, mouseHits);
                    foreach (var h in mouseHits)
                        if (h.gameObject != null)
                            // up the parent chain, leaving out the controller's own selection
                            // and its ancestors
                            for (var p = h.gameObject.transform; p != null; p = p.parent)
                                if (selected == null || (p.gameObject != selected && !selected.transform.IsChildOf(p)))
                                    ExecuteEvents.Execute(p.gameObject, ped, ExecuteEvents.pointerExitHandler);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }

            /// <summary>
            /// Compares squared distances between world-space centres. A tie keeps the first row in
            /// found, and the result is null when no row is usable.
            /// </summary>
            private GameObject Nearest(Vector2 at)
            {
                GameObject best = null;
                float bestD = float.MaxValue;
                foreach (var go in found)
                {
                    if (!Usable(go)) continue;
                    float d = (Centre(go) - at).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = go; }
                }
                return best;
            }

            private GameObject First(Screen s)
            {
                if (s.First != null)
                {
                    GameObject first = null;
                    try { first = s.First(); } catch (Exception e) { RhSafe.Swallowed(e); }
                    if (first != null && Usable(first)) return first;
                }
                // Score is -3y + x, so height counts three times as much as x. Example: rows
                // centred at (100, 500) and (50, 480) score -1400 and -1390, so the higher row
                // wins though it lies further right.
                GameObject best = null;
                float bestScore = float.MaxValue;
                foreach (var go in found)
                {
                    if (!Usable(go)) continue;
                    var c = Centre(go);
                    float score = -c.y * 3f + c.x; // top first, then left
                    if (score < bestScore) { bestScore = score; best = go; }
                }
                return best;
            }

            private void Move(Vector2 dir)
            {
                // With nothing focused, the first gathered row is taken, or none.
                if (selected == null) { Select(found.Count > 0 ? found[0] : null); return; }
                Vector2 from = Centre(selected);
                Rect fromR = Bounds(selected);
                GameObject best = null;
                float bestScore = float.MaxValue;
                // Two passes: the first considers only rows lying wholly beyond the current one.
                // If it finds none, the second takes any row at least 2 units ahead.
                for (int pass = 0; pass < 2 && best == null; pass++)
                    foreach (var go in found)
                    {
                        if (go == selected || !Usable(go)) continue;
                        Vector2 delta = Centre(go) - from;
                        float along = Vector2.Dot(delta, dir);
                        // Rows behind the current centre, or less than 2 units ahead of it, are
                        // never taken.
                        if (along < 2f) continue;
                        if (pass == 0)
                        {
                            // first pass: only rows lying wholly past this one in that direction
                            Rect r = Bounds(go);
                            // The 4-unit tolerance lets touching or slightly overlapping rows
                            // count as beyond.
                            bool beyond = dir.x > 0 ? r.xMin >= fromR.xMax - 4 : dir.x < 0 ? r.xMax <= fromR.xMin + 4 : dir.y > 0 ? r.yMin >= fromR.yMax - 4 : r.yMax <= fromR.yMin + 4;
                            if (!beyond) continue;
                        }
                        // across is the perpendicular distance between centres; span is the
                        // current row's size across the direction of movement.
                        float across = Mathf.Abs(delta.x * dir.y - delta.y * dir.x);
                        float span = dir.x != 0 ? fromR.height : fromR.width;
                        if (across > along * 4f && across > span * 2f + 40f) continue; // wrong column / row
                        // Sideways offset costs 2.2 times as much as distance ahead. Example
                        // moving right: a row at (100, 20) scores 144 and beats one at (60, 50)
                        // scoring 170. From a 30-high row, a row at (10, 200) is skipped, since
                        // 200 exceeds both 40 and 100.
                        float score = along + across * 2.2f;
                        if (score < bestScore) { bestScore = score; best = go; }
                    }
                // If nothing qualifies, focus stays where it is.
                if (best != null) { Select(best); ScrollTo(best); }
            }

            /// <summary>A slider row: sideways steps its value, one step per press or
            ///  repeat of the d-pad.</summary>
            private static bool Adjust(GameObject go, float x)
            {
                if (go == null || x == 0) return false;
                var slider = go.GetComponent<Slider>();
                if (slider == null) return false;
                // a right-to-left slider runs the other way
                float step = slider.wholeNumbers ? 1f : (slider.maxValue - slider.minValue) / 20f;
                if (slider.direction == Slider.Direction.RightToLeft) x = -x;
                slider.value = Mathf.Clamp(slider.value + Mathf.Sign(x) * step, slider.minValue, slider.maxValue);
                return true;
            }

            private static void Press(GameObject go, bool right = false)
            {
                var es = EventSystem.current;
                // The pointer event sits at the row's world centre and carries the left or right
                // button.
                var ped = new PointerEventData(es) { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left, position = Centre(go) };
                // Down and up are sent first, so handlers see a full press.
                ExecuteEvents.Execute(go, ped, ExecuteEvents.pointerDownHandler);
                ExecuteEvents.Execute(go, ped, ExecuteEvents.pointerUpHandler);
                // A right press always sends a click and stops there; the row's own handler
                // decides what a right click does.
                if (right) { ExecuteEvents.Execute(go, ped, ExecuteEvents.pointerClickHandler); return; }
                var input = go.GetComponent<TMP_InputField>();
                // Text fields are focused for typing instead of clicked.
                if (input != null) { input.Select(); input.ActivateInputField(); return; }
                // If no click handler took the press, a submit event is sent instead, for controls
                // that only react to submit.
                if (!ExecuteEvents.Execute(go, ped, ExecuteEvents.pointerClickHandler))
                    ExecuteEvents.Execute(go, new BaseEventData(es), ExecuteEvents.submitHandler);
            }

            private void Select(GameObject go)
            {
                // The same row sends nothing. Otherwise exit goes to the old row and enter to the
                // new one, and the EventSystem's selected object is never set.
                if (go == selected) return;
                var es = EventSystem.current;
                if (selected != null && es != null)
                    ExecuteEvents.Execute(selected, new PointerEventData(es), ExecuteEvents.pointerExitHandler);
                selected = go;
                Chosen = go;
                if (selected != null && es != null)
                    ExecuteEvents.Execute(selected, new PointerEventData(es) { position = Centre(selected) }, ExecuteEvents.pointerEnterHandler);
            }

            private void ScrollTo(GameObject go)
            {
                // Only the nearest parent ScrollRect is moved.
                var scroll = go.GetComponentInParent<ScrollRect>();
                if (scroll == null || scroll.content == null) return;
                var view = scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform;
                // compared in world space, so nested layouts with other pivots agree
                var c = new Vector3[4];
                ((RectTransform)go.transform).GetWorldCorners(c);
                float top = c[1].y, bottom = c[0].y;
                view.GetWorldCorners(c);
                float viewTop = c[1].y, viewBottom = c[0].y;
                float d = 0f; // how far the row is outside the viewport
                // Example: a row 20 units above the viewport top gives d = 28, so the content
                // moves down 28 world units and leaves an 8-unit margin.
                if (top > viewTop) d = top - viewTop + 8f;
                else if (bottom < viewBottom) d = bottom - viewBottom - 8f;
                if (d == 0f) return;
                // moved in the content's own scale
                float s = scroll.content.lossyScale.y > 0f ? scroll.content.lossyScale.y : 1f;
                scroll.content.anchoredPosition -= new Vector2(0f, d / s);
                // Rows have moved, so they are regathered on the next Drive.
                gatherAt = 0f;
            }

            private static Rect Bounds(GameObject go)
            {
                var rt = go.transform as RectTransform;
                // An object without a RectTransform becomes a zero-size rect at its position.
                if (rt == null) return new Rect(go.transform.position, Vector2.zero);
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                return Rect.MinMaxRect(Mathf.Min(c[0].x, c[2].x), Mathf.Min(c[0].y, c[2].y), Mathf.Max(c[0].x, c[2].x), Mathf.Max(c[0].y, c[2].y));
            }

            private static Vector2 Centre(GameObject go)
            {
                var rt = go.transform as RectTransform;
                if (rt == null) return go.transform.position;
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                // Midpoint of the bottom-left and top-right corners in world space, the same space
                // that Remember, Nearest and Move use.
                return (c[0] + c[2]) * 0.5f;
            }

            private void ShowFrame(bool on)
            {
                bool custom = FocusArt != null;
                // Hidden when off, when nothing is focused, when the row highlights itself
                // (checked only without FocusArt), or when the custom art already declined this
                // row at this version.
                if (!on || selected == null
                    || (!custom && HighlightsItself(selected))
                    || (custom && !artShown && artFor == selected && artVersion == focusVersion))
                {
                    if (frame != null && frame.gameObject.activeSelf) frame.gameObject.SetActive(false);
                    return;
                }
                var canvas = selected.GetComponentInParent<Canvas>();
                if (canvas == null) return;
                canvas = canvas.rootCanvas;
                // Rebuilt when missing, when on another canvas, or when made for the other style.
                if (frame == null || frame.transform.parent != canvas.transform || frameCustom != custom) MakeFrame(canvas.transform);
                if (!frame.gameObject.activeSelf) frame.gameObject.SetActive(true);
                // Moved last among the canvas children so it draws over the page.
                frame.transform.SetAsLastSibling();
                ((RectTransform)selected.transform).GetWorldCorners(corners);
                var layer = (RectTransform)frame.transform.parent; // the canvas itself
                Vector2 a = layer.InverseTransformPoint(corners[0]);
                Vector2 b = layer.InverseTransformPoint(corners[2]);
                frame.pivot = frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0.5f);
                frame.anchoredPosition = (a + b) * 0.5f - layer.rect.center;
                // a custom marker gets more room around the row
                float pad = (custom ? 24f : 8f) * UnityEngine.Screen.height / 1080f / Mathf.Max(0.01f, canvas.scaleFactor);
                // whole pixels, or the frame lands between device pixels and blurs
                var size = new Vector2(
                    Mathf.Round(Mathf.Abs(b.x - a.x) + pad),
                    Mathf.Round(Mathf.Abs(b.y - a.y) + pad));
                // Whole units, sized to the row plus padding on both axes.
                frame.sizeDelta = size;
                if (!custom) return;
                // Custom art is drawn again only when the row, the frame size or focusVersion has
                // changed.
                if (artFor == selected && artSize == size && artVersion == focusVersion) return;
                artFor = selected;
                artSize = size;
                artVersion = focusVersion;
                try { artShown = FocusArt(frame, selected); }
                catch (Exception e)
                {
                    artShown = false;
                    // once per message, or the log would fill every frame
                    if (warned.Add("focus " + e.Message)) Plugin.Log.LogWarning("Controller marker: " + e.Message);
                }
                // A declined or failed draw hides the frame, and it stays hidden for this row
                // until focusVersion changes or another row is focused.
                if (!artShown) frame.gameObject.SetActive(false);
            }

            private void MakeFrame(Transform parent)
            {
                if (frame != null) Object.Destroy(frame.gameObject);
                var go = new GameObject("rhpad_focus", typeof(RectTransform));
                frame = (RectTransform)go.transform;
                frame.SetParent(parent, false);
                // A canvas of its own with override sorting at order 31000 draws the frame above
                // sorted canvases with lower orders.
                var canvas = go.AddComponent<Canvas>();
                canvas.overrideSorting = true;
                canvas.sortingOrder = 31000;
                frameCustom = FocusArt != null;
                artFor = null;
                // For FocusArt the frame is left empty, for the art to fill.
                if (frameCustom) return;
                var gold = new Color(0.96f, 0.78f, 0.36f, 0.95f);
                void Edge(Vector2 min, Vector2 max, Vector2 size)
                {
                    var child = new GameObject("edge", typeof(RectTransform), typeof(Image));
                    var rtC = (RectTransform)child.transform;
                    rtC.SetParent(frame, false);
                    rtC.anchorMin = min; rtC.anchorMax = max; rtC.pivot = new Vector2(0.5f, 0.5f);
                    rtC.sizeDelta = size; rtC.anchoredPosition = Vector2.zero;
                    var img = child.GetComponent<Image>();
                    img.color = gold;
                    img.raycastTarget = false;
                }
                // Four 2-unit gold strips anchored to the edges, which stretch with the frame's
                // size.
                Edge(new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, 2f)); // top
                Edge(new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 2f)); // bottom
                Edge(new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(2f, 0f)); // left
                Edge(new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(2f, 0f)); // right
            }

            /// <summary>One dim line at the lower right while a controller is in use and
            ///  no page or game menu is open.</summary>
            private void WorldHints()
            {
                // Shown only with the setting on, a controller in use, a living local player and
                // the HUD up, and with no pause, menu, inventory, map, piece selection or focused
                // chat.
                bool show = WorldHintsSetting != null && WorldHintsSetting.Value
                    && Using
                    && Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()
                    && Hud.instance != null && !Game.IsPaused() && !Menu.IsVisible()
                    && !InventoryGui.IsVisible() && !Minimap.IsOpen()
                    && !Hud.IsPieceSelectionVisible()
                    && (Chat.instance == null || !Chat.instance.HasFocus());
                // While this line shows, the game's own key hint strip is hidden; with
                // nothing to show it is forced on, and handed back to the game's
                // setting once the controller is not in use.
                string text = null;
                // Text is asked for only while the line may show; a source that throws shows
                // nothing.
                if (show && worldText != null) try { text = worldText(); } catch (Exception e) { RhSafe.Swallowed(e); }
                // Key hints are handed back when the line is not shown, forced on when it is shown
                // without text, and forced off while it has text.
                KeyHintsOverride(!show ? (bool?)null
                    : string.IsNullOrEmpty(text) ? (bool?)true : false);
                if (string.IsNullOrEmpty(text))
                {
                    if (world != null && world.gameObject.activeSelf) world.gameObject.SetActive(false);
                    return;
                }
                // Parented to the HUD's root canvas, or to the HUD itself when it has none.
                var canvasHud = Hud.instance.GetComponentInParent<Canvas>();
                Transform root = canvasHud != null ? canvasHud.rootCanvas.transform : Hud.instance.transform;
                if (world == null || world.transform.parent != root) MakeWorld(root);
                if (!world.gameObject.activeSelf) world.gameObject.SetActive(true);
                // Unchanged text and kind skip the rewrite for up to half a second.
                if (text == worldShown && worldKind == KindVersion
                    && Time.unscaledTime < worldAt) return;
                worldShown = text;
                worldKind = KindVersion;
                // redrawn every half second, so pictures that load later show up
                worldAt = Time.unscaledTime + 0.5f;
                var sprites = IconSprites();
                if (sprites != null) world.spriteAsset = sprites;
                // Pictures are used only when IconSprites found the asset; otherwise plain button
                // names.
                world.text = sprites != null ? SayIcons(text) : Say(text);
                var gameCanvas = world.canvas != null ? world.canvas.rootCanvas : null;
                // Same 1080-pixel reference scale as ShowHints, with 1 as the scale factor when
                // there is no canvas.
                float s = UnityEngine.Screen.height / 1080f
                    / Mathf.Max(0.01f, gameCanvas != null ? gameCanvas.scaleFactor : 1f);
                world.fontSize = 17f * s;
                var rt = world.rectTransform;
                // Anchored at the bottom right, 24 units in and 10 up, in a box 1400 by 30, all
                // scaled. Right alignment makes the text grow leftwards.
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
                rt.sizeDelta = new Vector2(1400f * s, 30f * s);
                rt.anchoredPosition = new Vector2(-24f * s, 10f * s);
                world.alignment = TextAlignmentOptions.Right;
            }

            /// <summary>A white strip with soft edges, tinted dark behind the world line.</summary>
            private static Sprite Band()
            {
                if (band != null) return band;
                // A 128 by 16 texture without mipmaps, clamped so its edges do not wrap.
                var tex = new Texture2D(128, 16, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                var pixels = new Color32[128 * 16];
                for (int y = 0; y < 16; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        // Alpha rises from 0 at the border to full over 24 pixels sideways and 6
                        // vertically. Example: x 12 and y 3 give 0.5 times 0.5, so alpha 63.
                        float ex = Mathf.Clamp01(Mathf.Min(x, 127 - x) / 24f);
                        float ey = Mathf.Clamp01(Mathf.Min(y, 15 - y) / 6f);
                        pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)(255f * ex * ey));
                    }
                }
                tex.SetPixels32(pixels);
                tex.Apply();
                return band = Sprite.Create(tex, new Rect(0f, 0f, 128f, 16f),
                    new Vector2(0.5f, 0.5f));
            }

            private void MakeWorld(Transform root)
            {
                if (world != null) Object.Destroy(world.gameObject);
                var go = new GameObject("rhpad_worldhints", typeof(RectTransform));
                go.transform.SetParent(root, false);
                world = go.AddComponent<TextMeshProUGUI>();
                // WorldHints sets right alignment on every write.
                world.alignment = TextAlignmentOptions.Center;
                world.raycastTarget = false;
                world.richText = true;
                world.textWrappingMode = TextWrappingModes.NoWrap;
                world.color = new Color(0.95f, 0.9f, 0.78f, 0.92f);
                var af = GameFont();
                if ((object)af != null) world.font = af;
                // the dim band behind the line, a little wider and taller than the text
                var bandGo = new GameObject("band", typeof(RectTransform), typeof(Image));
                var bandTf = (RectTransform)bandGo.transform;
                bandTf.SetParent(go.transform, false);
                // First sibling, so it draws behind the text; it reaches 30 units past each side
                // and 4 above and below.
                bandTf.SetAsFirstSibling();
                bandTf.anchorMin = Vector2.zero;
                bandTf.anchorMax = Vector2.one;
                bandTf.offsetMin = new Vector2(-30f, -4f);
                bandTf.offsetMax = new Vector2(30f, 4f);
                var bandImg = bandGo.GetComponent<Image>();
                bandImg.raycastTarget = false;
                bandImg.sprite = Band();
                bandImg.color = new Color(0f, 0f, 0f, 0.55f);
                // Forces the next WorldHints call to write its text into the new object.
                worldShown = null;
            }

            private void KeyHintsOverride(bool? on)
            {
                var kh = KeyHints.instance;
                if (kh == null || KeyHintsOn == null) return;
                try
                {
                    if (on == null)
                    {
                        // back to the game's own setting
                        if (keyHintsForced) { keyHintsForced = false; kh.ApplySettings(); }
                        return;
                    }
                    // Recorded before writing, so a later null call restores the game's setting
                    // through ApplySettings.
                    keyHintsForced = true;
                    // The field is written only when its value differs.
                    if ((bool)KeyHintsOn.GetValue(kh) != on.Value) KeyHintsOn.SetValue(kh, on.Value);
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
        }
    }
}
