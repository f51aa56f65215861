using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Profiling;
using UnityEngine.UI;
using TMPro;

namespace NorriDor
{
  // "Get my log" and "Record lag": the bug-report and lag-diagnosis buttons on the Settings page's
  // Support section. Get my log packs the running BepInEx log, the mod list, the Bravilor config
  // files and a game-version / machine line into ONE zip in BepInEx/BravilorSupport, with the personal
  // parts taken out before it leaves memory (RhSanitize). Record lag is started and stopped by
  // RhLagRecorder.
  public static class RhSupport
  {
    // The Discord channels the two reports are meant for
    internal const string LagChannel = "#why-am-i-lagging";
    internal const string BugChannel = "#bug-reports";

    static RhSettings.Row lagRow;     // to flip the button's label between Start, Wait and Stop
    static TMP_Text lagLabel;
    static bool busy;                 // "Get my log" is working

    internal static string Folder => Path.Combine(Paths.BepInExRootPath, "BravilorSupport");

    // ---- the Settings page's Support section ----

    internal static void Rows(RhSettings.Page p)
    {
      p.Section("Support");
      p.Info("Having a problem? These save a file you can share on the Bravilor Discord. " +
             "Nothing is sent by itself, and personal details (your name, Steam ID, IP " +
             "addresses, character, world and server names) are taken out.");

      p.Button("Get my log",
        "Saves your log, mod list and Bravilor settings in one zip and opens its folder. " +
        "Post it in #bug-reports (Report a bug) on the Bravilor Discord.",
        "Get my log", () => GetLog());

      lagRow = p.Button("Record lag",
        "Start, play normally where the game stutters (a few minutes is plenty), then Stop. " +
        "It saves a report of what slows your game, mod by mod, and opens its folder. " +
        "Post it in #why-am-i-lagging on the Bravilor Discord for a full explanation. " +
        "Recording costs some fps while it runs and stops by itself after 10 minutes.",
        "Start", () => ToggleLag());
    }

    // ---- Get my log ----

    // "Get my log": the version lines and mod list are read on the main thread, the zip is written
    // in a background thread (a long session's log is large), and the result is shown back on the
    // main thread. The anonymizing gather and the clean pass are RhSanitize's.
    public static void GetLog()
    {
      // A click while a save is running is ignored. Busy is cleared only by the posted result.
      if (busy) return;
      busy = true;

      // Screen, SystemInfo, Application and the plugin list are read here on the main thread. The
      // worker only gets the finished strings.
      RhSanitize.Gather();
      string game = GameLine(), mods = ModList();
      string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
      var zip = Path.Combine(Folder, "Bravilor-log-" + stamp + ".zip");

      // Must exist before the worker posts its result, because Runner destroys itself when idle.
      // Busy staying true keeps it alive until that result has run.
      Runner.Ensure();
      ThreadPool.QueueUserWorkItem(_ =>
      {
        string error = null;
        try { WriteLogZip(zip, game, mods); }
        catch (Exception e) { error = e.Message; Plugin.Log.LogWarning("Get my log: " + e.Message); }

        Runner.Post(() =>
        {
          // Cleared before the popup, so a failed save also lets the button work again.
          busy = false;
          if (error != null) { Popup("Couldn't save your log", "Something went wrong while saving it:\n" + error); return; }
          Reveal(zip);
          Popup("Your log is saved",
            "<b>" + Path.GetFileName(zip) + "</b> is in the folder that just opened.\n\n" +
            "To report a bug, click <b>Report a bug</b> in <b>#bug-reports</b> on the Bravilor Discord and attach this file.\n\n" +
            "Personal details (your name, Steam ID, IP addresses, character, world and server names) were taken out.");
        });
      });
    }

    static void WriteLogZip(string zip, string game, string mods)
    {
      Directory.CreateDirectory(Folder);
      var root = Paths.BepInExRootPath;

      // Create overwrites an existing file. Busy keeps two saves from running at once.
      using (var fs = new FileStream(zip, FileMode.Create, FileAccess.Write))
      using (var z = new ZipArchive(fs, ZipArchiveMode.Create))
      {
        // The two BepInEx logs
        foreach (var name in new[] { "LogOutput.log", "LogOutput_full.log" })
        {
          var text = ReadShared(Path.Combine(root, name), 40 * 1024 * 1024);
          // A missing or unreadable file is skipped, and the zip still gets the other entries.
          if (text != null) Add(z, name, RhSanitize.Clean(text));
        }

        Add(z, "mods.txt", RhSanitize.Clean(mods));
        Add(z, "game.txt", RhSanitize.Clean(game));

        // The Bravilor settings (RhSanitize.Clean scrubs names and keys out)
        foreach (var f in Directory.GetFiles(Paths.ConfigPath, "welnelix.*.cfg"))
        {
          var text = ReadShared(f, 4 * 1024 * 1024);
          if (text != null) Add(z, "config/" + Path.GetFileName(f), RhSanitize.Clean(text));
        }
      }
    }

