namespace NorriDor
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using BepInEx.Logging;
    using HarmonyLib;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Adds Bravilor's settings to the tabs Valheim already has. It sits in the tab's list and uses the
    /// controls the game's own rows use, so they line up with them. Where a page asks for the tab
    /// (<see cref="RhSettings.Page.VanillaTab" /> = Graphics), its rows go there. If the tab can't be
    /// read, those pages stay on the Bravilor settings screen instead, so a game update can't lose them.
    /// </summary>
    public static class RhVanillaTab
    {
        /// <summary>
        /// Width every copied row's label is given. Text() reaches LabelW + 8 = 258 left of its
        /// row, and CustomRow's box starts at -258, so notes and custom rows line up with the
        /// labels' left edge.
        /// </summary>
        private const float LabelW = 250f;

        // The game's tooltip field, found on the tooltip script its own rows carry.
        private static FieldInfo tooltipField;

        // The game's tooltip script, borrowed while the tab is being built; null otherwise.
        private static Component tipLike;

        /// <summary>
        /// Each of these is null when this game version lacks the type or field. Patch refuses to
        /// hook the tab unless ListRoot, SliderPrefab and VsyncToggle were all found.
        /// </summary>
        private static readonly AccessTools.FieldRef<object, RectTransform> ListRoot =
            Ref<RectTransform>("m_listRoot");
        private static readonly AccessTools.FieldRef<object, GameObject> SliderPrefab =
            Ref<GameObject>("m_qualitySliderPrefab");
        private static readonly AccessTools.FieldRef<object, Toggle> VsyncToggle =
            Ref<Toggle>("m_vsyncToggle");
        private static readonly AccessTools.FieldRef<object, VerticalLayoutGroup> Layout =
            Ref<VerticalLayoutGroup>("m_verticalLayoutGroup");
        /// <summary>
        /// May be null; Build then falls back to a stepped slider for choice rows.
        /// </summary>
        private static readonly FieldInfo fDropdownT = AccessTools.Field(AccessTools
            .TypeByName("Valheim.SettingsGui.GraphicsSettings"), "m_upscalingAlgorithmDropdown");

        // Changes made in the tab, held until the settings screen's OK applies them.
        private static readonly Dictionary<RhSettings.Row, object> pending = new();

        // The tab's toggle grid, fitted around the toggles it actually holds.
        private static readonly AccessTools.FieldRef<object, GridLayoutGroup> Grid = Ref<GridLayoutGroup>("m_toggleGridLayoutGroup");

        // Per row: brings the control back in line with its setting when that changes elsewhere.
        private static readonly Dictionary<GameObject, Action> Syncs = new();

        // What a row currently shows: a held (unapplied) change, else the live setting.
        private static bool CurB(RhSettings.Row r) => pending.TryGetValue(r, out var v) ? (bool)v : r.Get();
        private static int CurI(RhSettings.Row r) => pending.TryGetValue(r, out var v) ? (int)v : r.GetI();

        private static float CurF(RhSettings.Row r) => pending.TryGetValue(r, out var v) ? (float)v : r.GetF();

        /// <summary>
        /// A value equal to the live one removes any held change instead of holding it.
        /// The change stays held until OK applies it or Back drops it.
        /// </summary>
        private static void Stage(RhSettings.Row r, object v, object live)
        {
            if (Equals(v, live)) pending.Remove(r);
            else pending[r] = v;
        }

        // Toggles and choices ask first where the row warns that a choice is heavy on the card.
        private static void StageB(RhSettings.Row r, bool v)
        {
            // Only switching on asks first; switching off never does. If the prompt is declined,
            // nothing is staged, and the Live pass puts the already flipped toggle back within a
            // quarter second.
            if (r.Warns && v && !CurB(r))
            {
                RhConfirm.HighEnd(r.WarnWhat, r.WarnNeeds, () => Stage(r, true, r.Get()));
                return;
            }
            Stage(r, v, r.Get());
        }

        private static void StageI(RhSettings.Row r, int i)
        {
            // && binds tighter than ||. With no WarnValue, any change asks first. Otherwise it
            // asks only when the index is inside ChoiceValues and WarnValue approves that value;
            // an out-of-range index never asks.
            if (r.Warns && i != CurI(r)
                && (r.WarnValue == null
                    || r.ChoiceValues != null && i >= 0 && i < r.ChoiceValues.Length
                    && r.WarnValue(r.ChoiceValues[i])))
            {
                RhConfirm.HighEnd(r.WarnWhat, r.WarnNeeds, () => Stage(r, i, r.GetI()));
                return;
            }
            Stage(r, i, r.GetI());
        }

        // Writes every held row's value into the live game (no save here — the game's OK does that).
        private static void ApplyPending()
        {
            // Iterates a copy, so a setter that stages or drops a change can't break the
            // enumeration.
            foreach (var kv in pending.ToList())
            {
                var r = kv.Key;
                try
                {
                    switch (kv.Value)
                    {
                        // A row's Raw setter is used when present, otherwise its normal one;
                        // floats have only SetF.
                        case bool b: (r.RawSet ?? r.Set)(b); break;
                        case int i: (r.RawSetI ?? r.SetI)(i); break;
                        case float f: r.SetF(f); break;
                    }
                }
                catch (Exception e)
                {
                    // A failing setter is logged and its change is still cleared below, so it
                    // isn't retried.
                    Plugin.Log.LogWarning("Settings: " + r.Title + ": " + e.Message);
                }
            }
            pending.Clear();
        }

        // Before the settings screen's OK.
        private static void OnOk() => ApplyPending();

        // Back or closing the screen: forget the held changes.
        private static void Drop() => pending.Clear();

        private static AccessTools.FieldRef<object, T> Ref<T>(string field)
        {
            var t = AccessTools.TypeByName("Valheim.SettingsGui.GraphicsSettings");
            var f = t != null ? AccessTools.Field(t, field) : null;
            return f == null ? null : RhSafe.FieldRef<object, T>(f);
        }

        internal static void Patch(Harmony h)
        {
            // All four lookups must succeed. Otherwise nothing is patched and the pages marked for
            // the tab stay on the Bravilor screen.
            var init = AccessTools.TypeByName("Valheim.SettingsGui.GraphicsSettings") is Type ts
                ? AccessTools.Method(ts, "Initialize") : null;
            if (init == null || ListRoot == null || SliderPrefab == null || VsyncToggle == null)
            {
                // This game version's tab is laid out differently; those pages stay on the Bravilor settings screen.
                Plugin.Log.LogWarning("Settings in the Graphics tab: this game version's tab wasn't found;"
                                      + " those pages stay on the Bravilor settings screen.");
                RhSettings.VanillaTabsUsable = false;
                return;
            }

            // Runs after the game fills its list, so Bravilor's rows are added below the game's.
            h.Patch(init, postfix: new HarmonyMethod(typeof(RhVanillaTab), nameof(AfterInit)));

            // The settings screen's OK, Back and close.
            var settingsClass = AccessTools.TypeByName("Settings");
            var onOk = settingsClass != null ? AccessTools.Method(settingsClass, "OnOk") : null;
            var onBack = settingsClass != null ? AccessTools.Method(settingsClass, "OnBack") : null;
            var onDestroy = settingsClass != null ? AccessTools.Method(settingsClass, "OnDestroy") : null;

            // Each hook is optional. A missing OK, Back or OnDestroy only loses that one hook. The
            // prefix runs before the game's own OK handler.
            if (onOk != null) h.Patch(onOk, prefix: new HarmonyMethod(typeof(RhVanillaTab), nameof(OnOk)));
            if (onBack != null) h.Patch(onBack, prefix: new HarmonyMethod(typeof(RhVanillaTab), nameof(Drop)));
            if (onDestroy != null) h.Patch(onDestroy, prefix: new HarmonyMethod(typeof(RhVanillaTab), nameof(Drop)));
        }

        // After the tab builds its list: add Bravilor's rows to it.
        private static void AfterInit(MonoBehaviour __instance)
        {
            // A failure is logged and doesn't reach the game, so its own tab still opens.
            try { Build(__instance, "Graphics"); }
            catch (Exception e) { Plugin.Log.LogWarning("Settings in the Graphics tab: " + e); }
        }

        private static void Build(MonoBehaviour tab, string tabName)
        {
            var pages = RhSettings.AllPages.Where(p => p.VanillaTab == tabName).OrderBy(p => p.Order).ToList();
            // Unity's == null is also true for destroyed objects. Rows from an earlier screen are
            // dropped here even when no page uses the tab.
            foreach (var k in Syncs.Keys.Where(k => k == null).ToList()) Syncs.Remove(k);
            if (pages.Count == 0) return;
            var list = ListRoot(tab);
            var sliderPrefab = SliderPrefab(tab);
            var toggle = VsyncToggle(tab) != null ? VsyncToggle(tab).gameObject : null;
            if (list == null || sliderPrefab == null || toggle == null) return;
            var like = toggle.GetComponentInChildren<TMP_Text>(true);

            // The game's rows carry a tooltip script; it's borrowed to give the new rows the same tips.
            var tipRow = sliderPrefab.GetComponentInChildren(AccessTools.TypeByName("Valheim.SettingsGui.SettingsTooltip"), true);
            // Looked up once; later builds reuse the field.
            if (tooltipField == null && tipRow != null)
                tooltipField = AccessTools.Field(tipRow.GetType(), "m_tooltip");

            // Kept only until this build ends, so AddTooltip works from a custom row's Build.
            tipLike = tipRow;
            // Reused when the list already has one from an earlier build; its Rows list is not
            // cleared, and destroyed rows are skipped in Update.
            var live = list.gameObject.GetComponent<Live>() ?? list.gameObject.AddComponent<Live>();
            live.Layout = Layout != null ? Layout(tab) : null;

            // The toggle grid's panel is fitted around the toggles it actually holds.
            ShrinkGrid(tab);

            foreach (var page in pages)
            {
                Heading(list, like, page.Title, 24f, 46f);
                foreach (var r in page.Rows)
                {
                    GameObject go = null;
                    switch (r.Kind)
                    {
                        case RhSettings.Kind.Section:
                        case RhSettings.Kind.Heading:
                            go = Heading(list, like, r.Title, 18f, 36f);
                            break;
                        case RhSettings.Kind.Info:
                            go = Note(list, like, r);
                            break;
                        case RhSettings.Kind.Toggle:
                            go = ToggleRow(list, toggle, r, tipRow);
                            break;
                        case RhSettings.Kind.Slider:
                            go = SliderRow(list, sliderPrefab, r, tipRow, false);
                            break;
                        case RhSettings.Kind.Choice:
                            // When the game has its own dropdown, mimic it; otherwise the slider fallback.
                            var dd = fDropdownT?.GetValue(tab) as TMP_Dropdown;
                            go = dd != null ? DropdownRow(list, sliderPrefab, dd, r, tipRow) : SliderRow(list, sliderPrefab, r, tipRow, true);
                            break;
                        case RhSettings.Kind.Custom:
                            go = CustomRow(list, r);
                            break;
                        default:
                            // An unknown kind adds nothing.
                            continue;
                    }
                    if (go != null) live.Rows.Add((go, r));
                }
            }
            live.Fit(list);
            tipLike = null;
        }

        private static void ShrinkGrid(MonoBehaviour tab)
        {
            var grid = Grid != null ? Grid(tab) : null;
            if (grid == null) return;
            var gr = (RectTransform)grid.transform;
            int n = 0;
            foreach (Transform ch in gr)
                if (ch.gameObject.activeSelf) n++;

            if (n == 0) return;
            // E.g. width 600, padding 20, spacing 10, cell 180: (600 - 20 + 10) / 190 = 3.1, so 3
            // columns.
            int cols = grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount
                ? grid.constraintCount
                : Mathf.Max(1, Mathf.FloorToInt((gr.rect.width - grid.padding.horizontal + grid.spacing.x) / (grid.cellSize.x + grid.spacing.x)));
            // Rounds up. E.g. 7 toggles over 3 columns gives 3 rows.
            int rows = (n + cols - 1) / cols;
            // Spacing falls only between rows. E.g. padding 10, 3 rows of 40, spacing 10: 10 + 120
            // + 20 = 150.
            float h = grid.padding.vertical + rows * grid.cellSize.y + (rows - 1) * grid.spacing.y;
            if (h <= 10f) return;
            var panel = gr.parent as RectTransform;
            // Only a panel sitting directly in the list is resized, and only when it would shrink
            // by more than 4.
            if (panel == null || panel.parent != ListRoot(tab) || h >= panel.rect.height - 4f) return;
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h + 6f);
            // The grid is pinned to the panel's top so it stays in place once the panel is
            // shorter.
            gr.anchorMin = new Vector2(gr.anchorMin.x, 1f);
            gr.anchorMax = new Vector2(gr.anchorMax.x, 1f);
            gr.pivot = new Vector2(gr.pivot.x, 1f);
            gr.anchoredPosition = new Vector2(gr.anchoredPosition.x, 0f);
            gr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
        }

        // An empty row the list's layout sizes by its LayoutElement.
        private static RectTransform NewRow(RectTransform list, string name, float w, float h)
        {
            var go = new GameObject("rh_" + name, typeof(RectTransform), typeof(LayoutElement));
            RectTransform rt = go.transform as RectTransform;
            rt.SetParent(list, false);
            rt.sizeDelta = new Vector2(w, h);
            var le = go.GetComponent<LayoutElement>();
            le.preferredHeight = h;
            le.minHeight = h;
            le.preferredWidth = w;
            return rt;
        }

        // A text in the game's font and color, for a heading or a note — copying what its rows already use.
        private static TMP_Text Text(RectTransform parent, TMP_Text like, string s, float size, TextAlignmentOptions align)
        {
            // The label stretches over its row, with the offsets below widening it past the row's
            // edges.
            var go = new GameObject("Label", typeof(RectTransform));
            RectTransform rt = go.transform as RectTransform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-LabelW - 8f, 0f);
            rt.offsetMax = new Vector2(230f, 0f);

            var t = go.AddComponent<TextMeshProUGUI>();
            if (like != null)
            {
                t.font = like.font;
                t.fontSharedMaterial = like.fontSharedMaterial;
                t.color = like.color;
            }
            t.text = s;
            t.fontSize = size;
            t.alignment = align;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.raycastTarget = false;
            return t;
        }

        // A section or page heading, in the settings window's gold.
        private static GameObject Heading(RectTransform list, TMP_Text like, string title, float size, float h)
        {
            var row = NewRow(list, "Heading", 560f, h);
            var t = Text(row, like, title, size, TextAlignmentOptions.BottomLeft);
            t.color = RhTheme.Gold;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            return row.gameObject;
        }

        // A grey note line, for a caption that doesn't have its own control.
        private static GameObject Note(RectTransform list, TMP_Text like, RhSettings.Row row)
        {
            var r = NewRow(list, "Note", 560f, 30f);
            Text(r, like, row.DynamicTitle != null ? row.DynamicTitle() : row.Title, 14f, TextAlignmentOptions.Left).color = RhTheme.Muted;
            return r.gameObject;
        }

        // Removes Bravilor's own UI pieces ("rhui_") a copied game object may carry.
        private static void Strip(GameObject copy)
        {
            // The copy's root is never removed. DestroyImmediate is used so the pieces are gone
            // before the copy is filled in.
            foreach (var t in copy.GetComponentsInChildren<Transform>(true))
                if (t != null && t != copy.transform && t.name.StartsWith("rhui_"))
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
        }

        private static void Tip(GameObject on, Component like, RhSettings.Row row, Selectable sel = null)
            => Tip(on, like, row.Title, row.Desc, sel);

        // Replaces the copied row's own tooltip script with one carrying the row's text.
        private static void RowTip(GameObject row, Component like, RhSettings.Row r, Selectable sel = null)
        {
            // Destroyed at once, not at frame end, so the copied tip can't still be found when the
            // new one is added.
            if (like != null) foreach (var a in row.GetComponentsInChildren(like.GetType(), true))
                UnityEngine.Object.DestroyImmediate(a);

            // The label takes the hover, so the tip shows over it.
            var lab = row.transform.Find("Label")?.GetComponent<Graphic>();
            if (lab != null) lab.raycastTarget = true;
            Tip(row, like, r, sel);
        }

        private static void Tip(GameObject on, Component like, string title, string text, Selectable sel = null)
        {
            // No tip is made for a row without description text, or before the game's tooltip was
            // found.
            if (on == null || string.IsNullOrEmpty(text) || like == null || tooltipField == null) return;

            // The tip needs a selectable to hover on; a non-interactive one is added where none is found.
            sel = sel ?? on.GetComponent<Selectable>() ?? on.GetComponentInParent<Selectable>();
            if (sel == null)
            {
                sel = on.AddComponent<Selectable>();
                sel.interactable = false;
                sel.transition = Selectable.Transition.None;
                sel.navigation = new Navigation { mode = Navigation.Mode.None };
            }
            // The new tip copies its settings from the game's own tooltip script and hovers on
            // sel.
            var tip = on.AddComponent(like.GetType());
            foreach (var f in new[] { "m_tooltip", "m_canvas", "m_showDelay", "m_space", "m_tooltipAlignment" })
            {
                var fi = AccessTools.Field(like.GetType(), f);
                if (fi != null) fi.SetValue(tip, fi.GetValue(like));
            }
            AccessTools.Field(like.GetType(), "m_selectableOverride")?.SetValue(tip, sel);
            AccessTools.Method(like.GetType(), "SetTexts")?.Invoke(tip, new object[] { title, text });
            var gr = on.GetComponent<Graphic>();
            if (gr != null) gr.raycastTarget = true;
        }

        /// <summary>
        /// Gives any GameObject the same hover tip the game uses on its settings rows. Works only while the
        /// Graphics tab is being built; returns false otherwise or when the game's tooltip wasn't found.
        /// </summary>
        public static bool AddTooltip(GameObject on, string title, string text)
        {
            if (tipLike == null || tooltipField == null) return false;
            Tip(on, tipLike, title, text);
            return true;
        }

        // A toggle row, which is a copy of the game's own toggle row. It shows the held value, else the
        // live setting.
        private static GameObject ToggleRow(RectTransform list, GameObject template, RhSettings.Row row, Component tipLike)
        {
            var c = UnityEngine.Object.Instantiate(template, list);
            c.name = "rh_Toggle";
            Strip(c);
            c.SetActive(true);
            var tg = c.GetComponent<Toggle>();
            // A fresh event, so listeners serialized on the game's toggle don't fire for this row.
            tg.onValueChanged = new Toggle.ToggleEvent();
            // Set without notify, so building the row doesn't stage a change.
            tg.SetIsOnWithoutNotify(CurB(row));
            tg.onValueChanged.AddListener(v => { try { StageB(row, v); } catch (Exception e) { RhSafe.Swallowed(e); } });

            // Follows the setting when it changes elsewhere.
            Syncs[c] = () => { bool v = CurB(row); if (tg.isOn != v) tg.SetIsOnWithoutNotify(v); };
            var lab = c.transform.Find("Label")?.GetComponent<TMP_Text>();
            if (lab != null) lab.text = row.Title;
            RowTip(c, tipLike, row);
            FitLabel(c);
            return c;
        }

        // A copy of the game's quality slider: a number slider, or a choice stepped through its options.
        private static GameObject SliderRow(RectTransform list, GameObject template, RhSettings.Row row, Component tipLike, bool choice)
        {
            var c = UnityEngine.Object.Instantiate(template, list);
            c.name = choice ? "rh_Choice" : "rh_Slider";
            Strip(c);
            c.SetActive(true);
            var s = c.GetComponent<Slider>();
            // A fresh event, so listeners serialized on the game's slider don't fire.
            s.onValueChanged = new Slider.SliderEvent();
            var lab = c.transform.Find("Label")?.GetComponent<TMP_Text>();
            var info = c.transform.Find("Info");
            var value = info != null ? info.Find("Value")?.GetComponent<TMP_Text>() : null;
            var warn = info != null ? info.Find("Warning") : null;
            // The game's quality warning doesn't apply to these rows.
            if (warn != null) warn.gameObject.SetActive(false);
            if (lab != null) lab.text = row.Title;

            Action show;
            if (choice)
            {
                s.wholeNumbers = true;
                s.minValue = 0f;
                // One step per option; with a single option the slider has only position 0.
                s.maxValue = Mathf.Max(0, row.Options.Length - 1);
                s.SetValueWithoutNotify(CurI(row));
                show = () =>
                {
                    if (value != null) value.text = row.Options[Mathf.Clamp(CurI(row), 0, row.Options.Length - 1)];
                };
                s.onValueChanged.AddListener(v =>
                {
                    try { StageI(row, Mathf.RoundToInt(v)); show(); } catch (Exception e) { RhSafe.Swallowed(e); }
                });
                // Whole-number comparison avoids resetting the slider over rounding.
                Syncs[c] = () => { int n = CurI(row); if (Mathf.RoundToInt(s.value) != n) { s.SetValueWithoutNotify(n); show(); } };
            }
            else
            {
                s.wholeNumbers = row.Whole;
                s.minValue = row.Min;
                s.maxValue = row.Max;
                s.SetValueWithoutNotify(CurF(row));
                show = () =>
                {
                    if (value != null)
                    {
                        float v = CurF(row);
                        value.text = row.Fmt != null ? row.Fmt(v) : (row.Whole ? v.ToString("0") : v.ToString("0.##"));
                    }
                };
                s.onValueChanged.AddListener(v =>
                {
                    try { Stage(row, v, row.GetF()); show(); } catch (Exception e) { RhSafe.Swallowed(e); }
                });
                // Approximately keeps float noise from resetting the handle on each pass.
                Syncs[c] = () => { float v = CurF(row); if (!Mathf.Approximately(s.value, v)) { s.SetValueWithoutNotify(v); show(); } };
            }

            show();
            RowTip(c, tipLike, row);
            FitLabel(c);
            return c;
        }

        // A choice row: the game's slider row keeps only its label, and a copy of the game's own dropdown,
        // loaded with the row's options, takes the rest of the row.
        private static GameObject DropdownRow(RectTransform list, GameObject template, TMP_Dropdown ddT, RhSettings.Row row, Component tipLike)
        {
            var c = UnityEngine.Object.Instantiate(template, list);
            c.name = "rh_Dropdown";
            Strip(c);
            c.SetActive(true);

            // The slider is made inert and every child but Label hidden, so only the title of the
            // copied row remains.
            var slider = c.GetComponent<Slider>();
            if (slider != null)
            {
                slider.onValueChanged = new Slider.SliderEvent();
                slider.interactable = false;
                slider.enabled = false;
            }
            foreach (Transform ch in c.transform)
                if (ch.name != "Label") ch.gameObject.SetActive(false);

            var lab = c.transform.Find("Label")?.GetComponent<TMP_Text>();
            if (lab != null) lab.text = row.Title;
            var boxObj = UnityEngine.Object.Instantiate(ddT.gameObject, c.transform, false);
            boxObj.name = "rh_DropdownBox";
            Strip(boxObj);
            boxObj.SetActive(true);
            var dd = boxObj.GetComponent<TMP_Dropdown>();
            dd.onValueChanged = new TMP_Dropdown.DropdownEvent();
            dd.ClearOptions();
            dd.AddOptions(row.Options.ToList());

            // The box is at least as wide as the game's, and its height fits inside the row it sits in.
            var r = boxObj.transform as RectTransform;
            var src = ddT.GetComponent<RectTransform>();
            // Pinned at its left middle to the row's centre point.
            r.pivot = new Vector2(0f, 0.5f);
            r.anchorMin = r.anchorMax = r.pivot;
            // E.g. row 50 high, game box 40: 40 stays at least 30, then is capped to max(28, 50 -
            // 12) = 38.
            float rowH = ((RectTransform)template.transform).rect.height, boxH = Mathf.Max(30f, src.rect.height);
            if (rowH > 10f) { boxH = Mathf.Min(boxH, Mathf.Max(28f, rowH - 12f)); }
            r.sizeDelta = new Vector2(Mathf.Max(220f, src.rect.width), boxH);
            r.anchoredPosition = Vector2.zero;
            RhDropdownFit.Fit(dd, Mathf.Max(220f, src.rect.width), 500f);
            // Clamped so a stored index outside the options still selects a real entry.
            dd.SetValueWithoutNotify(Mathf.Clamp(CurI(row), 0, row.Options.Length - 1));
            dd.onValueChanged.AddListener(i =>
            {
                try
                {
                    StageI(row, i);
                    // Shows the value actually in effect. While a warning prompt is open, or after
                    // it's declined, the box goes back to the previous choice.
                    dd.SetValueWithoutNotify(CurI(row));
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
            });
            Syncs[c] = () => { int n = CurI(row); if (dd.value != n) dd.SetValueWithoutNotify(n); };
            RowTip(c, tipLike, row, dd);
            FitLabel(c);
            return c;
        }

        // A custom row: the row's own build fills a box the width of the game's settings rows, and the
        // row takes the height the build returns.
        private static GameObject CustomRow(RectTransform list, RhSettings.Row row)
        {
            var r = NewRow(list, "Custom", 790f, 10f);
            // Starts 10 high until the build reports its height.
            RectTransform box = new GameObject("Box", typeof(RectTransform)).transform as RectTransform;
            box.SetParent(r, false);
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(0f, 1f);
            box.anchoredPosition = new Vector2(-258f, 0f); // lined up with the labels' left edge
            box.sizeDelta = new Vector2(790f, 10f);
            float needed = 10f;
            // A throwing or missing build leaves the minimum height.
            try { needed = row.Build != null ? row.Build(box, 790f) : 10f; }
            catch (Exception e) { Plugin.Log.LogWarning("Settings in the Graphics tab, " + row.Title + ": " + e.Message); }
            // At least 10, plus 8 of margin. E.g. a build returning 120 gives 128, and a failed
            // one 18.
            needed = Mathf.Max(10f, needed) + 8f;
            r.sizeDelta = new Vector2(790f, needed);
            box.sizeDelta = new Vector2(790f, needed);
            if (!string.IsNullOrEmpty(row.Desc)) Tip(box.gameObject, tipLike, row);
            var le = r.GetComponent<LayoutElement>();
            le.preferredHeight = needed;
            le.minHeight = needed;
            return r.gameObject;
        }

        // Gives the copied label a fixed width, right-aligned, shrinking long titles to fit.
        private static void FitLabel(GameObject go)
        {
            var labTr = go.transform.Find("Label") as RectTransform;
            var lab = labTr != null ? labTr.GetComponent<TMP_Text>() : null;
            if (lab == null) return;
            var anchored = labTr.anchoredPosition;
            // With the pivot at the right edge, the width change grows leftward and keeps the
            // label's right edge in place.
            labTr.pivot = new Vector2(1f, labTr.pivot.y);
            labTr.sizeDelta = new Vector2(LabelW, labTr.sizeDelta.y);
            labTr.anchoredPosition = anchored;
            lab.alignment = TextAlignmentOptions.Right;
            lab.textWrappingMode = TextWrappingModes.NoWrap;
            lab.overflowMode = TextOverflowModes.Ellipsis;
            lab.enableAutoSizing = true;
            lab.fontSizeMax = lab.fontSize;
            // Autosizing shrinks to 70% but never below 9. E.g. 18 can drop to 12.6, and 12 only
            // to 9.
            lab.fontSizeMin = Mathf.Max(9f, lab.fontSize * 0.7f);
        }

        // Keeps the list's height equal to its visible rows, greys out a row whose setting is unavailable,
        // and keeps each control in line with its setting. It checks a few times a second.
        private class Live : MonoBehaviour
        {
            public VerticalLayoutGroup Layout;

            // (go, row) pairs so it can check .Active on each pass.
            public readonly List<(GameObject, RhSettings.Row)> Rows = new();

            private float next;
            private int lastActive = -1;

            /// <summary>
            /// Unscaled time keeps the checks running while the game is paused.
            /// </summary>
            private void Update()
            {
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + 0.25f;
                foreach (var (go, r) in Rows)
                {
                    if (go == null) continue;
                    bool on = true;
                    // A throwing Active check leaves the row enabled.
                    try { on = r.Active == null || r.Active(); }
                    catch (Exception e) { RhSafe.Swallowed(e); }
                    var cg = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
                    float a = on ? 1f : 0.4f; // an unavailable setting is shown greyed out, not removed
                    // Alpha and interactable are written only when availability changes.
                    if (cg.alpha != a) { cg.alpha = a; cg.interactable = on; }
                    if (Syncs.TryGetValue(go, out var sync)) { try { sync(); } catch (Exception e) { RhSafe.Swallowed(e); } }
                }
                Fit((RectTransform)transform);
            }

            public void Fit(RectTransform list)
            {
                // The heights of the list's active rows, plus their spacing and the layout's padding.
                int active = 0;
                // Spacing defaults to 8 when the tab's layout wasn't found.
                float h = 0f, sp = Layout != null ? Layout.spacing : 8f;
                for (int i = 0; i < list.childCount; i++)
                {
                    var ch = (RectTransform)list.GetChild(i);
                    if (!ch.gameObject.activeSelf) continue;
                    active++;
                    var le = ch.GetComponent<LayoutElement>();
                    // Each active row adds its height plus one spacing. E.g. 3 rows of 40, spacing
                    // 8, padding 10 + 10: 3 * 48 + 20 = 164.
                    h += (le != null && le.preferredHeight > 0f ? le.preferredHeight : ch.rect.height) + sp;
                }
                if (Layout != null) h += Layout.padding.top + Layout.padding.bottom;
                // lastActive starts at -1, so the first call always sizes the list. After that the
                // list is resized only when the row count changes or the height moves by 1 or
                // more, so it isn't rewritten on every pass.
                if (active == lastActive && Mathf.Abs(list.rect.height - h) < 1f) return;
                lastActive = active;
                list.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
            }
        }
    }
}
