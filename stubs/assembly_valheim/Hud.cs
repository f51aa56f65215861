// Stand-in for the game's HUD (Valheim's Hud and KeyHints), not the game: the loading screen that
// fades once the local player exists, the build menu, and the key hint strip. Host-side entry
// points are marked "Host's part".
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;
    public GameObject m_loadingProgress;
    public GameObject m_pieceSelectionWindow;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.unscaledDeltaTime);

    /// Black with the progress shown until the local player exists (and while it is dead), then
    /// fades out over a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBlackScreen(Player player, float dt)
    {
        if (player == null || player.IsDead())
        {
            m_loadingScreen.gameObject.SetActive(true);
            m_loadingScreen.alpha = Mathf.Min(1f, m_loadingScreen.alpha + dt);
            m_loadingProgress.SetActive(player == null);
            return;
        }
        m_loadingProgress.SetActive(false);
        m_loadingScreen.alpha = Mathf.Max(0f, m_loadingScreen.alpha - dt);
        if (m_loadingScreen.alpha <= 0f && m_loadingScreen.gameObject.activeSelf) m_loadingScreen.gameObject.SetActive(false);
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow.activeSelf;

    /// The HUD the game builds when a world loads: loading screen up, chat, key hints.
    internal static Hud Create(Transform gui)
    {
        var root = GameGui.Fill("hud_root", gui);
        var hud = root.gameObject.AddComponent<Hud>();
        root.gameObject.AddComponent<Chat>();
        var black = GameGui.Fill("LoadingBlack", root);
        black.gameObject.AddComponent<Image>().color = Color.black;
        hud.m_loadingScreen = black.gameObject.AddComponent<CanvasGroup>();
        hud.m_loadingScreen.alpha = 1f;
        hud.m_loadingProgress = GameGui.Text(black, "LoadingProgress", "$menu_loading", 28f).gameObject;
        hud.m_pieceSelectionWindow = GameGui.Fill("PieceSelection", root, 300f, 200f, 300f, 200f).gameObject;
        hud.m_pieceSelectionWindow.SetActive(false);
        var hints = GameGui.Rect("KeyHints", root, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-20f, 20f), new Vector2(500f, 120f));
        var kh = hints.gameObject.AddComponent<KeyHints>();
        kh.m_keyHintsRoot = GameGui.Text(hints, "Hints", "", 18f).gameObject;
        return hud;
    }
}

/// The strip of key hints at the lower right while playing, if the player's setting has it on.
public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_keyHintsRoot;
    private bool m_keyHintsEnabled = true;

    private void Awake()
    {
        instance = this;
        ApplySettings();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// Reads the player's "key hints" setting.
    public void ApplySettings() => m_keyHintsEnabled = PlayerPrefs.GetInt("KeyHints", 1) == 1;

    private void Update()
    {
        if (m_keyHintsRoot == null) return;
        bool show = m_keyHintsEnabled && Player.m_localPlayer != null && !InventoryGui.IsVisible() && !Menu.IsVisible();
        if (show && ZInput.instance != null && Localization.instance != null)
        {
            var loc = Localization.instance;
            string text = ZInput.instance.GetBoundKeyString("Jump") + " " + loc.Localize("$hud_jump") + "   "
                + ZInput.instance.GetBoundKeyString("Use") + " " + loc.Localize("$hud_use");
            var label = m_keyHintsRoot.GetComponent<TMPro.TMP_Text>();
            if (label.text != text) label.text = text;
        }
        if (m_keyHintsRoot.activeSelf != show) m_keyHintsRoot.SetActive(show);
    }

    /// Host's part: whether the strip shows now.
    public static bool Showing => instance != null && instance.m_keyHintsRoot != null && instance.m_keyHintsRoot.activeSelf;
}
