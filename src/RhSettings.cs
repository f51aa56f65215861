using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace NorriDor;

/// <summary>
///   Registry of Settings pages plus a dozen row helpers, so each add-on adds its own page
///   without knowing how the tab is built (VanillaSettingsTab.cs).
///
///   A page can also show up inside a vanilla settings tab; where that is off or unusable
///   it shows on the BRAVILOR tab only. Add-ons do not care either way.
///
///   The helpers wrap ConfigEntries that are registered the usual way (Config.Bind with a
///   ConfigDescription that carries the hint text).
/// </summary>
public static class RhSettings
{
    public enum Kind { Section, Info, Toggle, Slider, Choice, Button, Field, Heading, Custom }

    private static readonly List<Page> pages = new List<Page>();

    private static List<Page> shown   = new List<Page>();
    private static int        shownFor = -1;  // which Version we have built `shown` for

    public static IReadOnlyList<Page> Pages
    {
        get
        {
            // The filtered list is cached and rebuilt only when Version changes. shownFor starts
            // at -1 and Version at 0, so the first read always builds it. Anything that should
            // change which pages show has to bump Version, or readers keep the old list.
            if (shownFor != Version)
            {
                // A page with no vanilla tab always shows here. A page with one shows here only
                // while vanilla tabs are unusable.
                shown    = pages.Where(p => p.VanillaTab == null || !VanillaTabsUsable).ToList();
                shownFor = Version;
            }
            return shown;
        }
    }

    /// Every page, wherever it is shown. For tooling; add-ons should use Pages.
    public static IReadOnlyList<Page> AllPages => pages;

    /// False when pages meant for a vanilla tab have to show on the BRAVILOR tab instead.
    /// Setting it bumps Version, as it changes which pages show.
    public static bool VanillaTabsUsable { get; internal set { field = value; Version++; } } = true;

    public static int Version { get; private set; }

    public static void RemovePage(string id)
    {
        // Version changes only when a page was actually removed, so removing an unknown id leaves
        // the cached list alone.
        if (pages.RemoveAll(p => p.Id == id) > 0) Version++;
    }

    public static Page AddPage(string id, string title, string group, int order = 100)
    {
        // AddPage runs at startup; re-adding a page (e.g. during a test) must replace it, not
        // pile a duplicate tab onto the panel.
        pages.RemoveAll(p => p.Id == id);
        // Order defaults to 100, and lower values sort first.
        var p = new Page { Id = id, Title = title, Group = group, Order = order };
        pages.Add(p);
        // Keep the same order in AllPages too, so a tool that reads it may use the index.
        pages.Sort((a, b) => a.Order.CompareTo(b.Order));
        Version++;
        return p;
    }

    /// The hint text registered with a ConfigEntry at bind time, or "" if it has none.
    internal static string Describe(ConfigEntryBase e) => e?.Description?.Description ?? "";

    /// <summary>Client-only settings stay visible to everyone; server settings only an admin can use.</summary>
    private static Func<bool> Gate(bool server, Func<bool> active)
        => server ? () => RhServer.IsAdmin && (active == null || active()) : active;

