// Stand-in for Unity's UnityEngine.UI controls and graphics (Graphic, Image, Text, Selectable, Button, Toggle,
// Slider, ScrollRect, RectMask2D, GraphicRaycaster), not Unity itself: nothing is drawn; the controls keep
// their state, raise their events and answer pointer and submit events as Unity's do.
using System;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        float fill = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
    }

    public enum HorizontalWrapMode { Wrap, Overflow }

    /// <summary>Text sizes by a plain estimate: each character half the font size wide, each line 1.2 font sizes tall.</summary>
    internal static class TextSize
    {
        static readonly Regex Tags = new Regex("<[^>]*>");

        internal static Vector2 Of(string text, float fontSize, float wrapWidth, bool rich)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            if (rich) text = Tags.Replace(text, "");
            float w = 0f, lines = 0f;
            foreach (var line in text.Split('\n'))
            {
                // Unity measures each glyph of the font; this stub estimates instead. For example,
                // "Hello" at size 20 gives 5 × 20 × 0.5 = 50 wide, and wrapping it to 30 counts
                // ceil(50 / 30) = 2 lines, 2 × 20 × 1.2 = 48 tall.
                float lw = line.Length * fontSize * 0.5f;
                if (wrapWidth > 0f && lw > wrapWidth)
                {
                    lines += Mathf.Ceil(lw / wrapWidth);
                    lw = wrapWidth;
                }
                else lines += 1f;
                w = Mathf.Max(w, lw);
            }
            return new Vector2(w, lines * fontSize * 1.2f);
        }
    }

    public class Text : MaskableGraphic, ISizedByContent
    {
        public virtual string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }

        public float preferredWidth => TextSize.Of(text, fontSize, 0f, supportRichText).x;
        public float preferredHeight
            => TextSize.Of(text, fontSize, horizontalOverflow == HorizontalWrapMode.Wrap ? rectTransform.rect.width : 0f, supportRichText).y;

        Vector2 ISizedByContent.PreferredFor(float width)
            => new Vector2(preferredWidth, TextSize.Of(text, fontSize, horizontalOverflow == HorizontalWrapMode.Wrap ? width : 0f, supportRichText).y);
    }

    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public float colorMultiplier { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            colorMultiplier = 1f,
        };
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        /// <summary>
        /// Transition, colors and spriteState are only stored here: hover, press and selection
        /// never tint targetGraphic or swap sprites, unlike Unity's Selectable, which does on each
        /// state change.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
        public Animator animator => GetComponent<Animator>();

        // The pointer's state over this control.
        [NonSerialized] internal bool hovered, pressed, selectedNow;

        /// <summary>Interactable, and no CanvasGroup above it (up to one that ignores its parents) says otherwise.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es != null && IsActive() && IsInteractable()) es.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            // A pointer press selects the control, as Unity's does, unless it takes no navigation.
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            pressed = true;
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) pressed = false;
        }

        public virtual void OnPointerEnter(PointerEventData eventData) => hovered = true;
        public virtual void OnPointerExit(PointerEventData eventData) => hovered = false;
        public virtual void OnSelect(BaseEventData eventData) => selectedNow = true;
        public virtual void OnDeselect(BaseEventData eventData) => selectedNow = false;
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        public ToggleEvent onValueChanged = new ToggleEvent();
        bool on;

        public bool isOn
        {
            get => on;
            set => Set(value, true);
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            if (on == value) return;
            on = value;
            if (notify) onValueChanged.Invoke(value);
        }

        void Flip()
        {
            if (IsActive() && IsInteractable()) isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Flip();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Flip();
    }

    /// <summary>
    /// Dragging, clicks on the track and move events leave the value alone in this stub, unlike
    /// Unity's Slider, which moves with them; only value, SetValueWithoutNotify and the range
    /// setters change it.
    /// </summary>
    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        public SliderEvent onValueChanged = new SliderEvent();
        float min, max = 1f, current;
        bool whole;

        public Direction direction { get; set; }
        public float minValue { get => min; set { min = value; Set(current, true); } }
        public float maxValue { get => max; set { max = value; Set(current, true); } }
        public bool wholeNumbers { get => whole; set { whole = value; Set(current, true); } }
        public float value { get => current; set => Set(value, true); }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        // Clamped to the range and rounded when whole numbers are asked; listeners hear only a real change.
        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Math.Min(min, max), Math.Max(min, max));
            if (whole) v = Mathf.Round(v);
            if (current == v) return;
            current = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    /// <summary>
    /// In this stub, drags and the scroll wheel do nothing and movementType and scrollSensitivity
    /// are only stored. Unity's ScrollRect scrolls on them, with elasticity and inertia; here the
    /// content moves only through verticalNormalizedPosition.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public MovementType movementType { get; set; } = MovementType.Elastic;

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        static Rect World(RectTransform r)
        {
            var c = new Vector3[4];
            r.GetWorldCorners(c);
            return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
        }

        /// <summary>1 with the content's top at the view's top, 0 with its bottom at the view's bottom.</summary>
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0f;
                Rect c = World(content), v = World(View);
                float hidden = c.height - v.height;
                if (hidden <= 0f) return v.yMin > c.yMin ? 1f : 0f;
                return (v.yMin - c.yMin) / hidden;
            }
            set
            {
                if (content == null) return;
                Rect c = World(content), v = World(View);
                float hidden = c.height - v.height;
                float offset = v.yMin - value * hidden - c.yMin;
                float s = content.lossyScale.y != 0f ? content.lossyScale.y : 1f;
                content.anchoredPosition += new Vector2(0f, offset / s);
            }
        }
    }

    /// <summary>
    /// Nothing is clipped in this stub, unlike Unity's RectMask2D, which hides graphics outside its
    /// rect.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    /// <summary>
    /// Adds nothing to BaseRaycaster here, unlike Unity's GraphicRaycaster, which finds the
    /// raycastTarget graphics under the pointer.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster { }
}
