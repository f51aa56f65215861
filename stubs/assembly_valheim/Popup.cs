// Stand-in for the game's popup (Valheim's UnifiedPopup and its popup kinds), not the game: a
// stack of popups, the top one shown with its header, text and buttons. Host-side entry points
// are marked "Host's part".
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public delegate void PopupButtonCallback();

public abstract class PopupBase
{
    public string m_header;
    public string m_text;
    public bool m_localizeText;
    public bool m_localizeHeader;
}

public class YesNoPopup : PopupBase
{
    public PopupButtonCallback m_yesCallback;
    public PopupButtonCallback m_noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback,
        bool localizeText = true, bool localizeHeader = true)
    {
        m_header = header;
        m_text = text;
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
        m_localizeText = localizeText;
        m_localizeHeader = localizeHeader;
    }
}

public class WarningPopup : PopupBase
{
    public PopupButtonCallback m_okCallback;

    public WarningPopup(string header, string text, PopupButtonCallback okCallback, bool localizeText = true)
    {
        m_header = header;
        m_text = text;
        m_okCallback = okCallback;
        m_localizeText = m_localizeHeader = localizeText;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    public GameObject popupUIParent;
    public TMP_Text headerText, bodyText;
    public Button buttonLeft, buttonCenter, buttonRight;
    public TMP_Text buttonLeftText, buttonCenterText, buttonRightText;
    private readonly Stack<PopupBase> popupStack = new Stack<PopupBase>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsAvailable() => instance != null;

    public static bool IsVisible() => instance != null && instance.popupStack.Count > 0;

    public static void Push(PopupBase popup)
    {
        instance.popupStack.Push(popup);
        instance.ShowTopmost();
    }

    public static void Pop()
    {
        if (instance == null || instance.popupStack.Count == 0) return;
        instance.popupStack.Pop();
        instance.ShowTopmost();
    }

    private void ShowTopmost()
    {
        popupUIParent.SetActive(popupStack.Count > 0);
        if (popupStack.Count == 0) return;
        var p = popupStack.Peek();
        var loc = Localization.instance;
        headerText.text = p.m_localizeHeader && loc != null ? loc.Localize(p.m_header) : p.m_header;
        bodyText.text = p.m_localizeText && loc != null ? loc.Localize(p.m_text) : p.m_text;
        Setup(buttonLeft, buttonLeftText, "$menu_no", (p as YesNoPopup)?.m_noCallback);
        Setup(buttonRight, buttonRightText, "$menu_yes", (p as YesNoPopup)?.m_yesCallback);
        Setup(buttonCenter, buttonCenterText, "$menu_ok", (p as WarningPopup)?.m_okCallback);
    }

    private static void Setup(Button button, TMP_Text label, string text, PopupButtonCallback callback)
    {
        button.onClick.RemoveAllListeners();
        button.gameObject.SetActive(callback != null);
        if (callback == null) return;
        label.text = Localization.instance != null ? Localization.instance.Localize(text) : text;
        button.onClick.AddListener(() => callback());
    }

    /// Host's part: the player presses the right-hand (Yes) button of the popup on top.
    public static void PressRight() => Press(instance?.buttonRight);

    /// Host's part: the player presses the left-hand (No) button of the popup on top.
    public static void PressLeft() => Press(instance?.buttonLeft);

    private static void Press(Button button)
    {
        if (!IsVisible() || !button.gameObject.activeSelf) throw new InvalidOperationException("No popup shows that button");
        button.onClick.Invoke();
    }

    /// Host's part: the header and the text of the popup on top; null when none shows.
    public static string ShownHeader => IsVisible() ? instance.headerText.text : null;
    public static string ShownText => IsVisible() ? instance.bodyText.text : null;

    internal static void Boot(Transform gui)
    {
        var root = GameGui.Fill("UnifiedPopup", gui);
        var up = root.gameObject.AddComponent<UnifiedPopup>();
        var box = GameGui.Rect("Popup", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(700f, 360f));
        box.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.1f, 0.08f, 0.97f);
        up.popupUIParent = box.gameObject;
        up.headerText = GameGui.Text(box, "Header", "", 30f);
        up.headerText.rectTransform.offsetMin = new Vector2(20f, 290f);
        up.bodyText = GameGui.Text(box, "Text", "", 20f);
        up.bodyText.rectTransform.offsetMin = new Vector2(30f, 80f);
        up.bodyText.rectTransform.offsetMax = new Vector2(-30f, -80f);
        var bottom = new Vector2(0.5f, 0f);
        up.buttonLeft = GameGui.Button(box, "ButtonLeft", "", bottom, new Vector2(-200f, 40f), new Vector2(180f, 46f));
        up.buttonCenter = GameGui.Button(box, "ButtonCenter", "", bottom, new Vector2(0f, 40f), new Vector2(180f, 46f));
        up.buttonRight = GameGui.Button(box, "ButtonRight", "", bottom, new Vector2(200f, 40f), new Vector2(180f, 46f));
        up.buttonLeftText = up.buttonLeft.GetComponentInChildren<TMP_Text>(true);
        up.buttonCenterText = up.buttonCenter.GetComponentInChildren<TMP_Text>(true);
        up.buttonRightText = up.buttonRight.GetComponentInChildren<TMP_Text>(true);
        box.gameObject.SetActive(false);
    }
}
