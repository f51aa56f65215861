// Stand-in for the game's localization and input classes (Valheim's Localization, Localize,
// ZInput), not the game: a small English word table with a selectable language, and the
// game's gamepad state, glyph setting and key bindings. Host-side entry points are marked
// "Host's part".
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance;

    private string m_language = "English";

    // The stand-in carries the game's English words only, whatever the language.
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["settings_gameplay"] = "Gameplay", ["settings_controls"] = "Controls", ["settings_graphics"] = "Graphics",
        ["settings_audio"] = "Audio", ["settings_ok"] = "OK", ["settings_back"] = "Back",
        ["settings_autopickup"] = "Auto pickup", ["settings_camerashake"] = "Camera shake",
        ["settings_resetcontrols"] = "Reset controls", ["settings_mastervolume"] = "Master volume",
        ["settings_vsync"] = "Vsync", ["settings_bloom"] = "Bloom", ["settings_ssao"] = "SSAO",
        ["settings_motionblur"] = "Motion blur", ["settings_upscaling"] = "Upscaling",
        ["settings_shadowquality"] = "Shadow quality", ["settings_lod"] = "Draw distance", ["settings_lights"] = "Point lights",
        ["settings_quality_tooltip"] = "Higher settings look better and cost more frames.",
        ["settings_low"] = "Low", ["settings_medium"] = "Medium", ["settings_high"] = "High", ["settings_off"] = "Off",
        ["menu_yes"] = "Yes", ["menu_no"] = "No", ["menu_ok"] = "OK", ["menu_loading"] = "Loading...",
        ["hud_jump"] = "Jump", ["hud_use"] = "Use",
    };

    internal static void Boot()
    {
        if (m_instance == null) m_instance = new Localization();
    }

    public string GetSelectedLanguage() => m_language;

    /// Host's part: the player picks a language in the game's settings; the game's labels
    /// (its Localize components) write their text again.
    public void SetLanguage(string language)
    {
        m_language = language;
        foreach (var l in Object.FindObjectsByType<Localize>(FindObjectsSortMode.None)) l.RefreshLocalization();
    }

    /// Each $token becomes its word; one the table lacks shows as [$token].
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_words.TryGetValue(m.Groups[1].Value, out var w) ? w : "[" + m.Value + "]");
    }
}

/// The game's label localizer: the text as written, with its $tokens, is kept and written out
/// in the selected language.
public class Localize : MonoBehaviour
{
    [System.NonSerialized] private string m_key;   // read at Awake, not saved: a copy reads its own text

    private void Awake() => RefreshLocalization();

    public void RefreshLocalization()
    {
        var t = GetComponent<TMP_Text>();
        if (t == null || Localization.instance == null) return;
        if (m_key == null) m_key = t.text;
        t.text = Localization.instance.Localize(m_key);
    }
}

/// The game's hover tip on a control.
public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

public enum GamepadGlyphs { Auto, Xbox, PlayStation, Switch }

public class ZInput
{
    public static ZInput instance { get; private set; }

    /// The player's "button pictures" setting.
    public static GamepadGlyphs CurrentGlyph { get; set; } = GamepadGlyphs.Auto;

    private static bool s_gamepadEnabled = true;
    private static bool s_gamepadActive;

    private static readonly Dictionary<string, string> s_keys = new Dictionary<string, string>
    {
        ["Forward"] = "W", ["Backward"] = "S", ["Left"] = "A", ["Right"] = "D", ["Jump"] = "Space", ["Use"] = "E",
        ["Inventory"] = "Tab", ["Map"] = "M", ["Attack"] = "Mouse 1", ["Block"] = "Mouse 2", ["Run"] = "Left Shift", ["Crouch"] = "Left Ctrl",
    };
    private static readonly Dictionary<string, string> s_pad = new Dictionary<string, string>
    {
        ["Jump"] = "JoyButtonA", ["Use"] = "JoyButtonX", ["Inventory"] = "JoyButtonY", ["Map"] = "JoyBack",
        ["Attack"] = "JoyRTrigger", ["Block"] = "JoyLTrigger", ["Run"] = "JoyLStick", ["Crouch"] = "JoyRStick",
    };
    private static readonly HashSet<string> s_joy = new HashSet<string>
    {
        "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyLBumper", "JoyRBumper", "JoyLTrigger", "JoyRTrigger",
        "JoyStart", "JoyBack", "JoyLStick", "JoyRStick", "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight",
    };

    internal static void Boot(GameObject gui)
    {
        if (instance != null) return;
        instance = new ZInput();
        gui.AddComponent<ZInputUpdater>();
    }

    public static bool IsGamepadEnabled() => s_gamepadEnabled;

    public static void SetGamepadEnabled(bool enabled)
    {
        s_gamepadEnabled = enabled;
        if (!enabled) s_gamepadActive = false;
    }

    /// True while the gamepad is on and was used more recently than the mouse and keyboard.
    public static bool IsGamepadActive() => s_gamepadEnabled && s_gamepadActive && Gamepad.current != null;

    /// The pictures that suit the connected pad, told by its name.
    public static GamepadGlyphs ConnectedGamepadTypeGlyphs()
    {
        var pad = Gamepad.current;
        if (pad == null) return GamepadGlyphs.Xbox;
        string text = (pad.GetType().Name + " " + pad.description.product + " " + pad.displayName).ToLowerInvariant();
        if (text.Contains("dualshock") || text.Contains("dualsense") || text.Contains("playstation")) return GamepadGlyphs.PlayStation;
        if (text.Contains("switch") || text.Contains("nintendo")) return GamepadGlyphs.Switch;
        return GamepadGlyphs.Xbox;
    }

    /// Once a frame: the last device used decides whether the gamepad is active.
    public void Update(float dt)
    {
        var pad = Gamepad.current;
        if (pad != null && s_gamepadEnabled && pad.wasUpdatedThisFrame)
        {
            foreach (var c in pad.allControls)
                if (c is ButtonControl b && b.wasPressedThisFrame) { s_gamepadActive = true; break; }
            if (pad.leftStick.ReadValue().sqrMagnitude > 0.25f || pad.rightStick.ReadValue().sqrMagnitude > 0.25f) s_gamepadActive = true;
        }
        var mouse = Mouse.current;
        var keys = Keyboard.current;
        if (mouse != null && (mouse.delta.ReadValue().sqrMagnitude > 4f || mouse.leftButton.wasPressedThisFrame)
            || keys != null && keys.anyKey.wasPressedThisFrame)
            s_gamepadActive = false;
    }

    /// An action's key: the keyboard key's name, or, for a gamepad button (or an action while
    /// the gamepad is active), the button's picture in the glyph set in use.
    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        if (name != null && IsGamepadActive() && s_pad.TryGetValue(name, out var joy)) name = joy;
        if (name != null && s_joy.Contains(name))
        {
            var set = CurrentGlyph == GamepadGlyphs.Auto ? ConnectedGamepadTypeGlyphs() : CurrentGlyph;
            return "<sprite=\"GamepadGlyphs_" + set + "\" name=\"" + name.Substring(3) + "\">";
        }
        if (name != null && s_keys.TryGetValue(name, out var key)) return key;
        return emptyStringOnMissing ? "" : "MISSING KEY BINDING \"" + name + "\"";
    }

    private class ZInputUpdater : MonoBehaviour
    {
        private void Update() => instance?.Update(Time.unscaledDeltaTime);
    }
}