    static void Add(ZipArchive z, string name, string text)
    {
      // Disposing the writer closes the entry. In Create mode the archive writes one entry at a
      // time, so each must be closed before the next CreateEntry. The text is UTF-8 without a
      // byte-order mark.
      using (var sw = new StreamWriter(z.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
        sw.Write(text);
    }

    // Valheim is writing these files as we read them. The final bytes are what need reading,
    // so share the stream and keep only the most recent part of an enormous one
    internal static string ReadShared(string path, long maxBytes)
    {
      if (!File.Exists(path)) return null;
      try
      {
        // The game still holds these files open for writing. Without ReadWrite sharing the open
        // fails.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
          // Keeps only the last maxBytes of the file. A 50 MB log with a 40 MB cap skips 10 MB,
          // and the text then starts wherever that cut falls.
          long skip = Math.Max(0, fs.Length - maxBytes);
          fs.Seek(skip, SeekOrigin.Begin);
          using (var sr = new StreamReader(fs, Encoding.UTF8))
            return (skip > 0 ? $"(the first {skip / 1048576} MB were left out)\n" : "") + sr.ReadToEnd();
        }
      }
      catch (Exception e) { RhSafe.Swallowed(e); return null; }
    }

    // ---- the mod list ----

    // Every loaded plugin with its version, guid and dll, sorted by name
    internal static string ModList()
    {
      var sb = new StringBuilder();
      // Ordinal ignore-case, so the order doesn't depend on the player's culture.
      var list = Chainloader.PluginInfos.Values.OrderBy(p => p.Metadata.Name, StringComparer.OrdinalIgnoreCase).ToList();
      sb.AppendLine($"{list.Count} mods (BepInEx {typeof(Paths).Assembly.GetName().Version})");
      foreach (var p in list)
        sb.AppendLine($"{p.Metadata.Name} {p.Metadata.Version}   [{p.Metadata.GUID}]   {Path.GetFileName(p.Location ?? "")}");
      return sb.ToString();
    }

    internal static string GameLine()
    {
      var sb = new StringBuilder();
      sb.AppendLine($"Valheim {GameVersion()}  (Unity {Application.unityVersion}, network {NetworkVersion()})");
      sb.AppendLine($"Windows: {SystemInfo.operatingSystem}");
      // systemMemorySize is in MB, so 16303 prints as 16 GB.
      sb.AppendLine($"CPU: {SystemInfo.processorType} ({SystemInfo.processorCount} threads), RAM {SystemInfo.systemMemorySize / 1024f:0} GB");
      // graphicsMemorySize is also in MB, so 8192 prints as 8 GB.
      sb.AppendLine($"GPU: {SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsMemorySize / 1024f:0.#} GB, {SystemInfo.graphicsDeviceType})");
      sb.AppendLine($"Screen: {Screen.width}x{Screen.height} {Screen.fullScreenMode}, {Screen.currentResolution.refreshRateRatio.value:0} Hz");
      sb.AppendLine($"Date: {DateTime.Now:yyyy-MM-dd HH:mm}");
      return sb.ToString();
    }

    // ---- version strings (reflected; the members differ between Valheim builds) ----

    internal static string GameVersion()
    {
      try
      {
        var t = typeof(ZNet).Assembly.GetType("Version");
        var m = t?.GetMethod("GetVersionString", BindingFlags.Public | BindingFlags.Static);
        // Each parameter gets its declared default, or null when it has none.
        if (m != null) return m.Invoke(null, m.GetParameters().Select(x => x.HasDefaultValue ? x.DefaultValue : (object)null).ToArray()) as string ?? "?";
        // Otherwise the version is read from a CurrentVersion property, then a field.
        return t?.GetProperty("CurrentVersion")?.GetValue(null)?.ToString() ?? t?.GetField("CurrentVersion")?.GetValue(null)?.ToString() ?? "?";
      }
      catch (Exception e) { RhSafe.Swallowed(e); return "?"; }
    }

    static string NetworkVersion()
    {
      try
      {
        return typeof(ZNet).Assembly.GetType("Version")?.GetField("m_networkVersion")?.GetValue(null)?.ToString() ?? "?";
      }
      catch { return "?"; }
    }

    // ---- Record lag ----

    // The button's handler. EventSystem.currentSelectedGameObject is what was clicked; its label is
    // remembered so LagStateChanged can flip it too.
    public static void ToggleLag()
    {
      try
      {
        var go = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        var t = go != null ? go.GetComponentInChildren<TMP_Text>(true) : null;
        // Only a label already showing one of the three states is taken, so another selected
        // control's text is never rewritten.
        if (t != null && (t.text == "Start" || t.text == "Stop" || t.text == "Wait")) lagLabel = t;
      }
      catch (Exception e) { RhSafe.Swallowed(e); }

      if (RhLagRecorder.Active) RhLagRecorder.Stop();
      else RhLagRecorder.Start();
    }

    internal static void LagStateChanged()
    {
      // Busy is checked first, so Wait shows even while a recording is still active.
      string s = RhLagRecorder.Busy ? "Wait" : RhLagRecorder.Active ? "Stop" : "Start";
      if (lagRow != null) lagRow.ButtonText = s;
      if (lagLabel != null) lagLabel.text = s;
    }

    // ---- shared helpers ----

    // Show a file in Explorer with it selected; elsewhere open its folder. Failures are swallowed
    internal static void Reveal(string file)
    {
      try
      {
        // Explorer's /select opens the folder with the file highlighted. The quotes keep a path
        // with spaces whole.
        if (Application.platform == RuntimePlatform.WindowsPlayer)
          Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true });
        else
          Application.OpenURL("file://" + Path.GetDirectoryName(file));
      }
      catch (Exception e) { RhSafe.Swallowed(e); }
    }