    /// <summary>
    ///   True when a change to this row may be applied. A server setting is only handed out by
    ///   an admin, so this guards against a client that is not one anyway.
    /// </summary>
    private static bool Allowed(bool server)
    {
        // Client rows always pass. For a server row, a non-admin gets a centre-screen message, and
        // the caller drops the change.
        if (!server || RhServer.IsAdmin) return true;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                                      "Only a server admin can change this");
        return false;
    }

    public class Page
    {
        public string Id, Title, Group;
        public int    Order;
        /// <summary>The vanilla tab this page also shows under. Null: BRAVILOR tab only.</summary>
        public string VanillaTab { get; private set; }
        /// <summary>Also show this page's rows in a vanilla settings tab.</summary>
        public Page ShowInVanillaTab(string tab) { VanillaTab = tab; Version++; return this; }

        public readonly List<Row> Rows = new List<Row>();

        /// <summary>
        /// Adding a row bumps Version as well, so the cached page list is rebuilt after rows
        /// change.
        /// </summary>
        public Row Add(Row r) { Rows.Add(r); Version++; return r; }

        public Row Slider(ConfigEntry<int> e, string title, string desc, int min, int max,
                          Func<float, string> fmt, Func<bool> active = null, bool indent = false)
        {
            bool server = RhServer.IsServerEntry(e);
            // Mathf.RoundToInt rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            return Add(new Row { Kind = Kind.Slider, Title = title, Desc = desc ?? RhSettings.Describe(e),
                Indent = indent, Server = server, Active = RhSettings.Gate(server, active),
                Min = min, Max = max, Fmt = fmt, Whole = true,
                GetF = () => e.Value,
                SetF = v => { if (Allowed(server)) e.Value = Mathf.RoundToInt(v); },
                IsDefault = () => e.Value == (int)e.DefaultValue,
                Reset = () => { if (Allowed(server)) e.Value = (int)e.DefaultValue; } });
        }

        public Row Section(string title) => Add(new Row { Kind = Kind.Section, Title = title });

        public Row Heading(string title) => Add(new Row { Kind = Kind.Heading, Title = title });

        /// <summary>
        ///   A button; clicking it only calls your action, nothing to apply. For things like
        ///   "Save now" or "Open the font folder" that no config entry covers.
        /// </summary>
        public Row Button(string title, string desc, string label, Action click)
            => Add(new Row { Kind = Kind.Button, Title = title, Desc = desc, ButtonText = label, Click = click });

        public Row Custom(string title, Func<RectTransform, float, float> build)
            => Custom(title, build, null);
        public Row Custom(string title, Func<RectTransform, float, float> build, string desc)
            => Add(new Row { Kind = Kind.Custom, Title = title, Build = build, Desc = desc });

        /// <summary>A line of text that changes while the page is open.</summary>
        public Row Info(Func<string> text)
            => Add(new Row { Kind = Kind.Info, Title = text(), DynamicTitle = text });

        /// <summary>A plain text line.</summary>
        public Row Info(string text) => Add(new Row { Kind = Kind.Info, Title = text });

        /// <summary>
        ///   Free-text setting: <paramref name="desc"/> is what shows on the row (defaults to the
        ///   entry's ConfigDescription). A <paramref name="maxLength"/> above 0 cuts longer text.
        ///   When the entry is server-synced only admins can use it (RhServer.IsServerEntry).
        /// </summary>
        public Row Field(ConfigEntry<string> e, string title, string desc = null,
                         Func<bool> active = null, bool indent = false, int maxLength = 0)
        {
            bool server = RhServer.IsServerEntry(e);
            return Add(new Row { Kind = Kind.Field, Title = title, Desc = desc ?? RhSettings.Describe(e),
                Indent = indent, Server = server, Active = RhSettings.Gate(server, active), TextEntry = e,
                MaxLength = maxLength,
                GetS = () => e.Value,
                SetS = v => { if (Allowed(server)) e.Value = (v != null && maxLength > 0 && v.Length > maxLength) ? v.Substring(0, maxLength) : (v ?? ""); },
                IsDefault = () => e.Value == (string)e.DefaultValue,
                Reset = () => { if (Allowed(server)) e.Value = (string)e.DefaultValue; } });
        }

        /// <summary>On/off row with hover hint.</summary>
        public Row Toggle(ConfigEntry<bool> e, string title, string desc = null,
                          Func<bool> active = null, bool indent = false)
        {
            bool server = RhServer.IsServerEntry(e);
            return Add(new Row { Kind = Kind.Toggle, Title = title, Desc = desc ?? RhSettings.Describe(e),
                Indent = indent, Server = server, Active = RhSettings.Gate(server, active),
                Get = () => e.Value, Set = v => { if (Allowed(server)) e.Value = v; },
                IsDefault = () => e.Value == (bool)e.DefaultValue,
                Reset = () => { if (Allowed(server)) e.Value = (bool)e.DefaultValue; } });
        }

        /// <summary>Continuous slider: <paramref name="desc"/> is the user hint, <paramref name="fmt"/> builds the right-hand value text.</summary>
        public Row Slider(ConfigEntry<float> e, string title, string desc, float min, float max,
                          Func<float, string> fmt, Func<bool> active = null, bool indent = false,
                          bool invert = false)
        {
            bool server = RhServer.IsServerEntry(e);
            return Add(new Row { Kind = Kind.Slider, Title = title, Desc = desc ?? RhSettings.Describe(e),
                Indent = indent, Server = server, Active = RhSettings.Gate(server, active),
                Min = min, Max = max, Fmt = fmt, Invert = invert,
                GetF = () => e.Value, SetF = v => { if (Allowed(server)) e.Value = (float)Math.Round(v, 2); /* two decimals */ },
                IsDefault = () => Mathf.Abs(e.Value - (float)e.DefaultValue) < 0.005f,
                Reset = () => { if (Allowed(server)) e.Value = (float)e.DefaultValue; } });
        }

        /// <summary>
        ///   Row with a hover hint and a list of the enum's values. Without <paramref name="name"/>
        ///   a value shows its enum name; without <paramref name="tip"/> values get no tips. Pass
        ///   <paramref name="show"/> to give out only some of the entry's values; if it lets none
        ///   through, all values are shown.
        /// </summary>
        public Row Choice<T>(ConfigEntry<T> e, string title, string desc,
                             Func<T, string> name = null, Func<T, string> tip = null,
                             Func<bool> active = null) where T : struct, Enum
            => Choice(e, title, desc, name, tip, active, null);
        public Row Choice<T>(ConfigEntry<T> e, string title, string desc,
                             Func<T, string> name, Func<T, string> tip,
                             Func<bool> active, Func<T, bool> show) where T : struct, Enum
        {
            bool server = RhServer.IsServerEntry(e);
            // If show rejects every value, the full enum list is used, so the row never has zero
            // options. Options, OptionTips and ChoiceValues are all built from this one array, so
            // index i means the same value in each.
            var values = (T[])Enum.GetValues(typeof(T));
            if (show != null)
            {
                var shownValues = Array.FindAll(values, v => show(v));
                if (shownValues.Length > 0) values = shownValues;
            }
            return Add(new Row { Kind = Kind.Choice, Title = title, Desc = desc ?? RhSettings.Describe(e),
                Server = server, Active = RhSettings.Gate(server, active),
                Options    = Array.ConvertAll(values, v => name != null ? name(v) : v.ToString()),
                OptionTips = tip != null ? Array.ConvertAll(values, v => tip(v)) : null,
                GetI = () => Array.IndexOf(values, e.Value),
                SetI = i => { if (Allowed(server)) e.Value = values[i]; },
                ChoiceValues = Array.ConvertAll(values, v => (object)v),
                IsDefault = () => e.Value.Equals(e.DefaultValue),
                Reset = () => { if (Allowed(server)) e.Value = (T)e.DefaultValue; } });
        }
    }

    public class Row
    {
        public Kind Kind;
        public string Title;
        public string Desc;
        public Func<string> DynamicTitle;
        public bool Indent;
        public bool Server;              // server-synced entry; only an admin may change it
        public Func<bool> Active;
        public Func<bool>        Get;
        public Action<bool>      Set;
        public Func<float>       GetF;
        public Action<float>     SetF;
        public float Min, Max;
        public bool  Whole, Invert;
        public Func<float, string> Fmt;
        public string[] Options, OptionTips;
        public Func<int>         GetI;
        public Action<int>       SetI;
        public string ButtonText;
        public Action Click;
        public ConfigEntryBase TextEntry;
        public Func<string> GetS;
        public Action<string>    SetS;
        public int               MaxLength;
        public Func<bool>   IsDefault;
        public Action       Reset;
        public Func<RectTransform, float, float> Build;
        public object[]  ChoiceValues;
        /// <summary>The setter as it was before HighEnd wrapped it: an admin's confirmed change goes through the plain one, not through the wrapper again.</summary>
        public Action<bool> RawSet;
        public Action<int>  RawSetI;
        /// <summary>Should turning this on get a warning? Null: always warn.</summary>
        public Func<object, bool> WarnValue;
        public string       WarnWhat, WarnNeeds;
        public bool         Warns;
        /// <summary>
        ///   Asks for confirmation (RhConfirm.HighEnd) before this row is turned on or, for a
        ///   choice, set to another value that <paramref name="value"/> accepts (any when null).
        /// </summary>
        public Row HighEnd(string what, string needs, Func<object, bool> value = null)
        {
            Warns = true; WarnWhat = what; WarnNeeds = needs; WarnValue = value;
            // RawSet and RawSetI keep the setters from before wrapping, so an admin's confirmed
            // change can be applied without asking again.
            RawSet = Set; RawSetI = SetI;
            if (Kind == Kind.Toggle && Set != null)
            {
                var inner = Set;
                Set = v =>
                {
                    // Only an off-to-on switch asks first. Turning off, or setting on while
                    // already on, applies at once. The confirmed action calls the unwrapped
                    // setter, so it never prompts twice.
                    if (v && !Get()) RhConfirm.HighEnd(what, needs, () => inner(true), null);
                    else inner(v);
                };
            }
            else if (Kind == Kind.Choice && SetI != null)
            {
                var inner = SetI; var vals = ChoiceValues;
                SetI = i =>
                {
                    // Picking the current index never asks. With a filter, only an in-range index
                    // whose value the filter accepts asks; any other index goes straight to the
                    // inner setter.
                    if (i != GetI() && (value == null || (vals != null && i >= 0 && i < vals.Length && value(vals[i]))))
                         RhConfirm.HighEnd(what, needs, () => inner(i), null);
                    else inner(i);
                };
            }
            return this;
        }
    }
}
