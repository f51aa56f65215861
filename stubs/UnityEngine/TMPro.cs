// Stand-in for TextMeshPro (namespace TMPro), not TextMeshPro itself: texts keep their settings and measure
// themselves by a plain per-character estimate; the dropdown and the input field keep their values and raise
// their events as TextMeshPro's do. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196,
    }

    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Texture2D[] atlasTextures { get; set; }
        public Texture2D atlasTexture => atlasTextures != null && atlasTextures.Length > 0 ? atlasTextures[0] : null;
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public List<TMP_SpriteAsset> fallbackSpriteAssets = new List<TMP_SpriteAsset>();
    }

    public static class TMP_Settings
    {
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
        public static string defaultSpriteAssetPath => "Sprite Assets/";
    }

    public abstract class TMP_Text : MaskableGraphic, ISizedByContent
    {
        string content = "";
        TMP_FontAsset fontAsset;

        public virtual string text { get => content; set => content = value ?? ""; }
        public TMP_FontAsset font
        {
            get => fontAsset;
            set { fontAsset = value; if (value != null) fontSharedMaterial = value.material; }
        }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }

        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)alignment & ~0xFF);
            set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value);
        }

        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        // Auto-sizing measures at its largest size.
        float Size => enableAutoSizing ? fontSizeMax : fontSize;
        bool Wraps => enableWordWrapping;

        /// <summary>The size the text needs: without wrapping one line per line of text; wrapped to `width` when it wraps and width is above 0.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
            => TextSize.Of(text, Size, Wraps ? width : 0f, richText) + new Vector2(margin.x + margin.z, margin.y + margin.w);

        public float preferredWidth => GetPreferredValues(text, 0f, 0f).x;

        Vector2 ISizedByContent.PreferredFor(float width) => new Vector2(preferredWidth, GetPreferredValues(text, width - margin.x - margin.z, 0f).y);
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }

            public string text { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        public DropdownEvent onValueChanged = new DropdownEvent();
        int current;

        public TMP_Text captionText { get; set; }
        public TMP_Text itemText { get; set; }
        public List<OptionData> options { get; set; } = new List<OptionData>();

        public int value { get => current; set => Set(value, true); }

        public void SetValueWithoutNotify(int input) => Set(input, false);

        // As TextMeshPro's: nothing happens without options or for the current value; any other is clamped and raised.
        void Set(int v, bool notify)
        {
            if (v == current || options.Count == 0) return;
            current = Mathf.Clamp(v, 0, options.Count - 1);
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(current);
        }

        public void RefreshShownValue()
        {
            var o = options.Count > 0 && current >= 0 && current < options.Count ? options[current] : null;
            if (captionText != null) captionText.text = o?.text ?? "";
        }

        public void ClearOptions()
        {
            options.Clear();
            current = 0;
            RefreshShownValue();
        }

        public void AddOptions(List<string> list)
        {
            foreach (var s in list) options.Add(new OptionData(s));
            RefreshShownValue();
        }

        /// <summary>No list opens here; the player's choice from it is `value` being set.</summary>
        public void Show() { }

        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) Show(); }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) Show(); }
    }

    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        string content = "";
        int limit;
        [NonSerialized] bool focused;

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public LineType lineType { get; set; }
        public bool isFocused => focused;

        /// <summary>Above 0, longer text is cut to this many characters.</summary>
        public int characterLimit
        {
            get => limit;
            set { limit = Math.Max(0, value); Set(content, true); }
        }

        public string text { get => content; set => Set(value, true); }

        public void SetTextWithoutNotify(string input) => Set(input, false);

        void Set(string v, bool notify)
        {
            v ??= "";
            if (lineType == LineType.SingleLine) v = v.Replace("\n", "").Replace("\r", "");
            if (limit > 0 && v.Length > limit) v = v.Substring(0, limit);
            if (v == content) return;
            content = v;
            if (textComponent != null) textComponent.text = v;
            if (notify) onValueChanged.Invoke(v);
        }

        public void ActivateInputField()
        {
            // Focus is taken at once here, with no text component or font needed, unlike
            // TextMeshPro, which returns when either is missing and takes focus only on its next
            // update.
            if (IsActive() && IsInteractable()) focused = true;
        }

        /// <summary>Editing ends: the field loses focus and raises onEndEdit with its text.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            // clearSelection is never read, since this stub keeps no selection or caret, unlike
            // TextMeshPro, where passing true also resets the selection.
            if (!focused) return;
            focused = false;
            onEndEdit.Invoke(content);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!focused) ActivateInputField();
            else DeactivateInputField();
        }
    }
}