    // The game's popup box, falling back to the in-world centre message; the text always goes to the log
    internal static void Popup(string header, string text)
    {
      try
      {
        if (UnifiedPopup.IsAvailable())
        { UnifiedPopup.Push(new WarningPopup(header, text, () => UnifiedPopup.Pop(), false)); return; }
      }
      catch (Exception e) { RhSafe.Swallowed(e); }
      if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, header);
      // Reached only when no popup was pushed. Tags and newlines are stripped to make one log
      // line.
      Plugin.Log.LogInfo(header + ": " + text.Replace("<b>", "").Replace("</b>", "").Replace("\n", " "));
    }

    // ---- the main-thread hop ----

    // A helper object that runs actions Posted from background threads on the main thread, and
    // destroys itself when no work remains and nothing is recording or saving.
    internal class Runner : MonoBehaviour
    {
      static Runner me;
      internal static void Ensure()
      {
        if (me != null) return;
        var go = new GameObject("NorriDor_Support");
        // Survives scene loads, so a save or recording spanning one still gets its posted actions
        // run.
        DontDestroyOnLoad(go);
        me = go.AddComponent<Runner>();
      }

      static readonly Queue<Action> todo = new Queue<Action>();
      internal static void Post(Action a) { lock (todo) todo.Enqueue(a); }

      void Update()
      {
        Action a;
        for (;;)
        {
          // Each action is taken under the lock but run outside it, so a background Post never
          // waits on a running action. Actions posted during the loop run in the same frame.
          lock (todo) { if (todo.Count == 0) break; a = todo.Dequeue(); }
          try { a(); } catch (Exception e) { RhSafe.Swallowed(e); }
        }

        // Nothing left to do and nothing writing: remove the GameObject
        if (!busy && !RhLagRecorder.Active && !RhLagRecorder.Busy)
          lock (todo) if (todo.Count == 0) { Destroy(gameObject); me = null; }
      }
    }

    // ---- the recorder's HUD badge ----

    // A small pill at the top of the screen that shows the text it is given. Its name carries the
    // NoBravilorTheme marker so the theme sweeps leave its components alone.
    internal class Badge
    {
      GameObject root;
      TextMeshProUGUI text;
      string shown;

      internal void Show(string s)
      {
        if (root == null) Build();
        // The same text is not reassigned, so calling Show every frame doesn't make TMP rebuild
        // its mesh each time.
        if (s != shown && text != null)
        {
          text.text = s;
          shown = s;
        }
      }

      internal void Hide()
      {
        // The pill's texture and sprite were made for this badge, and destroying the root leaves them.
        var made = root != null ? root.GetComponentInChildren<Image>(true)?.sprite : null;
        if (made != null) { UnityEngine.Object.Destroy(made.texture); UnityEngine.Object.Destroy(made); }
        if (root != null) UnityEngine.Object.Destroy(root);
        // Destroy only takes effect at the end of the frame. Clearing the fields now makes the
        // next Show build a fresh badge.
        root = null;
        text = null;
        shown = null;
      }

      void Build()
      {
        root = new GameObject("NorriDor_LagBadge " + RhTheme.NeverTag);
        UnityEngine.Object.DontDestroyOnLoad(root);

        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order is a signed 16-bit value. 31000 sits near its top, so the badge draws over
        // other overlay canvases.
        canvas.sortingOrder = 31000;

        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Scales by height only, against a 1080-line reference.
        scaler.matchWidthOrHeight = 1f;

        // Screen pixels per reference pixel, so the sprite's texture matches its drawn size. At
        // 1440 lines this is 1.33, giving a 693x45 texture with a 13 px corner.
        float ui = Screen.height / 1080f;
        var pill = new GameObject("Pill", typeof(RectTransform));
        pill.transform.SetParent(root.transform, false);
        var pr = (RectTransform)pill.transform;
        pr.pivot = new Vector2(0.5f, 1f);
        pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 1f);
        pr.sizeDelta = new Vector2(520f, 34f);
        pr.anchoredPosition = new Vector2(0f, -12f);
        var img = pill.AddComponent<Image>();
        img.raycastTarget = false;
        img.sprite = Rounded(Mathf.RoundToInt(520f * ui), Mathf.RoundToInt(34f * ui), Mathf.RoundToInt(10f * ui));
        var panel = RhTheme.Panel;
        // The theme's panel colour, with its alpha replaced by 0.88.
        img.color = new Color(panel.r, panel.g, panel.b, 0.88f);

        var go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(pill.transform, false);
        var tr = (RectTransform)go.transform;
        tr.anchorMin = Vector2.zero;
        tr.anchorMax = Vector2.one;
        tr.offsetMin = new Vector2(14f, 0f);
        tr.offsetMax = new Vector2(-14f, 0f);
        text = go.AddComponent<TextMeshProUGUI>();
        // Theme body font first, then any loaded font named Averia, then any loaded font. The
        // atlas check skips font assets that can't render. With none found, TMP's default stays.
        var font = RhTheme.BodyFont
          ?? Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(f => f != null && f.atlasTexture != null && f.name.Contains("Averia"))
          ?? Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(f => f != null && f.atlasTexture != null);
        if (font != null) text.font = font;
        text.fontSize = 18f;
        text.color = RhTheme.Text;
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;
        // Long text stays on one line and is cut with an ellipsis inside the 520-wide pill.
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Ellipsis;
      }

      // A white texture with rounded, anti-aliased corners
      static Sprite Rounded(int w, int h, int r)
      {
        // The radius is at most half the shorter side, so opposite corners never overlap. With h =
        // 34, r is at most 17.
        w = Mathf.Max(4, w); h = Mathf.Max(4, h); r = Mathf.Clamp(r, 1, Mathf.Min(w, h) / 2);
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++)
          for (int x = 0; x < w; x++)
          {
            // This is the nearest point of the rectangle inset by r. Pixels inside it get d = 0
            // and full alpha, so only corner pixels fade.
            float cx = Mathf.Clamp(x + 0.5f, r, w - r), cy = Mathf.Clamp(y + 0.5f, r, h - r);
            float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
            // The +0.5 gives a one-pixel soft edge: at d = r the alpha is half, about 127.
            byte a = (byte)(Mathf.Clamp01(r - d + 0.5f) * 255);
            px[y * w + x] = new Color32(255, 255, 255, a);
          }
        tex.SetPixels32(px);
        // No mipmaps, and the CPU copy is released, so the pixels can't be read or set again
        // afterwards.
        tex.Apply(false, true);
        return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
      }
    }
  }

  // ---------------------------------------------------------------------------
  // RhTheme: the look a theme mod publishes (colours and fonts), and which windows the theme
  // sweeps may or may not touch.
  public static class RhTheme
  {
    // Name markers: a root whose name holds ThemeTag is themed, one whose name holds NeverTag is left alone
    public const string ThemeTag = "[BravilorTheme]";
    public const string NeverTag = "[NoBravilorTheme]";

    // Whether a theme has published, and which look it named
    public static bool Present { get; private set; }
    public static Look Current { get; private set; } = Look.Bravilor;

    // Optional frame and stone colours; null means none was given
    public static Color? Frame { get; private set; }
    public static Color? Stone { get; private set; }

    // The published fonts
    public static TMP_FontAsset HeadingFont { get; private set; }
    public static TMP_FontAsset BodyFont { get; private set; }

    // Raised when a publish changes something
    public static event Action Changed;

    public enum Look { Bravilor, PathOfValheiman, EldenRing }

    // Ask for a window to be themed; this also takes it off the never list
    public static void ThemeMe(GameObject windowRoot)
    {
      // The list check keeps one entry per root. Never is a set, so NeverTouch needs no such
      // check.
      if (windowRoot == null || wanted.Contains(windowRoot)) return;
      wanted.Add(windowRoot);
      never.Remove(windowRoot);
    }

    // Ask for a window never to be themed; this also drops it from the wanted list
    public static void NeverTouch(GameObject root)
    {
      if (root == null) return;
      never.Add(root);
      wanted.Remove(root);
    }

    // Pruned lazily rather than hooked, because the roots are destroyed on many different schedules
    public static IReadOnlyList<GameObject> Wanted
    {
      get
      {
        // Unity's == treats destroyed objects as null, so this drops windows destroyed since the
        // last read.
        wanted.RemoveAll(g => g == null);
        return wanted;
      }
    }

    // True when this transform or any parent is on the never list or carries the NeverTag marker
    public static bool IsNever(Transform t)
    {
      for (var x = t; x != null; x = x.parent)
      {
        // Ordinal, case-sensitive substring match. A marker on any ancestor covers the whole
        // subtree.
        if (never.Contains(x.gameObject) || x.name.IndexOf(NeverTag, StringComparison.Ordinal) >= 0) return true;
      }
      return false;
    }

    public static bool IsTagged(Transform t) => t != null && t.name.IndexOf(ThemeTag, StringComparison.Ordinal) >= 0;

    // Colours and fonts together. Text, muted and panel colours only count as a change for the
    // PathOfValheiman look
    public static void Publish(Look look, Color gold, Color text, Color muted, Color panel,
      TMP_FontAsset heading, TMP_FontAsset body)
    {
      // The new values are stored even when they don't count as a change. Text, Muted or Panel
      // under another look update without raising Changed.
      bool changed = !Present || look != Current || heading != HeadingFont || body != BodyFont ||
        gold != Gold ||
        (look == Look.PathOfValheiman && (text != Text || muted != Muted || panel != Panel));
      Present = true;
      Current = look;
      Gold = gold; Text = text; Muted = muted; Panel = panel;
      HeadingFont = heading;
      BodyFont = body;
      if (changed) Raise();
    }

    // The optional frame and stone colours; Changed is raised only once a theme is present
    public static void PublishColors(Color? frame, Color? stone)
    {
      // Before any Publish, the colours are stored without raising Changed.
      bool changed = Present && (frame != Frame || stone != Stone);
      Frame = frame;
      Stone = stone;
      if (changed) Raise();
    }

    static void Raise()
    {
      // Each listener is called on its own, so one that throws doesn't stop the rest. With no
      // listeners the list is empty.
      foreach (Action a in Changed?.GetInvocationList() ?? new Delegate[0])
      {
        try { a(); }
        catch (Exception e) { UnityEngine.Debug.LogWarning("[NorriDor] RhTheme.Changed listener: " + e.Message); }
      }
    }

    // The colours in use until a theme publishes its own
    public static Color Gold { get; private set; } = new Color(0.94f, 0.77f, 0.42f);
    public static Color Text { get; private set; } = new Color(0.86f, 0.84f, 0.8f);
    public static Color Muted { get; private set; } = new Color(0.6f, 0.58f, 0.54f);
    public static Color Panel { get; private set; } = new Color(0.07f, 0.08f, 0.1f, 0.95f);

    static readonly List<GameObject> wanted = new List<GameObject>();
    static readonly HashSet<GameObject> never = new HashSet<GameObject>();
  }
}
