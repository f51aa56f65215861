using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

// The Bravilor mods' boot output: a banner when the core starts and, once loading is done, a summary that names each of our
// mods and says in plain words whether it loaded, with the number of errors it logged. The block is printed in colour when
// BepInEx's console is live, and written to the log files either way.
namespace NorriDor {
  public static class RhLog {
    static readonly Stopwatch Clock = new Stopwatch();
    static readonly Dictionary<string, string> Notes = new Dictionary<string, string>();

    // A short note shown beside a mod's line in the summary, keyed by the mod's GUID.
    public static void Note(string guid, string note) { if (!string.IsNullOrEmpty(guid)) Notes[guid] = note; }

    // BepInEx's console colour control, found by reflection.
    static readonly Type ConsoleManagerType = typeof(Paths).Assembly.GetType("BepInEx.ConsoleManager");
    /// <summary>
    /// Null when BepInEx lacks the method; Write then falls back to one plain log entry.
    /// </summary>
    static readonly MethodInfo SetColour = ConsoleManagerType?.GetMethod("SetConsoleColor", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

    class ErrorCounter : ILogListener {
      public readonly Dictionary<string, int> Errors = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      public void LogEvent(object sender, LogEventArgs e) {
        // Only errors and fatals count, keyed by log source name; ErrorsOf looks them up by the
        // plugin's Metadata.Name, ignoring case.
        if ((e.Level & (LogLevel.Error | LogLevel.Fatal)) == 0 || e.Source == null) return;
        int n; Errors.TryGetValue(e.Source.SourceName, out n); Errors[e.Source.SourceName] = n + 1;
      }
      public void Dispose() { }
    }
    static ErrorCounter counter;
    /// <summary>
    /// Zero until Banner has created the counter.
    /// </summary>
    internal static int ErrorsOf(PluginInfo p) { int n; return counter != null && counter.Errors.TryGetValue(p.Metadata.Name, out n) ? n : 0; }

    class Line : List<(string text, ConsoleColor col)> {
      public Line Add(string text, ConsoleColor colour) { Add((text, colour)); return this; }
      /// <summary>
      /// Counts characters, so each box-drawing or diamond character counts as one column when
      /// centring.
      /// </summary>
      public int Length { get { return this.Sum(s => s.text.Length); } }
    }

    const int Width = 72;

    static Line Rule() { return new Line().Add("  " + new string('━', Width), ConsoleColor.DarkYellow); }
    static Line Blank() { return new Line(); }
    static Line Centre(Line l) {
      // The extra 2 matches the indent of Rule. Example: a 22-character line gets (72 - 22) / 2 +
      // 2 = 27 spaces. A line wider than 72 still gets 2.
      int pad = Math.Max(0, (Width - l.Length) / 2) + 2;
      Line o = new Line().Add(new string(' ', pad), ConsoleColor.Gray);
      o.AddRange(l);
      return o;
    }

    // A static member of BepInEx's ConsoleManager, read whether it is a property or a field.
    static object Static(string name) {
      PropertyInfo p = ConsoleManagerType?.GetProperty(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
      if (p != null) return p.GetValue(null, null);
      FieldInfo f = ConsoleManagerType?.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
      return f?.GetValue(null);
    }
    /// <summary>
    /// Null unless ConsoleActive reads as true, which sends Write down the plain path.
    /// </summary>
    static TextWriter ConsoleOut() { return Static("ConsoleActive") is bool a && a ? Static("ConsoleStream") as TextWriter : null; }
    static void Colour(ConsoleColor c) { try { SetColour?.Invoke(null, new object[] { c }); } catch (Exception e) { RhSafe.Swallowed(e); } }

    // Writes the block once to the log files, with the clean-log filter bypassed, and once in colour to the console.
    // Without a live console the block goes out as one ordinary log entry instead.
    static void Write(List<Line> lines, LogLevel level) {
      StringBuilder plain = new StringBuilder();
      // Each line starts with a newline so the block begins below the log header, and TrimEnd
      // drops the padding spaces from the files.
      foreach (Line l in lines) plain.Append('\n').Append(string.Concat(l.Select(s => s.text)).TrimEnd());
      TextWriter cw = null;
      try { cw = ConsoleOut(); } catch (Exception e) { RhSafe.Swallowed(e); }
      if (cw == null || SetColour == null) {  // no live colour stream: one plain entry through BepInEx, kept whole by the filter
        RhLogFilter.Bypass = true;
        try { Plugin.Log.Log(level, plain.ToString()); } finally { RhLogFilter.Bypass = false; }
        return;
      }
      LogEventArgs ev = new LogEventArgs(plain.ToString(), level, Plugin.Log);
      // The block goes straight to the disk listeners rather than through the logger, so the
      // console gets only the coloured copy. Bypass makes the clean filter keep it whole.
      RhLogFilter.Bypass = true;
      foreach (ILogListener li in RhLogFilter.DiskTargets) try { li.LogEvent(null, ev); } catch (Exception e) { RhSafe.Swallowed(e); }
      RhLogFilter.Bypass = false;
      try {
        foreach (Line l in lines) {
          // The colour is set before every segment, because each segment carries its own.
          foreach (var s in l) { Colour(s.col); cw.Write(s.text); }
          cw.Write(Environment.NewLine);
        }
        cw.Flush();
      } catch (Exception e) { RhSafe.Swallowed(e); } finally { Colour(ConsoleColor.Gray); }
    }

    // Writes the opening block and starts counting errors; the summary follows when the host's Summary component starts.
    internal static void Banner(GameObject host) {
      // Times the span from the banner to the summary, shown in the footer as seconds with one
      // decimal.
      Clock.Start();
      // Registered before the other mods load, so the errors they log while loading are counted.
      counter = new ErrorCounter(); BepInEx.Logging.Logger.Listeners.Add(counter);
      Write(new List<Line> {
        Blank(), Rule(), Blank(),
        Centre(new Line().Add("R  U  N  E  H  E  I  M", ConsoleColor.Yellow)),
        Blank(),
        Centre(new Line().Add(Plugin.ModName + " " + Plugin.Version, ConsoleColor.Gray)),
        Centre(new Line().Add("loading the Bravilor mods ...", ConsoleColor.DarkGray)),
        Rule(), Blank(),
      }, LogLevel.Info);
      // Unity calls Start later rather than inside AddComponent, which is what puts the summary
      // after this call.
      host.AddComponent<Summary>();
    }

    static bool summarised;

    class Summary : MonoBehaviour {
      /// <summary>
      /// The flag lets only the first Summary print, however many hosts get one.
      /// </summary>
      void Start() { if (summarised) return; summarised = true; try { WriteSummary(); } catch (Exception e) { Plugin.Log.LogWarning("Bravilor summary: " + e.Message); } }
    }

    static void WriteSummary() {
      Clock.Stop();
      // Unhooked so errors logged after the summary are not counted; the counts stay readable for
      // ErrorsOf.
      if (counter != null) BepInEx.Logging.Logger.Listeners.Remove(counter);
      // Only plugins whose GUID starts with "welnelix." are listed, the core first and the rest by
      // name.
      List<PluginInfo> mine = Chainloader.PluginInfos.Values
        .Where(p => p.Metadata.GUID.StartsWith("welnelix.", StringComparison.OrdinalIgnoreCase))
        .OrderBy(p => p.Metadata.GUID == Plugin.Guid ? 0 : 1).ThenBy(p => p.Metadata.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();
      // Example: a longest name of 30 characters gives a 32-column name field. The field is never
      // narrower than 26, even with no mods.
      int width = Math.Max(26, mine.Select(p => p.Metadata.Name.Length).DefaultIfEmpty(0).Max() + 2);
      int failed = 0;
      List<Line> lines = new List<Line> {
        Blank(),
        Centre(new Line().Add("◊  ", ConsoleColor.DarkYellow).Add("the Bravilor mods", ConsoleColor.White).Add("  ◊", ConsoleColor.DarkYellow)),
        Blank(),
      };
      foreach (PluginInfo p in mine) {
        // A null Instance means the plugin was never created. A single logged error also marks the
        // mod as faltered.
        int errs = ErrorsOf(p); bool dead = p.Instance == null; bool bad = dead || errs > 0;
        if (bad) failed++;
        Line o = new Line().Add("           ", ConsoleColor.Gray)
          .Add(p.Metadata.Name.PadRight(width), bad ? ConsoleColor.Red : ConsoleColor.Gray)
          .Add(p.Metadata.Version.ToString().PadRight(10), ConsoleColor.DarkYellow);
        // Notes appear only beside mods that loaded with no errors.
        if (dead) o.Add("faltered: did not load", ConsoleColor.Red);
        else if (errs > 0) o.Add($"faltered: {errs} error{(errs == 1 ? "" : "s")} while loading", ConsoleColor.Red);
        else { string n; if (Notes.TryGetValue(p.Metadata.GUID, out n) && !string.IsNullOrEmpty(n)) o.Add(n, ConsoleColor.DarkCyan); }
        lines.Add(o);
      }
      if (mine.Count == 0) lines.Add(Centre(new Line().Add("(no Bravilor mods found)", ConsoleColor.DarkGray)));
      Line foot = new Line().Add($"{mine.Count} mod{(mine.Count == 1 ? "" : "s")}  ·  ", ConsoleColor.DarkGray);
      if (failed > 0) foot.Add($"{failed} faltered", ConsoleColor.Red).Add("  ·  ", ConsoleColor.DarkGray);
      foot.Add($"{Chainloader.PluginInfos.Count} plugins  ·  {Clock.Elapsed.TotalSeconds:0.0} s", ConsoleColor.DarkGray);
      lines.AddRange(new[] {
        Blank(), Rule(), Blank(),
        Centre(new Line().Add("R U N E H E I M     L O A D E D", failed == 0 ? ConsoleColor.Yellow : ConsoleColor.Red)),
        Blank(), Centre(foot), Rule(), Blank(),
      });
      Write(lines, failed == 0 ? LogLevel.Info : LogLevel.Warning);
    }
  }

  // On: LogOutput.log is the cut-down one: warnings and errors, the lines that say a mod was loaded, and the Bravilor block,
  // with repeats collapsed. Off: the file is as BepInEx writes it, everything in it. The uncut log is kept either way in
  // LogOutput_full.log.
  public static class RhLogFilter {
    public static BepInEx.Configuration.ConfigEntry<bool> Cleanup;
    /// <summary>
    /// Counts as on until Install has bound the setting.
    /// </summary>
    static bool On { get { return Cleanup == null || Cleanup.Value; } }
    /// <summary>
    /// Per thread: lines logged at the same moment from other threads are still filtered.
    /// </summary>
    [ThreadStatic] internal static bool Bypass;     // our own writes, kept whole

    // Warnings known to be harmless, left out of the clean copy.
    static readonly string[] Harmless = { "Could not load file or assembly", "ReflectionTypeLoadException",
      "AccessTools.TypeByName: Could not find type", "AccessTools.GetTypesFromAssembly", "Fallback handler could not load library",
      "Could not find any type named" };

    // Localization noise, often one line per missing word; kept in the full copy and left out of the clean one.
    static readonly string[] Localisation = { "locali", "translation", "language file", "missing token", "no translation", "untranslated" };

    static readonly List<ILogListener> targets = new List<ILogListener>();
    internal static IEnumerable<ILogListener> DiskTargets { get {
      // Before Install, our writes go to BepInEx's own disk listeners.
      return targets.Count > 0 ? targets : BepInEx.Logging.Logger.Listeners.OfType<DiskLogListener>().Cast<ILogListener>();
    } }
    /// <summary>
    /// Matches endings such as "loaded", "initialised ok" or "started successfully!".
    /// </summary>
    static readonly Regex ModLoaded = new Regex(@"\b(loaded|initiali[sz]ed|started)( successfully| ok)?\s*[.!]*\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Groups are level, source and message. Example: "[Warning:  Foo] bar" gives "Warning", "Foo"
    /// and "bar".
    /// </summary>
    static readonly Regex Header = new Regex(@"^\[(\w+)\s*:\s*(.*?)\]\s?(.*)$", RegexOptions.Compiled);

    // Reads a log written in BepInEx's [Level:Source] format and keeps only the entries Keep accepts.
    static string CleanText(string text) {
      StringBuilder o = new StringBuilder();
      string[] lines = text.Replace("\r\n", "\n").Split('\n');
      for (int i = 0; i < lines.Length;) {
        Match m = Header.Match(lines[i]); int e = i + 1;
        while (e < lines.Length && !Header.IsMatch(lines[e])) e++;
        // Lines before the first header are dropped.
        if (!m.Success) { i = e; continue; }
        StringBuilder data = new StringBuilder(m.Groups[3].Value);
        for (int k = i + 1; k < e; k++) data.Append('\n').Append(lines[k]);
        LogLevel level;
        if (!Enum.TryParse(m.Groups[1].Value, true, out level)) level = LogLevel.Info;
        string d = data.ToString().TrimEnd('\n', ' ');
        if (Keep(level, m.Groups[2].Value.Trim(), d))
          for (int k = i; k < e; k++) if (k < e - 1 || lines[k].Length > 0 || k == i) o.Append(lines[k]).Append(Environment.NewLine);
        i = e;
      }
      return o.ToString();
    }

    internal static void Rows() {
      RhSettings.Page p = RhSettings.AddPage("rc_core", "NorriDor", "Mods", 50);
      p.Section("Log");
      p.Toggle(Cleanup, "Clean log", "LogOutput.log keeps only warnings, errors and mod-loaded lines, for every mod. Off: everything. The full log is always in LogOutput_full.log.");
      RhSupport.Rows(p);
      RhSettings.Page pc = RhSettings.AddPage("rc_controller", "Controller", "Mods", 49);
      RhPad.KindRows(pc);
      RhPad.WorldHintRows(pc);
    }

    // The filter sits in front of the disk listener, so it changes the file without changing the log: whatever is not kept
    // here was still logged and still reached every other listener, including the full copy.
    internal static void Install(BepInEx.Configuration.ConfigFile cfg) {
      Cleanup = cfg.Bind("Log", "Clean log", false,
        "On: LogOutput.log keeps only warnings, errors and mod-loaded lines, for every mod " +
        "(known harmless type-scan and localization warnings left out, repeats collapsed). " +
        "Off: everything, as BepInEx writes it. The full log is always in LogOutput_full.log.");
      try {
        DiskLogListener disk = BepInEx.Logging.Logger.Listeners.OfType<DiskLogListener>().FirstOrDefault();
        if (disk == null) return;
        LogLevel level = disk.DisplayedLogLevel;
        string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        string full = Path.Combine(Paths.BepInExRootPath, "LogOutput_full.log");
        string kept = null;
        if (On) {
          // Flushed before the file is read, so buffered boot lines are in both copies.
          try { disk.LogWriter?.Flush(); } catch (Exception e) { RhSafe.Swallowed(e); }
          BepInEx.Logging.Logger.Listeners.Remove(disk);
          try { disk.Dispose(); } catch (Exception e) { RhSafe.Swallowed(e); }  // releases the file, leaving it on disk
          try { kept = File.ReadAllText(path); } catch { }  // absent on a fresh install
          if (kept != null) {
            // The full copy is written before the cleaned text overwrites LogOutput.log.
            try { File.WriteAllText(full, kept); } catch (Exception e) { RhSafe.Swallowed(e); }
            try { File.WriteAllText(path, CleanText(kept)); } catch (Exception e) { RhSafe.Swallowed(e); }
          }
          disk = new DiskLogListener("LogOutput.log", level, true, true);             // appends to the cleaned copy
        } else {
          BepInEx.Logging.Logger.Listeners.Remove(disk);             // off: the same listener goes back in behind the filter
          // The boot lines so far are copied too, so the full log lacks none of them.
          try { disk.LogWriter?.Flush(); if ((kept = RhSupport.ReadShared(path, long.MaxValue)) != null) File.WriteAllText(full, kept); }
          catch (Exception e) { RhSafe.Swallowed(e); }
        }
        Filtered f = new Filtered(disk);
        BepInEx.Logging.Logger.Listeners.Add(f);
        DiskLogListener fullLog = new DiskLogListener("LogOutput_full.log", level, kept != null, true);  // appends to the copied boot when there was one
        BepInEx.Logging.Logger.Listeners.Add(fullLog);
        // DiskTargets then reaches both the filtered file and the full one.
        targets.Add(f); targets.Add(fullLog);
      } catch (Exception e) { Plugin.Log.LogWarning("Log cleanup could not start: " + e.Message); }
    }

    // True keeps the line for LogOutput.log. Everything is kept when the cleanup is off or for our own writes. Otherwise errors,
    // fatals and the Bravilor block always; warnings unless known harmless or localization noise; and of the rest only the
    // loader's own lines and short single-line "loaded" messages that are not from Unity's log.
    static bool Keep(LogEventArgs e) {
      if (!On || Bypass) return true;
      return Keep(e.Level, e.Source?.SourceName ?? "", e.Data?.ToString() ?? "");
    }
    static bool Keep(LogLevel level, string source, string text) {
      if ((level & (LogLevel.Error | LogLevel.Fatal)) != 0) return true;
      // Matched on the banner's letters so the banner is also kept when CleanText re-reads an
      // earlier boot, where Bypass does not apply.
      if (source == "NorriDor" && text.IndexOf("R  U  N  E  H  E  I  M", StringComparison.Ordinal) >= 0) return true;
      if ((level & LogLevel.Warning) != 0)
        return !Harmless.Any(h => text.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0)
            && !Localisation.Any(k => text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
      // Localization noise is dropped at every level below warning too.
      if (Localisation.Any(k => text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)) return false;
      if (text.StartsWith("Loading [", StringComparison.Ordinal)
       || text.StartsWith("Chainloader startup complete", StringComparison.Ordinal)
       || text.EndsWith("plugins to load", StringComparison.Ordinal)) return true;
      // Only single-line messages shorter than 160 characters can qualify.
      return source != "Unity Log" && text.Length < 160 && text.IndexOf('\n') < 0 && ModLoaded.IsMatch(text);
    }

    sealed class Filtered : ILogListener {
      readonly ILogListener inner;
      string last = "";
      int repeats;
      LogEventArgs lastArgs;
      public Filtered(ILogListener inner) { this.inner = inner; }
      public void LogEvent(object sender, LogEventArgs e) {
        try {
          if (!RhLogFilter.Keep(e)) return;
          string sig = e.Source?.SourceName + "|" + e.Level + "|" + e.Data?.ToString();
          // Repeats collapse only while cleanup is on: the first is written and the rest are
          // counted.
          if (RhLogFilter.On && sig == last) { repeats++; return; }
          // Any pending repeat count is written before the next different line.
          Flush();
          last = sig; lastArgs = e;
          inner.LogEvent(sender, e);      // always sees the logger's own args: repeat notices below are ours, for the clean copy only
        } catch { try { inner.LogEvent(sender, e); } catch (Exception z) { RhSafe.Swallowed(z); } }  // never lose a line to a filter bug
      }
      void Flush() {
        // The notice bypasses Keep and carries the repeated line's level and source.
        if (repeats > 0 && lastArgs != null) inner.LogEvent(null, new LogEventArgs($"(the line above repeated {repeats}×)", lastArgs.Level, lastArgs.Source));
        repeats = 0;
      }
      /// <summary>
      /// A pending repeat count is written before the inner listener is closed.
      /// </summary>
      public void Dispose() { try { Flush(); } catch (Exception e) { RhSafe.Swallowed(e); } ((IDisposable)inner).Dispose(); }
    }
  }
}
