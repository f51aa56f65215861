// Stand-in for the game's classes (Valheim's assembly_valheim), not the game: the Game object,
// the version, the game's font and GUI root, and the menus the plug-in asks about. Only what the
// plug-in calls, plus host-side entry points (marked "Host's part") through which the example
// and the tests do what the game and the player do.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// The game's version. The plug-in reads it by reflection, by name.
public static class Version
{
    public static uint m_networkVersion = 34;
    private const string c_version = "0.221.4";

    public static string GetVersionString(bool includeMercurialHash = false)
        => includeMercurialHash ? c_version + " (stand-in)" : c_version;
}

/// The running world: exists from loading a world (ZNet.StartServer / ZNet.Join) until logout.
public class Game : MonoBehaviour
{
    public static Game instance;
    internal static Canvas s_gui;
    internal static TMP_FontAsset s_font;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// Host's part: the game starts up, as its start scene does: the GUI canvas, the game's font,
    /// localization, input and the popup. Done once; the calls below that need it do it first.
    public static void Boot()
    {
        if (s_gui != null) return;
        var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        DontDestroyOnLoad(gui);
        s_gui = gui.GetComponent<Canvas>();
        if (EventSystem.current == null) DontDestroyOnLoad(new GameObject("EventSystem", typeof(EventSystem)));
        s_font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        s_font.name = "AveriaSerifLibre-Bold";
        s_font.atlasTextures = new[] { new Texture2D(512, 512, TextureFormat.RGBA32, false) { name = "AveriaSerifLibre-Bold Atlas" } };
        s_font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "AveriaSerifLibre-Bold Material" };
        Localization.Boot();
        ZInput.Boot(gui);
        UnifiedPopup.Boot(gui.transform);
    }

    /// Nothing pauses the stand-in's world.
    public static bool IsPaused() => false;

    /// Host's part: the player logs out: the world, its characters and the HUD go at the end of
    /// the frame, as the game loads its start scene.
    public static void Logout()
    {
        foreach (var c in Character.GetAllCharacters().ToArray()) Destroy(c.gameObject);
        if (Hud.instance != null) Destroy(Hud.instance.gameObject);
        if (instance != null) Destroy(instance.gameObject);
        instance = null;
    }
}

/// The in-game menu (Esc).
public class Menu
{
    private static bool s_visible;

    /// The Settings menu is opened from this menu, so it counts while it is open.
    public static bool IsVisible() => s_visible || Settings.instance != null;

    /// Host's part: the player opens or closes the in-game menu.
    public static void Show(bool visible) => s_visible = visible;
}

public class InventoryGui
{
    /// The stand-in has no inventory window to open.
    public static bool IsVisible() => false;
}

public class Minimap
{
    /// The stand-in has no large map to open.
    public static bool IsOpen() => false;
}

/// The chat box of the HUD.
public class Chat : MonoBehaviour
{
    public static Chat instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// Nobody types in the stand-in's chat.
    public bool HasFocus() => false;
}

/// Builds the game's GUI pieces, in the game's font, the way its prefabs are made.
internal static class GameGui
{
    internal static RectTransform Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
        Vector2 pivot, Vector2 pos, Vector2 size)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = pivot;
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        return rt;
    }

    /// A rect over its whole parent, less the offsets.
    internal static RectTransform Fill(string name, Transform parent, float left = 0f, float bottom = 0f, float right = 0f, float top = 0f)
    {
        var rt = Rect(name, parent, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        rt.offsetMin = new Vector2(left, bottom);
        rt.offsetMax = new Vector2(-right, -top);
        return rt;
    }

    /// A text filling its parent; a "$token" text gets the game's Localize component.
    internal static TextMeshProUGUI Text(Transform parent, string name, string text, float size)
    {
        var t = Fill(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.font = Game.s_font;
        t.fontSize = size;
        t.color = new Color(0.95f, 0.9f, 0.78f);
        t.alignment = TextAlignmentOptions.Center;
        t.text = text;
        if (text != null && text.StartsWith("$")) t.gameObject.AddComponent<Localize>();
        return t;
    }

    internal static Button Button(Transform parent, string name, string label, Vector2 anchor, Vector2 pos, Vector2 size)
    {
        var rt = Rect(name, parent, anchor, anchor, new Vector2(0.5f, 0.5f), pos, size);
        var img = rt.gameObject.AddComponent<Image>();
        img.color = new Color(0.3f, 0.24f, 0.17f, 0.95f);
        var b = rt.gameObject.AddComponent<Button>();
        b.targetGraphic = img;
        Text(rt, "Text", label, 20f);
        return b;
    }

    /// A settings row: a label on the left and the control's rect on the right.
    internal static RectTransform Row(Transform parent, string name, string label, float height)
    {
        var row = Rect(name, parent, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, height));
        row.gameObject.AddComponent<LayoutElement>().preferredHeight = height;
        var lab = Text(row, "Label", label, 20f);
        lab.alignment = TextAlignmentOptions.Right;
        lab.rectTransform.anchorMax = new Vector2(0.4f, 1f);
        return row;
    }

    internal static Toggle Toggle(Transform parent, string name, string label, bool on)
    {
        var rt = Rect(name, parent, Vector2.zero, Vector2.zero, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(40f, 40f));
        var bg = rt.gameObject.AddComponent<Image>();
        var check = Fill("Checkmark", rt, 6f, 6f, 6f, 6f).gameObject.AddComponent<Image>();
        check.color = new Color(1f, 0.8f, 0.4f);
        var t = rt.gameObject.AddComponent<Toggle>();
        t.targetGraphic = bg;
        t.isOn = on;
        var lab = Text(rt, "Label", label, 18f);
        lab.alignment = TextAlignmentOptions.Left;
        lab.rectTransform.offsetMin = new Vector2(48f, 0f);
        lab.rectTransform.offsetMax = new Vector2(220f, 0f);
        rt.gameObject.AddComponent<UITooltip>().m_text = label + "_tooltip";
        return t;
    }

    internal static Slider Slider(Transform parent, string name, float min, float max, float value)
    {
        var rt = Rect(name, parent, new Vector2(0.42f, 0.5f), new Vector2(0.42f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(400f, 24f));
        var bg = Fill("Background", rt).gameObject.AddComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0.5f);
        Fill("Fill", rt).gameObject.AddComponent<Image>().color = new Color(0.9f, 0.7f, 0.3f);
        var s = rt.gameObject.AddComponent<Slider>();
        s.minValue = min;
        s.maxValue = max;
        s.value = value;
        return s;
    }

    internal static TMP_Dropdown Dropdown(Transform parent, string name, List<string> options, int value)
    {
        var rt = Rect(name, parent, new Vector2(0.42f, 0.5f), new Vector2(0.42f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(260f, 38f));
        rt.gameObject.AddComponent<Image>().color = new Color(0.2f, 0.16f, 0.12f);
        var dd = rt.gameObject.AddComponent<TMP_Dropdown>();
        dd.captionText = Text(rt, "Label", "", 18f);
        dd.AddOptions(options);
        dd.value = value;
        return dd;
    }
}
