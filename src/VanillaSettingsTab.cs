/*
 * Adds an extra tab to the game's Settings menu and fills it with pages of rows described by
 * RhSettings. A host object created by Init survives scene loads, and its LateUpdate watches
 * Settings.instance. For each new instance, Attach picks template controls, clones the last
 * visible tab button, places an empty page over the native page area and wires clicks in both
 * directions. Layout then adds the page list and the scroll view. While the page is visible,
 * Rebuild redraws it whenever RhSettings.Version changes or another page is picked, and every
 * frame the refresh actions that each row registered pull values back from the row's getters.
 * Nothing runs while BravilorUiShowing returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Text = TMPro.TMP_Text;

namespace NorriDor
{
    /// Adds one "Bravilor" tab to Valheim's own Settings menu that hosts every Bravilor
    /// mod's settings (the ones registered through NorriDor.RhSettings). The tab is
    /// cloned from one of Valheim's native tabs so it shares the menu's real tab bar:
    /// clicking Bravilor hides the native pages and shows ours, and clicking any native
    /// tab hides ours. Rows are cloned from the game's own elements (the menu's first
    /// toggle, slider, dropdown and button, the page's text), so they match the game:
    /// same fonts, same switches, same gold headings.
    ///
    /// Skipped while BravilorUI's settings page is open: that menu is already Bravilor.
    public class VanillaSettingsTab : MonoBehaviour
    {
        /// <summary>
        /// Plugin GUID that is looked up in BepInEx's Chainloader to find the other UI mod.
        /// </summary>
        private const string UiGuid = "welnelix.bravilorui";
        /// <summary>
        /// RhSettings.Version the rows were last built from. The value -1 forces a rebuild on the
        /// next frame the page is visible; Attach, Open and the page picker all set it.
        /// </summary>
        private int builtVersion = -1;
        /// <summary>
        /// Per-frame actions added by Rebuild and the row builders; each one syncs one control or
        /// label with its getter. The list is cleared at every rebuild, so closures over destroyed
        /// controls stop running.
        /// </summary>
        private readonly List<Action> refresh = new List<Action>();

        /// <summary>
        /// Compared by reference each frame, so a new Settings instance gets its own tab and page.
        /// </summary>
        private Settings attached;
        private TabHandler handler;
        private Button tabButton;          // our clone of the existing tab button
        private GameObject tabSelected;    // its selected marker, toggled manually (TabHandler only sees Valheim's own tabs)
        /// <summary>
        /// True while our page replaces the native ones. Open sets it, and Close and Attach clear
        /// it.
        /// </summary>
        private bool open;

        private RectTransform page;        // shown in the native pages' place
        private RectTransform list;        // page picker down the left
        private RectTransform content;     // rows, top-down, scrolled
        /// <summary>
        /// Templates picked in Attach, any of which may be null; the row builders then fall back to
        /// a built control or leave the row without one.
        /// </summary>
        private Toggle toggleT;
        private Slider sliderT;
        private Button buttonT;
        private Text textT;
        private TMP_Dropdown dropdownT;
        /// <summary>
        /// Index into Shown()'s list; Rebuild clamps it when pages disappear.
        /// </summary>
        private int shownPage;
        /// <summary>
        /// Makes sure only the first failing refresh action is logged, instead of one warning every
        /// frame.
        /// </summary>
        private bool warned;

        /// Is BravilorUI installed, showing its own menu page?
        public static bool BravilorUiShowing()
        {
            // Not installed, or listed without a plugin instance, counts as not showing.
            if (!Chainloader.PluginInfos.TryGetValue(UiGuid, out var info)) return false;
            if (info?.Instance == null) return false;
            // A BravilorUI that is installed but has no General/Enabled entry counts as showing;
            // only an explicit false lets this tab appear.
            return !info.Instance.Config.TryGetEntry("General", "Enabled", out ConfigEntry<bool> on) || on.Value;
        }

        /// <summary>
        /// The host survives scene loads, so the tab is re-attached each time a Settings menu
        /// appears. Each call adds another host, so this must be called only once.
        /// </summary>
        public static void Init()
        {
            var host = new GameObject("NorriDor_VanillaSettings");
            DontDestroyOnLoad(host);
            host.AddComponent<VanillaSettingsTab>();
        }

        /// <summary>
        /// Attaches lazily, so nothing happens until a Settings menu is active in the hierarchy.
        /// </summary>
        private void LateUpdate()
        {
            Settings s = Settings.instance;
            if (s == null || !s.gameObject.activeInHierarchy) return;
            if (BravilorUiShowing()) return;

            try
            {
                // Attach records the instance before doing any work, so an attach that fails
                // partway is not retried every frame.
                if (attached != s) Attach(s);

                // Y on a gamepad opens our tab.
                if (!open && tabButton != null && RhPad.Using && RhPad.Down(RhPad.Button.Y)) Open();

                // Rebuilding and refreshing happen only while our page is visible.
                if (page == null || !page.gameObject.activeInHierarchy) return;
                if (builtVersion != RhSettings.Version) Rebuild();

                // Each refresh action runs in its own try, so one throwing row does not stop the
                // rest from updating.
                foreach (var r in refresh) { try { r(); } catch (Exception e) { if (!warned) { warned = true; Plugin.Log.LogWarning("Vanilla settings tab row: " + e); } } }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Vanilla settings tab: " + ex.Message);
                // Keeps this menu recorded as attached after a failure, which also covers errors
                // thrown by Rebuild.
                attached = s;
            }
        }
        /// <summary>
        /// The page and builtVersion are reset first, so nothing from a previous menu is reused. On
        /// an early return the page stays null, and LateUpdate stops before it can rebuild or
        /// refresh.
        /// </summary>
        private void Attach(Settings s)
        {
            attached = s;
            page = null;
            builtVersion = -1;

            // Reads the private m_tabHandler field through Harmony's Traverse, then falls back to
            // searching the active children.
            handler = Traverse.Create(s).Field("m_tabHandler").GetValue<TabHandler>() ?? s.GetComponentInChildren<TabHandler>(false);
            if (handler == null) { Plugin.Log.LogWarning("Vanilla settings tab: no TabHandler in Settings"); return; }

            // The last tab with a page is the one to sit beside, and to clone to look like it.
            TabHandler.Tab src = null;
            // The loop overwrites src on each match, so it ends holding the last qualifying tab in
            // m_tabs order.
            foreach (var t in handler.m_tabs) if (t.m_button != null && t.m_page != null && t.m_button.gameObject.activeSelf) src = t;
            if (src == null) { Plugin.Log.LogWarning("Vanilla settings tab: no visible tab with a page to sit beside"); return; }

            // ---- templates, picked before anything is moved ----
            // the first of each kind in the menu; the text from the page we sit beside
            toggleT = s.GetComponentsInChildren<Toggle>(true).FirstOrDefault();
            sliderT = s.GetComponentsInChildren<Slider>(true).FirstOrDefault();
            dropdownT = s.GetComponentsInChildren<TMP_Dropdown>(true).FirstOrDefault();
            // Tab buttons are excluded, and so are buttons without a text child, so cloned row
            // buttons always have a label to write into.
            buttonT = s.GetComponentsInChildren<Button>(true).FirstOrDefault(b =>
                !handler.m_tabs.Any(t => t.m_button == b) && b.GetComponentInChildren<Text>(true) != null);
            // Takes the smallest font size of 14 or more on the source page. If the page has none,
            // the tab button's own label is used.
            textT = src.m_page.GetComponentsInChildren<Text>(true)
                .Where(t => t.fontSize >= 14f).OrderBy(t => t.fontSize).FirstOrDefault()
                ?? src.m_button.GetComponentInChildren<Text>(true);

            // ---- our tab button: a clone of the existing one (size, look, font) ----
            var tabGo = UnityEngine.Object.Instantiate(src.m_button.gameObject, src.m_button.transform.parent);
            tabGo.name = "BravilorTab";
            // Stripping localisation keeps the game from writing its own label back over
            // "Bravilor".
            Clean(tabGo);
            // Every text child of the clone gets the new label.
            foreach (var t in tabGo.GetComponentsInChildren<Text>(true)) t.text = "Bravilor";

            // The marker is found by name. If there is none, selection is shown only through the
            // button's interactable state.
            var selected = tabGo.transform.Find("Selected");
            tabSelected = selected != null ? selected.gameObject : null;
            if (tabSelected != null) tabSelected.SetActive(false);

            tabButton = tabGo.GetComponent<Button>();
            tabButton.interactable = true;
            // Removes the click handlers copied from the source tab, so clicking ours does not
            // also select that native tab.
            Mute(tabButton.onClick);
            tabGo.transform.SetAsLastSibling();

            // every visible tab, ours last, shares the width of the native bar
            var tabs = new List<RectTransform>();
            // Visible native tabs in m_tabs order, with ours appended last as Share expects.
            foreach (var tb in handler.m_tabs)
                if (tb.m_button != null && tb.m_button.gameObject.activeSelf) tabs.Add((RectTransform)tb.m_button.transform);
            tabs.Add((RectTransform)tabGo.transform);
            Share(tabs);

            // ---- our page: a clone of the page it replaces, inside the same area ----
            RectTransform host = src.m_page;
            // The page takes the source page's parent, anchors, pivot, size and position, so it
            // covers the same area.
            page = new GameObject("BravilorPage", typeof(RectTransform)).GetComponent<RectTransform>();
            page.SetParent(host.parent, false);
            page.anchorMin = host.anchorMin;
            page.anchorMax = host.anchorMax;
            page.pivot = host.pivot;
            page.sizeDelta = host.sizeDelta;
            page.anchoredPosition = host.anchoredPosition;
            // Sits right after the source page among its siblings, so it draws above it.
            page.SetSiblingIndex(host.GetSiblingIndex() + 1);
            page.gameObject.SetActive(false);

            // Copied to a local, so the predicate checks this attach's page and not one from a
            // later attach.
            var shownPageRect = page;
            // Registers the page with RhPad, using a predicate that is true only while our page is
            // open and visible.
            RhPad.Add(page, () => open && shownPageRect != null && shownPageRect.gameObject.activeInHierarchy);
            open = false;

            // ---- wiring: both directions, through Close/Open so selection is never left half-applied ----
            tabButton.onClick.AddListener(Open);
            // Each native tab gets an extra listener. The index is copied into at, so each closure
            // keeps its own tab index.
            for (int i = 0; i < handler.m_tabs.Count; i++)
            {
                int at = i;
                var b = handler.m_tabs[i].m_button;
                if (b != null) b.onClick.AddListener(() =>
                {
                    // Only acts while ours is open. Close runs first so the open flag is cleared,
                    // then the handler is asked to activate the clicked tab.
                    if (open) { Close(); handler.SetActiveTab(at, true, true); }
                });
            }

            // Builds the page's static structure once per attach; rows are added later by Rebuild.
            Layout();
            Plugin.Log.LogInfo($"Bravilor tab added to Valheim's Settings beside '{src.m_button.name}' under '{src.m_button.transform.parent?.name}' ({handler.m_tabs.Count} tabs, visible: {tabButton.gameObject.activeInHierarchy}; {RhSettings.Pages.Count} pages; templates: toggle {toggleT != null}, slider {sliderT != null}, button {buttonT != null})");
        }

        /// Make the whole strip span the same width as the native bar: every existing tab
        /// gives up 1/(tabs+1) of its width, and ours takes the freed slots.
        private static void Share(List<RectTransform> tabs)
        {
            // With fewer than two entries there is no native tab to share with.
            if (tabs.Count < 2) return;
            var existing = tabs.Take(tabs.Count - 1).ToList();
            // lo and hi are the outer left and right edges of the native tabs in parent space,
            // taken from CentreX plus or minus half the width.
            float lo = existing.Min(r => CentreX(r) - r.rect.width / 2f), hi = existing.Max(r => CentreX(r) + r.rect.width / 2f);

            var group = tabs[0].parent.GetComponent<HorizontalLayoutGroup>();
            if (group != null)
            {
                // When the bar has a layout group, the group sizes every child equally, ours
                // included.
                group.childControlWidth = true;
                group.childForceExpandWidth = true;
            }
            else
            {
                // Without a group, the native tabs are ordered left to right by centre and ours is
                // added at the end.
                var ordered = existing.OrderBy(CentreX).ToList();
                ordered.Add(tabs[tabs.Count - 1]);
                // The native span is divided among all the tabs, ours included, so the strip keeps
                // its total width: four tabs over 600 units get 150 each.
                float step = (hi - lo) / ordered.Count;
                for (int i = 0; i < ordered.Count; i++)
                {
                    var t = ordered[i];
                    t.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, step);
                    var p = t.localPosition;
                    // Converts the slot centre back to a pivot position, the inverse of CentreX. For
                    // example, with lo 0, hi 600 and three native tabs, step is 150. Slot 0 has
                    // its centre at 75, so a tab with pivot x 0 gets p.x 0.
                    p.x = lo + step * (i + 0.5f) - (0.5f - t.pivot.x) * step;
                    t.localPosition = p;
                    // Ours takes the first tab's y, so it sits in the same row as the native tabs.
                    if (i == ordered.Count - 1) { p = t.localPosition; p.y = ordered[0].localPosition.y; t.localPosition = p; }
                }
            }

            // the same size, one line each, at every width
            foreach (var tab in tabs)
                foreach (var t in tab.GetComponentsInChildren<Text>(true))
                {
                    // Labels stay on one line and shrink to fit, down to 60% of their current
                    // size; a size of 20 can go as low as 12.
                    t.textWrappingMode = TextWrappingModes.NoWrap;
                    t.enableAutoSizing = true;
                    t.fontSizeMax = t.fontSize;
                    t.fontSizeMin = t.fontSize * 0.6f;
                }
        }

        /// Bravilor's page in: native page and tab both hidden, our button read as selected.
        private void Open()
        {
            // Ignored when the page is already open or when no handler was found.
            if (open || handler == null) return;
            open = true;
            // Hides every native page and clears every native Selected marker. Native buttons are
            // left clickable, so any of them can bring its page back.
            foreach (var tb in handler.m_tabs)
            {
                if (tb.m_page != null) tb.m_page.gameObject.SetActive(false);
                if (tb.m_button == null) continue;
                tb.m_button.interactable = true;
                var sel = tb.m_button.transform.Find("Selected");
                if (sel != null) sel.gameObject.SetActive(false);
            }
            page.gameObject.SetActive(true);
            // Our button stays non-interactable while open, so clicking it again does nothing;
            // Close re-enables it.
            tabButton.interactable = false;
            if (tabSelected != null) tabSelected.SetActive(true);
            // Forces a rebuild on the next visible frame, so changes made while the page was
            // closed are picked up.
            builtVersion = -1;
        }

        /// Bravilor's page out and our button back to unselected; the native tab that was
        /// clicked is shown by its own handler.
        private void Close()
        {
            // Native pages are not restored here; the clicked tab's listener calls SetActiveTab
            // after this returns.
            open = false;
            if (page != null) page.gameObject.SetActive(false);
            if (tabButton != null) tabButton.interactable = true;
            if (tabSelected != null) tabSelected.SetActive(false);
        }

        /// <summary>
        /// The list takes the left 220 units and the scroll view starts at x 245, leaving a gap
        /// between them.
        /// </summary>
        private void Layout()
        {
            // left: the page picker, a vertical list of the same buttons
            list = NewRect("Pages", page);
            list.anchorMin = new Vector2(0f, 0f);
            list.anchorMax = new Vector2(0f, 1f);
            list.pivot = new Vector2(0f, 1f);
            // With anchors spanning the full height, -20 makes the list 20 units shorter than the
            // page. Together with the -10 offset this leaves a 10-unit margin at the top and
            // bottom.
            list.sizeDelta = new Vector2(220f, -20f);
            list.anchoredPosition = new Vector2(10f, -10f);
            var vl = list.gameObject.AddComponent<VerticalLayoutGroup>();
            vl.spacing = 6f;
            vl.childControlHeight = false;
            vl.childControlWidth = true;
            vl.childForceExpandHeight = false;

            // right: the settings, scrolled
            var view = NewRect("View", page);
            view.anchorMin = Vector2.zero;
            view.anchorMax = Vector2.one;
            view.offsetMin = new Vector2(245f, 10f);
            view.offsetMax = new Vector2(-10f, -10f);
            // A nearly transparent Image gives the view a graphic to receive raycasts, so scroll
            // and drag events over gaps between rows still reach the ScrollRect.
            view.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.001f);
            // Clips rows that scroll outside the view.
            view.gameObject.AddComponent<RectMask2D>();

            content = NewRect("Content", view);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            // Leaves a 12-unit strip on the right edge of the view.
            content.offsetMax = new Vector2(-12f, 0f);
            var cl = content.gameObject.AddComponent<VerticalLayoutGroup>();
            cl.spacing = 10f;
            cl.childControlHeight = true;
            cl.childControlWidth = true;
            cl.childForceExpandHeight = false;
            cl.padding = new RectOffset(4, 4, 4, 12);
            // Content grows to the preferred height of its rows, which is what the ScrollRect
            // scrolls.
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var sr = view.gameObject.AddComponent<ScrollRect>();
            sr.content = content;
            sr.viewport = view;
            sr.horizontal = false;
            sr.scrollSensitivity = 140f;
            sr.movementType = ScrollRect.MovementType.Clamped;
        }

        /// <summary>
        /// Pages without rows are dropped, and the rest are sorted by Group, then Order; shownPage
        /// indexes this list.
        /// </summary>
        private List<RhSettings.Page> Shown() =>
            RhSettings.Pages.Where(p => p.Rows.Count > 0).OrderBy(p => p.Group).ThenBy(p => p.Order).ToList();

        private void Rebuild()
        {
            // The version is recorded first, so if a row's builder changes Version, another
            // rebuild follows on the next frame.
            builtVersion = RhSettings.Version;
            // Old closures are dropped before their controls are destroyed.
            refresh.Clear();
            Clear(list);
            Clear(content);

            var pages = Shown();
            if (pages.Count == 0)
            {
                Label(content, "No Bravilor mods with settings are installed.", 18f, Color.white);
                return;
            }
            // Keeps the index valid when pages vanish: with shownPage 4 and only 3 pages left, it
            // becomes 2.
            shownPage = Mathf.Clamp(shownPage, 0, pages.Count - 1);

            for (int i = 0; i < pages.Count; i++)
            {
                int at = i;
                // A click only stores the index and invalidates the version; the redraw happens in
                // the next LateUpdate, not inside the click.
                var b = MakeButton(list, pages[i].Title, () => { shownPage = at; builtVersion = -1; }, 40f);
                // The selected page's own button is disabled each frame.
                refresh.Add(() => b.interactable = shownPage != at);
            }
            // Only the selected page's rows are built.
            foreach (var row in pages[shownPage].Rows) AddRow(row);
        }

        // ---------------- one row ----------------

        private void AddRow(RhSettings.Row r)
        {
            // Label-only kinds return after adding one element. The other kinds get a row with
            // text on the left and a control area on the right.
            var gold = new Color(0.72f, 0.69f, 0.62f);

            switch (r.Kind)
            {
                case RhSettings.Kind.Section:
                    Label(content, r.Title, 24f, new Color(1f, 0.82f, 0.5f)).margin = new Vector4(0, 10, 0, 0);
                    return;
                case RhSettings.Kind.Custom:
                {
                    var holder = NewRect("Custom " + r.Title, content);
                    // A content width of 10 or less, as it is before layout has sized the content,
                    // is replaced by 900 when passed to the builder.
                    float width = content.rect.width > 10f ? content.rect.width : 900f;
                    float h = 0f;
                    // The builder returns the row's height. If it throws, the error is logged and
                    // the height stays 0.
                    try { h = r.Build != null ? r.Build(holder, width) : 0f; }
                    catch (Exception e) { Plugin.Log.LogWarning($"Settings row {r.Title}: {e.Message}"); }
                    var le = holder.gameObject.AddComponent<LayoutElement>();
                    le.preferredHeight = le.minHeight = h;
                    return;
                }
                case RhSettings.Kind.Heading:
                    Label(content, r.Title, 18f, new Color(0.95f, 0.85f, 0.62f)).margin = new Vector4(0, 6, 0, 0);
                    return;
                case RhSettings.Kind.Info:
                {
                    var info = Label(content, r.Title, 16f, gold);
                    // A dynamic title is re-read every frame, and the text is assigned only when
                    // it changes.
                    if (r.DynamicTitle != null) refresh.Add(() => { string n = r.DynamicTitle(); if (info.text != n) info.text = n; });
                    return;
                }
            }

            // ----- control rows -----
            var row = NewRect("Row", content);
            var rowLayout = row.gameObject.AddComponent<LayoutElement>();
            // Description lines are estimated at 62 characters each. A 130-character description
            // gives 3 lines and a height of max(52, 30 + 57 + 6) = 93; with no description the
            // height is 52.
            int lines = string.IsNullOrEmpty(r.Desc) ? 0 : Mathf.CeilToInt(r.Desc.Length / 62f);
            rowLayout.minHeight = rowLayout.preferredHeight = Mathf.Max(52f, 30f + lines * 19f + 6f);

            var texts = NewRect("Texts", row);
            texts.anchorMin = new Vector2(0f, 0f);
            texts.anchorMax = new Vector2(1f, 1f);
            // The text block fills the row except for 330 units on the right, kept for the control
            // and the reset button. Indented rows start 30 units in.
            texts.offsetMin = new Vector2(r.Indent ? 30 : 0, 0f);
            texts.offsetMax = new Vector2(-330f, 0f);
            var vl = texts.gameObject.AddComponent<VerticalLayoutGroup>();
            vl.childControlHeight = true; vl.childControlWidth = true; vl.childForceExpandHeight = false;
            vl.spacing = 2f;
            Text title = Label(texts, r.Title, 20f, Color.white);
            Text desc = string.IsNullOrEmpty(r.Desc) ? null : Label(texts, r.Desc, 14f, gold);
            RectTransform control = NewRect("Control", row);
            control.anchorMin = new Vector2(1f, 0.5f);
            control.anchorMax = new Vector2(1f, 0.5f);
            control.pivot = new Vector2(1f, 0.5f);
            control.sizeDelta = new Vector2(320f, 40f);
            // A 320-wide control area whose right edge sits 50 units from the row's edge, leaving
            // room for the 44-wide reset button.
            control.anchoredPosition = new Vector2(-50f, 0f);

            Selectable selectable = null;
            switch (r.Kind)
            {
                case RhSettings.Kind.Toggle:
                {
                    // With no toggle template Copy returns null, and the row shows only its texts.
                    var toggle = Copy(toggleT, control);
                    if (toggle != null)
                    {
                        Place(toggle.transform, new Vector2(1f, 0.5f), Vector2.zero);
                        var rt = (RectTransform)toggle.transform; var tsz = ((RectTransform)toggleT.transform).rect.size;
                        // The clone takes the template's size capped at 60 by 60, but only when
                        // the template has a real size above 4 in both directions.
                        if (tsz.x > 4 && tsz.y > 4) rt.sizeDelta = new Vector2(Mathf.Min(tsz.x, 60f), Mathf.Min(tsz.y, 60f));
                        Mute(toggle.onValueChanged);
                        toggle.onValueChanged.AddListener(v => r.Set?.Invoke(v));
                        // The value is set without notifying, so syncing from Get does not call
                        // Set back.
                        refresh.Add(() => { bool on = r.Get(); if (toggle.isOn != on) toggle.SetIsOnWithoutNotify(on); });
                        selectable = toggle;
                    }
                    break;
                }
                case RhSettings.Kind.Slider:
                {
                    var s = Copy(sliderT, control);
                    // The value label is created even when there is no slider template.
                    var value = Label(control, "", 16f, Color.white);
                    value.alignment = TextAlignmentOptions.MidlineRight;
                    var rt = value.rectTransform;
                    rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 0.5f);
                    rt.sizeDelta = new Vector2(70f, 30f);
                    rt.anchoredPosition = new Vector2(0f, 0f);
                    if (s != null)
                    {
                        // the slider on the right, its value text just left of it;
                        // an inverted one fills from right to left
                        var sr = (RectTransform)s.transform;
                        var g = ((RectTransform)sliderT.transform).rect;
                        // The template's height is clamped to the range 16 to 40.
                        float h = Mathf.Clamp(g.height, 16f, 40f);
                        sr.pivot = new Vector2(1f, 0.5f);
                        sr.anchorMin = sr.anchorMax = new Vector2(1f, 0.5f);
                        sr.sizeDelta = new Vector2(230f, h);
                        sr.anchoredPosition = Vector2.zero;
                        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 0.5f);
                        // The label's right edge is 240 units left of the control's right edge:
                        // the 230-wide slider plus a 10-unit gap.
                        rt.anchoredPosition = new Vector2(-240f, 0f);

                        s.minValue = r.Min;
                        s.maxValue = r.Max;
                        s.wholeNumbers = r.Whole;
                        s.direction = r.Invert ? Slider.Direction.RightToLeft : Slider.Direction.LeftToRight;
                        Mute(s.onValueChanged);
                        // Dragging calls SetF directly, and the refresh action reads GetF back
                        // each frame.
                        s.onValueChanged.AddListener(v => r.SetF?.Invoke(v));
                        refresh.Add(() =>
                        {
                            float v = r.GetF();
                            // Approximately keeps float noise from resetting the slider every
                            // frame.
                            if (!Mathf.Approximately(s.value, v)) s.SetValueWithoutNotify(v);
                            // The default format keeps up to two decimals: 0.5 gives "0.5", 3
                            // gives "3" and 1.234 gives "1.23".
                            string txt = r.Fmt != null ? r.Fmt(v) : v.ToString("0.##");
                            if (value.text != txt) value.text = txt;
                        });
                        selectable = s;
                    }
                    break;
                }
                case RhSettings.Kind.Choice:
                {
                    // more than four options get the native dropdown; four or fewer
                    // read better as one button cycling through them
                    if (r.Options != null && r.Options.Length > 4 && dropdownT != null)
                    {
                        var dd = Copy(dropdownT, control);
                        if (dd == null) break;
                        var dr = (RectTransform)dd.transform;
                        dr.pivot = new Vector2(1f, 0.5f);
                        dr.anchorMin = dr.anchorMax = new Vector2(1f, 0.5f);
                        var dsz = ((RectTransform)dropdownT.transform).rect;
                        dr.sizeDelta = new Vector2(260f, Mathf.Clamp(dsz.height, 30f, 44f));
                        dr.anchoredPosition = Vector2.zero;
                        Mute(dd.onValueChanged);
                        // The template's options are replaced with the row's own list.
                        dd.ClearOptions();
                        dd.AddOptions(new List<string>(r.Options));
                        RhDropdownFit.Fit(dd, 200f, 320f);
                        // The initial index is clamped into the options range.
                        dd.SetValueWithoutNotify(Mathf.Clamp(r.GetI(), 0, r.Options.Length - 1));
                        dd.onValueChanged.AddListener(i => r.SetI?.Invoke(i));
                        refresh.Add(() =>
                        {
                            // The options can change at runtime, so they are compared text by text
                            // with the row's current array and rebuilt only on a difference.
                            bool same = dd.options.Count == r.Options.Length;
                            for (int i = 0; same && i < r.Options.Length; i++) same = dd.options[i].text == r.Options[i];
                            if (!same) { dd.ClearOptions(); dd.AddOptions(new List<string>(r.Options)); RhDropdownFit.Fit(dd, 200f, 320f); }
                            int cur = r.GetI();
                            // An out-of-range value from GetI is ignored. When only the options
                            // changed, RefreshShownValue updates the caption.
                            if (dd.value != cur && cur >= 0 && cur < r.Options.Length) dd.SetValueWithoutNotify(cur);
                            else if (!same) dd.RefreshShownValue();
                        });
                        selectable = dd;
                        break;
                    }
                    // Each click advances the index modulo the option count: with 3 options, index
                    // 2 goes to 0. The caption is written by the refresh action, not here.
                    var b = MakeButton(control, "", () => { if (r.Options != null && r.Options.Length > 0) r.SetI?.Invoke((r.GetI() + 1) % r.Options.Length); }, 40f);
                    Place(b.transform, new Vector2(1f, 0.5f), new Vector2(220f, 40f));
                    var bText = b.GetComponentInChildren<Text>(true);
                    // Shows "< option >", or nothing when the index is out of range.
                    refresh.Add(() => { int i = r.GetI(); string txt = r.Options != null && i >= 0 && i < r.Options.Length ? "< " + r.Options[i] + " >" : ""; if (bText != null && bText.text != txt) bText.text = txt; });
                    selectable = b;
                    break;
                }
                case RhSettings.Kind.Field:
                {
                    selectable = MakeField(control, r, title);
                    break;
                }
                case RhSettings.Kind.Button:
                {
                    // The button text defaults to "Go" when the row gives none.
                    var b = MakeButton(control, r.ButtonText ?? "Go", () => r.Click?.Invoke(), 40f);
                    Place(b.transform, new Vector2(1f, 0.5f), new Vector2(220f, 40f));
                    selectable = b;
                    break;
                }
            }

            Button reset = null;
            // A reset button needs both delegates, because IsDefault decides when it is visible.
            if (r.Reset != null && r.IsDefault != null)
            {
                reset = MakeButton(row, "Reset", () => r.Reset(), 30f);
                var rt = (RectTransform)reset.transform;
                rt.pivot = new Vector2(1f, 0.5f);
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
                rt.sizeDelta = new Vector2(44f, 30f);
                rt.anchoredPosition = Vector2.zero;
                var rl = reset.GetComponentInChildren<Text>(true);
                // The label becomes an arrow that auto-sizes down to 10, so it fits the 44-unit
                // width.
                if (rl != null) { rl.text = "↺"; rl.enableAutoSizing = true; rl.fontSizeMin = 10f; }
            }

            // Added for every control row. When Active returns false, the control is disabled, the
            // title and description fade to 45% and the reset button hides. The reset button shows
            // only while the row is active and not at its default.
            refresh.Add(() =>
            {
                bool on = r.Active == null || r.Active();
                if (selectable != null && selectable.interactable != on) selectable.interactable = on;
                float a = on ? 1f : 0.45f;
                if (!Mathf.Approximately(title.alpha, a)) { title.alpha = a; if (desc != null) desc.alpha = a; }
                if (reset != null)
                {
                    bool show = on && !r.IsDefault();
                    if (reset.gameObject.activeSelf != show) reset.gameObject.SetActive(show);
                }
            });
        }

        // ---------------- building blocks ----------------

        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            // Parented without keeping world position, so the new rect uses local coordinates
            // under the parent.
            rt.SetParent(parent, false);
            return rt;
        }

        private Text Label(Transform parent, string text, float size, Color color)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            // Copies the font and material of the text template when there is one; otherwise
            // TextMeshPro's defaults remain.
            if (textT != null) { t.font = textT.font; t.fontSharedMaterial = textT.fontSharedMaterial; }
            t.fontSize = size;
            t.color = color;
            t.text = text;
            t.richText = true;
            t.textWrappingMode = TextWrappingModes.Normal;
            // Labels don't take raycasts, so they never block clicks or scrolling on what lies
            // below.
            t.raycastTarget = false;
            return t;
        }

        private Button MakeButton(Transform parent, string text, UnityAction click, float height)
        {
            Button b;
            if (buttonT != null)
            {
                var go = UnityEngine.Object.Instantiate(buttonT.gameObject, parent, false);
                Clean(go);
                // Templates were picked including inactive objects, so the clone is activated
                // explicitly.
                go.SetActive(true);
                b = go.GetComponent<Button>();
                Mute(b.onClick);
                // Every text child of the clone receives the label.
                foreach (var t in b.GetComponentsInChildren<Text>(true)) t.text = text;
            }
            else
            {
                var bg = NewRect("Button", parent);
                bg.gameObject.AddComponent<Image>().color = new Color(0.25f, 0.2f, 0.15f, 0.9f);
                b = bg.gameObject.AddComponent<Button>();
                var t = Label(bg, text, 18f, Color.white);
                t.alignment = TextAlignmentOptions.Center;
                var rt = t.rectTransform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            }
            var brt = (RectTransform)b.transform;
            brt.sizeDelta = new Vector2(brt.sizeDelta.x, height);
            // Reuses the template's LayoutElement if it had one. Height is set both here and on
            // the rect, so layout groups keep it.
            var le = b.GetComponent<LayoutElement>() ?? b.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = le.minHeight = height;
            b.onClick.AddListener(click);
            return b;
        }

        // ---------------- a string: a text field, saved when editing ends ----------------

        private TMP_InputField MakeField(RectTransform ctl, RhSettings.Row r, Text like)
        {
            // Built from plain components, since no native text field is used as a template.
            var rt = NewRect("Field", ctl);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(260f, 34f);
            rt.anchoredPosition = Vector2.zero;
            var bg = rt.gameObject.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.55f);

            var vp = NewRect("Viewport", rt);
            vp.anchorMin = Vector2.zero; vp.anchorMax = Vector2.one;
            vp.offsetMin = new Vector2(10f, 4f); vp.offsetMax = new Vector2(-10f, -4f);
            vp.gameObject.AddComponent<RectMask2D>();

            var text = Label(vp, "", 18f, Color.white);
            var textRect = text.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMax = textRect.offsetMin = Vector2.zero;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            if (like != null) text.font = like.font;
            // the input field moves its own text, so no layout may place it
            var textLayout = text.GetComponent<LayoutElement>();
            if (textLayout != null) textLayout.ignoreLayout = true;

            var f = rt.gameObject.AddComponent<TMP_InputField>();
            f.textViewport = vp;
            f.textComponent = text;
            f.targetGraphic = bg;
            f.lineType = TMP_InputField.LineType.SingleLine;
            // A MaxLength of zero or less leaves the field without a character limit.
            if (r.MaxLength > 0) f.characterLimit = r.MaxLength;
            f.SetTextWithoutNotify(r.GetS?.Invoke() ?? "");

            // The value is saved only when editing ends. The field then re-reads GetS, so a setter
            // that rejects or trims the input shows what was actually stored.
            f.onEndEdit.AddListener(v => { r.SetS?.Invoke(v); f.SetTextWithoutNotify(r.GetS?.Invoke() ?? ""); });
            // Skipped while the field is focused, so typing is never overwritten by the stored
            // value.
            refresh.Add(() => { if (!f.isFocused) { string v = r.GetS?.Invoke() ?? ""; if (f.text != v) f.SetTextWithoutNotify(v); } });
            return f;
        }

        // ---------------- small helpers ----------------

        /// A clone of a native control for its new place: the game's localisation and
        /// tooltip components are stripped and its texts emptied, so the clone is only its look.
        private static T Copy<T>(T template, Transform parent) where T : Selectable
        {
            // Returns null for a missing template; callers check before using the clone.
            if (template == null) return null;
            var go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            Clean(go);
            go.SetActive(true);
            // Texts are emptied, so no template label shows through.
            foreach (var t in go.GetComponentsInChildren<Text>(true)) t.text = "";
            return go.GetComponent<T>();
        }

        private static void Place(Transform t, Vector2 anchor, Vector2 size)
        {
            var rt = (RectTransform)t;
            // Anchors and pivot are set to the same point. A zero size leaves the current size
            // unchanged.
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
            rt.anchoredPosition = Vector2.zero;
            if (size != Vector2.zero) rt.sizeDelta = size;
        }

        private static void Clean(GameObject go)
        {
            // Removing these components keeps the game from rewriting labels or showing its
            // tooltips on our clones; Destroy takes effect at the end of the frame.
            foreach (var l in go.GetComponentsInChildren<Localize>(true)) UnityEngine.Object.Destroy(l);
            foreach (var tt in go.GetComponentsInChildren<UITooltip>(true)) UnityEngine.Object.Destroy(tt);
            foreach (var tt in go.GetComponentsInChildren<SettingsTooltip>(true)) UnityEngine.Object.Destroy(tt);
        }

        private static void Mute(UnityEventBase e)
        {
            // a clone carries the template's wiring; remove both the runtime list and the inspector ones
            e.RemoveAllListeners();
            // Persistent listeners can't be removed at runtime, so each one is switched off by
            // index instead.
            for (int i = 0; i < e.GetPersistentEventCount(); i++)
                e.SetPersistentListenerState(i, UnityEventCallState.Off);
        }

        private static void Clear(Transform t)
        {
            if (t == null) return;
            // Destroy is deferred to the end of the frame, so DetachChildren removes the children
            // from the hierarchy at once. This keeps a same-frame rebuild from laying them out.
            for (int i = t.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
            t.DetachChildren();
        }

        // a tab's horizontal centre in its parent's space
        internal static float CentreX(RectTransform r)
        {
            // Example: localPosition.x 100, pivot x 0 and width 200 give a centre of 200.
            return r.localPosition.x + (0.5f - r.pivot.x) * r.rect.width;
        }
    }
}
