using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;

namespace NorriDor
{
    /// <summary>
    /// "What is making my game lag, and which mod?" (v1.7.0).
    ///
    /// It times every mod method that runs once per frame - the same functions the in-game
    /// "Watch your fps" / "Watch your stutters" checks consider - plus the big trackers:
    /// garbage made each frame, zones loading, objects appearing and disappearing, shaders
    /// compiling (new effects the first time they're used), and the graphics card being the
    /// limit. At the end you get one plain-language summary in the same Support popup, and
    /// a file listing everything, per mod, ready to send to us in Discord.
    /// </summary>
    // Before any mod's Update, so each frame's measurement covers all of their work.
    [DefaultExecutionOrder(-32000)]
    internal class RhLagRecorder : MonoBehaviour
    {
        static RhLagRecorder me;
        internal static bool Active => me != null && (me.phase == Phase.Finding || me.phase == Phase.Patching || me.phase == Phase.Recording);
        internal static bool Busy => me != null && me.phase == Phase.Unpatching;

        enum Phase { Finding, Patching, Recording, Unpatching }
        Phase phase = Phase.Finding;

        // One entry per method we time, and a cap so patching can't get slow (it costs load time).
        internal const int Cap = 4000;
        const float MaxSeconds = 600f;       // stop by itself after 10 minutes
        const float PatchBudgetMs = 4f;      // patching / unpatching time per frame

        internal class Mod
        {
            public string Name, Version;
            public double Ms, FrameMs, WorstMs;     // WorstMs: longest single call, and what it was
            public string WorstWhat;
            public long Calls;                      // calls timed
            public long Bytes;                      // managed bytes allocated there
            public int Slow;                        // calls of 15 ms or longer
            public bool Library;
            public string Label => Library ? Name : Name + " " + Version;
        }
        internal class Timed
        {
            public Mod Mod;
            public string What;
            public double Ms, Worst;
            public long Calls;
            public long Bytes;
        }
        static readonly Dictionary<MethodBase, Timed> timed = new();
        static readonly List<Mod> mods = new();

        // ---- Patching, in slices ----
        readonly List<MethodBase> patched = new();
        List<KeyValuePair<MethodBase, Timed>> toPatch;
        int patchAt, patchedOk, patchedBad, skippedCap;
        Harmony harmony;
        const string HarmonyId = "welnelix.norridor.lagrecorder";
        StreamWriter nowWriter;

        // ---- Recording ----
        static volatile bool on;
        static int mainThread;
        float[] frames = new float[200_000];   // ~55 minutes at 60 fps; more is ignored
        int nFrames;
        readonly float[] ring = new float[120], sorted = new float[120];
        int ringN, ringI, sinceMedian;
        float median = 16.7f;
        int lastGc;
        float startTime, lastBadge;
        string startedAt;
        string reason;
        int hitches;
        float worstFrame;

        bool inWorld;
        long heapStart, heapPeak, unityStart, unityPeak;
        int gcStart;
        double waitGpuMs, mainMs;             // waiting for the graphics card / main thread
        int gpuFrames;

        // Per mod per "cause" of a stutter, so we can say which mod was busy and why.
        readonly Dictionary<string, Cause> causes = new();
        class Cause
        {
            public string Name, Plain;
            public int Count;
            public double Ms, Worst;
            public readonly Dictionary<string, int> Mods = new();
        }

        // Counters read each frame. Sampled every frame already - these are cheap.
        static readonly (ProfilerCategory, string)[] Counters = {
            (ProfilerCategory.Internal, "Main Thread"),
            (ProfilerCategory.Render, "Gfx.WaitForPresentOnGfxThread"),
            (ProfilerCategory.Physics, "Physics.Processing"), (ProfilerCategory.Physics, "Physics.Simulate"),
            (ProfilerCategory.Loading, "Loading.ReadObject"), (ProfilerCategory.Loading, "Loading.AwakeFromLoad"),
            (ProfilerCategory.Render, "Shader.CreateGPUProgram"), (ProfilerCategory.Render, "Shader.Parse"),
            (ProfilerCategory.Animation, "Animator.Update"), (ProfilerCategory.Gui, "Canvas.BuildBatch"),
            (ProfilerCategory.Gui, "UI.Layout"), (ProfilerCategory.Scripts, "Instantiate"),
        };
        (string Name, ProfilerRecorder Rec)[] recs = Array.Empty<(string, ProfilerRecorder)>();
        static int zones, created, destroyed;

        readonly RhSupport.Badge badge = new RhSupport.Badge();

        // ---------------------------------------------------------------- Start / stop

        internal static void Start()
        {
            if (me != null) return;
            var go = new GameObject("NorriDor_LagRecorder");
            UnityEngine.Object.DontDestroyOnLoad(go);
            me = go.AddComponent<RhLagRecorder>();
            me.Begin();
            RhSupport.LagStateChanged();
        }

        internal static void Stop()
        {
            if (me != null && Active) me.Finish("you pressed Stop");
        }

        bool searching;     // the background search has not handed back yet

        void Begin()
        {
            phase = Phase.Finding;
            startedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            mainThread = Thread.CurrentThread.ManagedThreadId;
            inWorld = Player.m_localPlayer != null;
            harmony = new Harmony(HarmonyId);
            LoadSkips();
            timed.Clear();
            mods.Clear();
            badge.Show("Recording lag: getting ready...");

            // Walking every method of every mod can take a few seconds on a big mod list,
            // so it runs on another thread, and what it found comes back as a queue.
            var plugins = Chainloader.PluginInfos.Values.Where(p => p.Instance != null).ToList();
            // Find runs on a pool thread. It adds to mods under a lock while the main thread's
            // Update returns early during Finding.
            searching = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                List<KeyValuePair<MethodBase, Timed>> found;
                try { found = Find(plugins); }
                catch (Exception ex) { Plugin.Log.LogWarning("Record lag: couldn't list the mods' methods: " + ex.Message); found = new(); }
                RhSupport.Runner.Post(() =>
                {
                    searching = false;
                    // A stale result is dropped. That happens if this recorder was stopped, or
                    // replaced by a new one, before the background search finished.
                    if (me != this || phase != Phase.Finding) return;
                    toPatch = found;
                    phase = Phase.Patching;
                });
            });
            RhSupport.Runner.Ensure();
        }

        /// <summary>
        /// What to time: methods that run once per frame, in the mods' own code and in
        /// anything they patch into the game (a mod's Harmony patch on someone else's
        /// Update runs once per frame too).
        /// </summary>
        static List<KeyValuePair<MethodBase, Timed>> Find(List<BepInEx.PluginInfo> plugins)
        {
            bool Skip(Assembly a)
            {
                var asmName = a.GetName().Name;
                return asmName.StartsWith("BepInEx") || asmName.StartsWith("0Harmony") || asmName.StartsWith("Mono") || asmName.StartsWith("HarmonyX")
                    || asmName.StartsWith("Unity") || asmName.StartsWith("System") || asmName.StartsWith("assembly_");
            }
            var byAsm = new Dictionary<Assembly, Mod>();
            var byGuid = new Dictionary<string, Mod>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in plugins)
            {
                var asm = p.Instance.GetType().Assembly;
                var m = new Mod { Name = p.Metadata.Name, Version = p.Metadata.Version.ToString() };
                // Several plugins in one assembly share one Mod, named after the first plugin
                // seen. Every plugin's GUID still maps to that shared entry.
                if (!byAsm.ContainsKey(asm)) { byAsm[asm] = m; lock (mods) mods.Add(m); }
                byGuid[p.Metadata.GUID] = byAsm[asm];
            }

            var self = typeof(RhLagRecorder).Assembly;
            whole.Clear();     // decisions depend on which assemblies are loaded now, not later

            var ownMethods = new List<KeyValuePair<MethodBase, Timed>>();
            var patchMethods = new List<KeyValuePair<MethodBase, Timed>>();
            var seen = new HashSet<MethodBase>();

            Mod ModOf(Assembly a)
            {
                if (a == null || a.IsDynamic) return null;
                if (byAsm.TryGetValue(a, out var m)) return m;
                // A library some mod ships (Jotunn, BepInEx's utilities): its name, but the mod's version.
                string loc = "";
                try { loc = a.Location ?? ""; } catch { }
                // Only assemblies loaded from a plugins folder count as mod libraries. Any other
                // assembly gets null and is never timed.
                if (loc.IndexOf(Path.DirectorySeparatorChar + "plugins" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) < 0) return null;
                m = new Mod { Name = a.GetName().Name + " (library)", Version = a.GetName().Version.ToString(), Library = true };
                byAsm[a] = m;
                lock (mods) mods.Add(m);
                return m;
            }

            void Take(List<KeyValuePair<MethodBase, Timed>> into, MethodBase m, Mod mod, string what)
            {
                // The seen set means a method is taken once. Since the mods' own methods are
                // walked first, a method found both ways is billed as the mod's own, without the
                // patch label.
                if (m == null || mod == null || !seen.Add(m)) return;
                if (m.IsAbstract || m.ContainsGenericParameters || m.DeclaringType == null || m.DeclaringType.IsInterface
                    || m.DeclaringType.ContainsGenericParameters) return;
                // Methods implemented by the runtime or as internal calls have no IL to patch.
                if ((m.MethodImplementationFlags & (MethodImplAttributes.Runtime | MethodImplAttributes.InternalCall)) != 0) return;
                try { if (m.GetMethodBody() == null) return; } catch { return; }
                // Never time ourselves timing (that would grow quietly with every change to this mod).
                if (m.DeclaringType.Assembly == self && m.DeclaringType.FullName.StartsWith("NorriDor.RhLagRecorder")) return;
                if (m.DeclaringType.Assembly == self && m.DeclaringType.FullName.StartsWith("NorriDor.RhSupport")) return;
                if (skip.Contains(Key(m))) return;     // a method that was being patched when the game closed
                if (!Loads(m)) return;                 // a type in there needs something not loaded yet
                into.Add(new KeyValuePair<MethodBase, Timed>(m, new Timed { Mod = mod, What = Short(m) + what }));
            }

            // 1) Every Update / LateUpdate / FixedUpdate / OnGUI declared in a mod's own code.
            var frameNames = new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI" };
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || Skip(asm)) continue;
                var mod = ModOf(asm);
                if (mod == null) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                foreach (var t in types)
                {
                    try
                    {
                        if (t.IsGenericTypeDefinition || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                        foreach (var name in frameNames)
                            Take(ownMethods, t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null), mod, "");
                    }
                    catch { }
                }
            }

            // 2) Mods' Harmony patches on per-frame methods (Update, OnGUI, Tick): the mod
            //    that patched them is billed for the work its patch does.
            foreach (var m in Harmony.GetAllPatchedMethods().ToList())
            {
                if (m == null) continue;
                // The names taken contain "Update" in any case, equal "OnGUI" exactly, or contain
                // "Tick" with a capital T.
                if (m.Name.IndexOf("Update", StringComparison.OrdinalIgnoreCase) < 0 && m.Name != "OnGUI" && m.Name.IndexOf("Tick", StringComparison.Ordinal) < 0) continue;
                Patches info;
                try { info = Harmony.GetPatchInfo(m); } catch { continue; }
                if (info == null) continue;
                var dest = " (patch on " + Short(m) + ")";
                foreach (var p in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                {
                    // This recorder's own timing patches are never timed.
                    if (p.owner == HarmonyId) continue;
                    var pm = p.PatchMethod;
                    if (pm == null) continue;
                    Mod mod = ModOf(pm.DeclaringType?.Assembly);
                    // A patch method whose assembly isn't a mod, such as one in a dynamic
                    // assembly, is billed to the plugin whose GUID matches the patch owner.
                    if (mod == null && p.owner != null) byGuid.TryGetValue(p.owner, out mod);
                    if (mod == null || Skip(pm.DeclaringType.Assembly)) continue;
                    Take(patchMethods, pm, mod, dest);
                }
            }
            // The mods' own methods come first and patches after. When the cap is reached, it is
            // the later patch entries that go untimed.
            ownMethods.AddRange(patchMethods);
            return ownMethods;
        }

        /// <summary>
        /// Patching a method whose code needs a type that can't be loaded fails with a
        /// TypeLoadException, later and somewhere else. So the method's declaring type, its
        /// return type, its locals and every type, method and field its IL names are checked,
        /// and the method is skipped if any of them isn't allowed.
        /// 
        /// The rules: anything in System.* or Unity* is always allowed (they're always
        /// loaded); anything else - a library some mod ships, or a type from another mod -
        /// must either be loaded already, or go through the same rules itself.
        /// </summary>
        static bool Loads(MethodBase m)
        {
            // Depth 0 is the method itself (everything it names must load); its parameters and
            // return type are types too, so they may one level in.
            try
            {
                if (!Whole(m.DeclaringType, 0)) return false;
                // Reading ParameterType forces each parameter type to resolve. A failure lands in
                // the catch below and the method is rejected.
                foreach (var p in m.GetParameters()) _ = p.ParameterType;
                if (m is MethodInfo mi && !Whole(mi.ReturnType, 1)) return false;

                // The body itself: every member it names by token.
                var body = m.GetMethodBody();
                if (body == null) return false;
                foreach (var v in body.LocalVariables)
                    if (!Whole(v.LocalType, 1)) return false;
                foreach (var c in body.ExceptionHandlingClauses)
                    if (c.Flags == ExceptionHandlingClauseOptions.Clause) _ = c.CatchType;
                var il = body.GetILAsByteArray();
                if (il == null) return false;
                var declArgs = m.DeclaringType.IsGenericType ? m.DeclaringType.GetGenericArguments() : null;
                var mArgs = m.IsGenericMethod ? m.GetGenericArguments() : null;
                for (int i = 0; i < il.Length;)
                {
                    OpCode op;
                    // A 0xFE byte starts a two-byte opcode. The second byte indexes the Two table.
                    if (il[i] == 0xFE) { if (i + 1 >= il.Length) return false; op = Two[il[i + 1]]; i += 2; }
                    else op = One[il[i++]];
                    // An empty table slot has Size 0, meaning the byte is not a known opcode. The
                    // walk stops and the method is rejected.
                    if (op.Size == 0) return false;
                    switch (op.OperandType)
                    {
                        case OperandType.InlineField:
                        case OperandType.InlineMethod:
                        case OperandType.InlineTok:
                        case OperandType.InlineType:
                            // These four operand kinds are a 4-byte metadata token. It is resolved
                            // with the declaring type's and the method's generic arguments so that
                            // generic members resolve.
                            var rm = m.Module.ResolveMember(BitConverter.ToInt32(il, i), declArgs, mArgs);
                            if (rm is Type t) { if (!Whole(t, 0)) return false; }
                            else if (rm is MethodBase tm)
                            {
                                if (!Whole(tm.DeclaringType, 0)) return false;
                                foreach (var p in tm.GetParameters()) if (!Whole(p.ParameterType, 1)) return false;
                                if (tm is MethodInfo tmi && !Whole(tmi.ReturnType, 1)) return false;
                            }
                            else if (rm is FieldInfo tf)
                            {
                                if (!Whole(tf.DeclaringType, 0) || !Whole(tf.FieldType, 1)) return false;
                            }
                            i += 4; break;
                        case OperandType.InlineSwitch:
                            // A switch holds a 4-byte count followed by that many 4-byte targets.
                            // A count of 3 skips 4 + 12 = 16 bytes.
                            i += 4 + 4 * BitConverter.ToInt32(il, i); break;
                        case OperandType.InlineI8:
                        case OperandType.InlineR:
                            i += 8; break;
                        case OperandType.ShortInlineBrTarget:
                        case OperandType.ShortInlineI:
                        case OperandType.ShortInlineVar:
                            i += 1; break;
                        case OperandType.InlineVar:
                            i += 2; break;
                        case OperandType.InlineNone:
                            break;
                        default:
                            // Every other operand is 4 bytes.
                            i += 4; break;
                    }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Is this type loadable now, all of it (its generic arguments, and everything a
        /// type here can mention, to a bounded depth)?
        /// </summary>
        static readonly Dictionary<Type, bool> whole = new();
        static bool Whole(Type t, int depth)
        {
            while (t != null && t.HasElementType) t = t.GetElementType();      // & * []
            if (t == null || t.IsGenericParameter) return true;                // unknown until used: left alone
            if (whole.TryGetValue(t, out var known)) return known;
            // The type is marked true before its parts are checked. A type that refers back to
            // itself then ends the recursion instead of looping.
            whole[t] = true;       // in progress, so a cycle doesn't loop
            try
            {
                var an = t.Assembly.GetName().Name;
                // Types from mscorlib, System* and Unity* assemblies always pass, and their
                // members are not walked.
                if (an == "mscorlib" || an.StartsWith("System") || an.StartsWith("Unity")) return true;
                if (t.IsGenericType)
                    foreach (var a in t.GetGenericArguments()) if (!Whole(a, depth)) return whole[t] = false;
                // The whole chain: interfaces, and each base class's fields, which in turn
                // may be any type - but never an entire other world, so it stops at three.
                for (var c = t; c != null && c != typeof(object); c = c.BaseType)
                {
                    // Reading FullName makes each interface resolve. An interface that can't load
                    // throws into the catch below.
                    foreach (var i in c.GetInterfaces()) _ = i.FullName;
                    foreach (var f in c.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                        if (depth >= 2 ? f.FieldType == null : !Whole(f.FieldType, depth + 1)) return whole[t] = false;
                }
                return true;
            }
            catch { return whole[t] = false; }
        }

        static readonly OpCode[] One = new OpCode[256], Two = new OpCode[256];
        static RhLagRecorder()
        {
            foreach (var f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (!(f.GetValue(null) is OpCode op)) continue;
                ushort v = (ushort)op.Value;
                // One-byte opcodes are indexed by their value. Two-byte opcodes, with a 0xFE high
                // byte, are indexed by their low byte.
                if (op.Size == 1) One[v] = op; else if ((v >> 8) == 0xFE) Two[v & 0xFF] = op;
            }
        }

        // Methods that were being patched when the game closed: left out from then on.
        static string SkipFile => Path.Combine(RhSupport.Folder, "lag-skip.txt");
        static string NowFile => Path.Combine(RhSupport.Folder, "lag-patching.txt");
        static readonly HashSet<string> skip = new();

        /// <summary>
        /// The key is assembly|type|method name|parameter count. Overloads with the same parameter
        /// count share a key, so skipping one skips them all.
        /// </summary>
        static string Key(MethodBase m) =>
            m.DeclaringType?.Assembly.GetName().Name + "|" + m.DeclaringType?.FullName + "|" + m.Name + "|" + m.GetParameters().Length;

        static void LoadSkips()
        {
            try
            {
                Directory.CreateDirectory(RhSupport.Folder);
                // This file only survives when the game ended while patching. CloseNow deletes it
                // both after patching finishes and on stop.
                if (File.Exists(NowFile))
                {
                    // It never finished starting: whatever it was patching went somewhere
                    // patching failed, and the game went with it. Leave that one out.
                    var last = File.ReadAllLines(NowFile).LastOrDefault(l => l.Length > 0);
                    if (last != null)
                    {
                        // The skip file is only ever appended to here, so skipped methods add up
                        // across launches.
                        File.AppendAllText(SkipFile, last + Environment.NewLine);
                        Plugin.Log.LogInfo("Record lag: leaving out " + last + " (the game closed while it was being set up)");
                    }
                    File.Delete(NowFile);
                }
                skip.Clear();
                if (File.Exists(SkipFile))
                    foreach (var l in File.ReadAllLines(SkipFile)) if (l.Length > 0) skip.Add(l.Trim());
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        void CloseNow()
        {
            try
            {
                nowWriter?.Dispose(); nowWriter = null;
                if (File.Exists(NowFile)) File.Delete(NowFile);
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }

        static string Short(MethodBase m) => (m.DeclaringType?.Name ?? "?") + "." + m.Name;

        // ---------------------------------------------------------------- Per-frame work

        void Update()
        {
            var now = Time.realtimeSinceStartup;

            // During Finding this waits for the background search to hand over its list.
            if (phase == Phase.Finding) return;

            if (phase == Phase.Patching)
            {
                // Stop quietly if the player has left the world while we were still getting set up.
                if (inWorld && Player.m_localPlayer == null && ZNet.instance == null)
                    { Finish("you left the world"); return; }
                PatchSome();
                return;
            }

            if (phase == Phase.Unpatching)
            {
                UnpatchSome();
                return;
            }

            // ---- Recording
            bool hasPlayer = Player.m_localPlayer != null;
            if (inWorld && !hasPlayer && ZNet.instance == null) { Finish("you left the world"); return; }
            // inWorld stays true once a local player has existed, so leaving the world afterwards
            // ends the recording.
            inWorld |= hasPlayer;

            if (now - startTime >= MaxSeconds) { Finish("10 minutes passed"); return; }
            if (now - lastBadge >= 1f)
            {
                lastBadge = now;
                int s = (int)(now - startTime);
                badge.Show($"<color=#e05050>●</color> Recording lag  {s / 60}:{s % 60:00}  (costs some fps)");
            }

            Frame();
        }

        void PatchSome()
        {
            var sw = Stopwatch.StartNew();
            // The postfix runs last (lowest priority), after the other mods' postfixes.
            var post = new HarmonyMethod(typeof(RhLagRecorder), nameof(Fin)) { priority = 0 };
            // The budget is checked before each method, so one slow Patch call can still run a
            // frame past 4 ms.
            while (patchAt < toPatch.Count && (sw.Elapsed.TotalMilliseconds < PatchBudgetMs || patchAt == 0))
            {
                var kv = toPatch[patchAt++];
                // Methods over the cap still advance patchAt, so the progress reaches 100% and
                // recording starts.
                if (patchedOk >= Cap) { skippedCap++; continue; }
                // Written out first, so if patching this one crashes the game, the next launch leaves it out.
                try
                {
                    // The file is opened with FileShare.Read and flushed before each Patch call.
                    // If the game dies inside Patch, this method's key is already the last line on
                    // disk.
                    if (nowWriter == null) nowWriter = new StreamWriter(new FileStream(NowFile, FileMode.Create, FileAccess.Write, FileShare.Read));
                    nowWriter.WriteLine(Key(kv.Key));
                    nowWriter.Flush();
                }
                catch (Exception e) { RhSafe.Swallowed(e); }
                try
                {
                    // The prefix starts the clock early (high priority); the postfix reads it.
                    harmony.Patch(kv.Key, prefix: new HarmonyMethod(typeof(RhLagRecorder), nameof(Pre)) { priority = 800 }, postfix: post);
                    // A method enters timed only once patched, and Fin ignores methods it can't
                    // find there.
                    timed[kv.Key] = kv.Value;
                    patched.Add(kv.Key);
                    patchedOk++;
                }
                catch (Exception e)
                {
                    patchedBad++;
                    if (patchedBad <= 5) Plugin.Log.LogInfo("Record lag: can't time " + kv.Value.What + ": " + e.Message);
                    // This takes off whatever part of this recorder's patch got applied before the
                    // failure.
                    try { harmony.Unpatch(kv.Key, HarmonyPatchType.All, HarmonyId); } catch { }
                }
            }
            // An empty list counts as fully done rather than dividing by zero.
            int pct = toPatch.Count == 0 ? 100 : patchAt * 100 / toPatch.Count;
            badge.Show($"Recording lag: getting ready {pct}%");
            if (patchAt >= toPatch.Count)
            {
                CloseNow();
                StartRecording();
            }
        }

        void StartRecording()
        {
            phase = Phase.Recording;

            // Every mod starts from zero.
            foreach (var m in mods) { m.Ms = m.FrameMs = m.WorstMs = 0; m.Bytes = 0; m.Calls = 0; m.Slow = 0; }

            // Count zones spawned and objects created and destroyed.
            Count(typeof(ZoneSystem), "SpawnZone", nameof(OnZone));
            Count(typeof(ZNetScene), "CreateObject", nameof(OnCreated));
            Count(typeof(ZNetScene), "Destroy", nameof(OnDestroyed));

            var list = new List<(string, ProfilerRecorder)>();
            foreach (var (cat, name) in Counters)
            {
                // Counter names are unique in the table, and a name seen once is not started
                // twice.
                if (list.Exists(x => x.Item1 == name)) continue;
                try
                {
                    // The capacity is 1 because only the last frame's value is ever read.
                    var r = ProfilerRecorder.StartNew(cat, name, 1, ProfilerRecorderOptions.Default);
                    if (r.Valid) list.Add((name, r)); else r.Dispose();
                }
                catch { }
            }
            recs = list.ToArray();
            // lastGc starts at the current count, so the first frame only sees collections made after
            // recording began.
            gcStart = lastGc = GC.CollectionCount(0);
            heapPeak = heapStart = GC.GetTotalMemory(false);
            unityPeak = unityStart = Profiler.GetTotalAllocatedMemoryLong();
            startTime = Time.realtimeSinceStartup;
            // The -9 forces the badge to update on the first recording frame.
            lastBadge = -9;
            nFrames = 0; ringN = 0;

            Plugin.Log.LogInfo($"Record lag: timing {patchedOk} methods of {mods.Count} mods ({patchedBad} couldn't be timed{(skippedCap > 0 ? $", {skippedCap} over the limit" : "")})");
            // Timing switches on last, after every baseline is set, so Pre records nothing before
            // the start.
            on = true;
            RhSupport.LagStateChanged();     // the button: "Stop recording lag", and colours that mean something
        }

        void Count(Type t, string method, string post)
        {
            try
            {
                var m = AccessTools.Method(t, method);
                if (m != null)
                {
                    harmony.Patch(m, postfix: new HarmonyMethod(typeof(RhLagRecorder), post));
                    // These counting patches join the patched list, so they come off with the
                    // timing patches.
                    patched.Add(m);
                }
            }
            catch (Exception e) { RhSafe.Swallowed(e); }
        }
        static void OnZone() { zones++; }
        static void OnCreated() { created++; }
        static void OnDestroyed() { destroyed++; }

        /// <summary>A counter's value last frame, in milliseconds (these are all stored in ns).</summary>
        double Counter(string name)
        {
            foreach (var (n, r) in recs)
                if (n == name && r.UnitType == ProfilerMarkerDataUnit.TimeNanoseconds) return r.LastValue / 1e6;
            return 0;
        }

        // ---------------------------------------------------------------- Per frame

        void Frame()
        {
            // Nothing timed is running when this first Update of the frame runs. A method that threw
            // never ran its postfix, so the depth it left is dropped here.
            depth = 0;
            float dt = Time.unscaledDeltaTime;
            float ms = dt * 1000f;
            // Past 200,000 frames, frame times are no longer stored, but stutters are still
            // counted and classified.
            if (nFrames < frames.Length) frames[nFrames++] = ms;

            // Garbage collections since the last frame.
            int gc = GC.CollectionCount(0);
            int gcs = gc - lastGc; lastGc = gc;

            // Memory: the script side shrinks at each garbage collection, the engine side
            // only at scene changes - they're two different kinds of leak.
            {
                long h = GC.GetTotalMemory(false);
                if (h > heapPeak) heapPeak = h;
                // The engine total is sampled only when nFrames is a multiple of 64.
                if ((nFrames & 63) == 0)     // queries the engine - no need every single frame
                {
                    long u = Profiler.GetTotalAllocatedMemoryLong();
                    if (u > unityPeak) unityPeak = u;
                }
            }

            double gpu = Counter("Gfx.WaitForPresentOnGfxThread"), main = Counter("Main Thread");
            // Only frames where one of the two counters reported are averaged.
            if (gpu > 0 || main > 0) { waitGpuMs += gpu; mainMs += main; gpuFrames++; }

            // No stutter is judged until 30 frames are in the ring. By then the starting median
            // has already been replaced. The limit is the larger of 25 ms and 2.2 × median: a 16.7
            // ms median gives 36.7 ms, and an 8 ms median gives 25 ms.
            bool bad = ringN >= 30 && ms > Mathf.Max(25f, median * 2.2f);   // a stutter: a real hitch, not a slow frame

            if (bad)
            {
                hitches++;
                if (ms > worstFrame) worstFrame = ms;
                // This is classified before the ring and the per-frame mod times are updated, so a
                // stutter doesn't raise its own median or lose its mod time.
                Classify(ms, gcs, gpu);
            }

            // Running median of the last 120 frames, recomputed rarely.
            ring[ringI] = ms;
            ringI = (ringI + 1) % ring.Length;
            if (ringN < ring.Length) ringN++;
            // The median is re-sorted every 30 frames. With 120 frames it is the element at sorted
            // index 60.
            if (++sinceMedian >= 30 && ringN >= 30)
            {
                sinceMedian = 0;
                Array.Copy(ring, sorted, ringN);
                Array.Sort(sorted, 0, ringN);
                median = sorted[ringN / 2];
            }

            // FrameMs sums what timed methods took since the previous Frame call. It and the
            // zone/object counters start over here for the next frame.
            foreach (var m in mods) m.FrameMs = 0;
            destroyed = created = zones = 0;
        }

        void Classify(float ms, int gcs, double gpu)
        {
            double gain = ms - median;        // time over a normal frame
            Mod busiest = null;
            foreach (var m in mods) if (busiest == null || m.FrameMs > busiest.FrameMs) busiest = m;

            string who = null;
            double shader = Counter("Shader.CreateGPUProgram") + Counter("Shader.Parse");
            double load = Counter("Loading.ReadObject") + Counter("Loading.AwakeFromLoad");
            double phys = Math.Max(Counter("Physics.Processing"), Counter("Physics.Simulate"));

            string cause, plain;
            // The first matching cause wins. A mod is blamed when its time reaches the larger of 8
            // ms and half the excess. With 40 ms over the median, a mod needs 20 ms.
            if (busiest != null && busiest.FrameMs >= Math.Max(8, gain * 0.5)) { cause = "mod:" + busiest.Label; plain = busiest.Label + " was busy"; who = busiest.Label; }
            else if (gcs > 0) { cause = "gc"; plain = "Memory cleanup (garbage collection)"; if (busiest != null && busiest.FrameMs > 2) who = busiest.Label; }
            else if (shader >= 5) { cause = "shader"; plain = "Shaders compiling (a new effect or material seen for the first time)"; }
            else if (zones > 0 || load >= 5) { cause = "area"; plain = "A new area loading (terrain and buildings)"; }
            else if (created + destroyed >= 20) { cause = "objects"; plain = "Many objects appearing or disappearing at once"; }
            else if (phys >= gain * 0.4) { cause = "physics"; plain = "Physics (many moving or colliding objects)"; }
            else if (gpu >= gain * 0.5) { cause = "gpu"; plain = "Waiting for the graphics card"; }
            else { cause = "other"; plain = "The game's own work (not tied to a mod)"; }

            if (!causes.TryGetValue(cause, out var cz)) causes[cause] = cz = new Cause { Name = cause, Plain = plain };
            cz.Count++;
            // The gain is always positive, since a stutter is over 2.2 × median.
            cz.Ms += gain;
            if (ms > cz.Worst) cz.Worst = ms;
            if (who != null) { cz.Mods.TryGetValue(who, out var n); cz.Mods[who] = n + 1; }
        }

        // ---------------------------------------------------------------- The timing prefix

        struct TimingStart
        {
            public long T;
            public long Mem;
            public int Depth;
        }

        static readonly long[] childT = new long[128], childMem = new long[128];
        static int depth;

        /// <summary>
        /// Only main-thread calls are timed. The depth limit of 127 keeps ++depth inside the
        /// 128-slot child arrays.
        /// </summary>
        static void Pre(out TimingStart __state)
        {
            if (!on || depth >= 127 || Thread.CurrentThread.ManagedThreadId != mainThread)   // only the main thread is timed
            { __state = default; return; }
            childT[depth] = 0;
            childMem[depth] = 0;
            // Depth holds the value after the increment, so the matching Fin can put depth back to
            // the caller's level.
            __state = new TimingStart { T = Stopwatch.GetTimestamp(), Mem = GC.GetTotalMemory(false), Depth = ++depth };
        }

        /// <summary>
        /// Each timed method is billed only for its own work. If a parent takes 10 ms and a timed
        /// child inside it took 4 ms, the child adds 4 to the parent's slot, so the parent is
        /// billed 6. Bytes are split the same way.
        /// </summary>
        static void Fin(TimingStart __state, MethodBase __originalMethod)
        {
            if (__state.T == 0) return;
            long dt = Stopwatch.GetTimestamp() - __state.T;
            long mem = GC.GetTotalMemory(false) - __state.Mem;
            // A garbage collection inside the call can make the heap smaller than at the start. A
            // negative difference counts as zero bytes.
            if (mem < 0) mem = 0;
            // Depth is restored from the state, not just decremented. That keeps the slots lined
            // up even if an inner postfix never ran.
            int d = __state.Depth - 1;
            depth = d;

            // Time and bytes both minus what the timed methods it called already took,
            // so nothing is billed twice.
            long mine = Math.Max(0, dt - childT[d]);
            long memMine = Math.Max(0, mem - childMem[d]);
            // The child's full time goes to the parent slot, including the time of the child's own
            // children. The parent therefore subtracts everything below it in one step.
            if (d > 0) { childT[d - 1] += dt; childMem[d - 1] += mem; }

            // The depth and child bookkeeping above still runs when recording was switched off
            // mid-call, so the stack stays balanced. Only the totals are skipped.
            if (!on || __originalMethod == null || !timed.TryGetValue(__originalMethod, out var t)) return;
            // Stopwatch ticks become milliseconds: ticks × 1000 / Frequency.
            double v = mine * 1000.0 / Stopwatch.Frequency;
            t.Ms += v; t.Calls++; t.Bytes += memMine;
            if (v > t.Worst) t.Worst = v;
            var m = t.Mod;
            m.Ms += v; m.FrameMs += v; m.Calls++; m.Bytes += memMine;
            if (v > m.WorstMs) { m.WorstMs = v; m.WorstWhat = t.What; }
            if (v >= 15) m.Slow++;
        }

        // ---------------------------------------------------------------- Stopping

        void Finish(string why)
        {
            // Finish does nothing once unpatching has begun, so a second stop or leave is ignored.
            if (phase == Phase.Unpatching) return;
            bool wasRecording = phase == Phase.Recording;
            on = false;
            reason = why;
            CloseNow();
            float seconds = Time.realtimeSinceStartup - startTime;
            foreach (var (_, r) in recs) r.Dispose();
            // The array is swapped for an empty one, so OnDestroy's dispose loop doesn't dispose
            // these recorders again.
            recs = Array.Empty<(string, ProfilerRecorder)>();

            phase = Phase.Unpatching;
            patchAt = 0;
            RhSupport.LagStateChanged();     // the timing is about to be taken off
            // The phase is already Unpatching, so the patches still come off even when no report
            // is written.
            if (!wasRecording || nFrames < 30)
            {
                RhSupport.Popup("Lag recording stopped", "It stopped before it had recorded enough to say anything. Press Start again and play for a minute or more before pressing Stop.");
                return;
            }

            try
            {
                RhSanitize.Gather();
                var (report, top) = Report(seconds);
                Directory.CreateDirectory(RhSupport.Folder);
                var file = Path.Combine(RhSupport.Folder, $"Bravilor-lag-report-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt");
                // UTF-8 is written without a byte-order mark.
                File.WriteAllText(file, RhSanitize.Clean(report), new UTF8Encoding(false));
                Plugin.Log.LogInfo("Record lag: report saved (" + Path.GetFileName(file) + ")");
                RhSupport.Reveal(file);
                RhSupport.Popup("What slows your game", RhSanitize.Clean(top) +
                    "\n\nThe full report, <b>" + Path.GetFileName(file) + "</b>, is in the folder that just opened. For a full explanation, post it in <b>#why-am-i-lagging</b> on the Bravilor Discord.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Record lag: the report couldn't be written: " + e);
                RhSupport.Popup("Couldn't save the lag report", e.Message);
            }
        }

        void UnpatchSome()
        {
            var sw = Stopwatch.StartNew();
            while (patchAt < patched.Count && (sw.Elapsed.TotalMilliseconds < PatchBudgetMs || patchAt == 0))
            {
                // Patches come off in reverse order, so the counting patches added last go first.
                var m = patched[patched.Count - 1 - patchAt++];
                try { harmony.Unpatch(m, HarmonyPatchType.All, HarmonyId); } catch (Exception e) { RhSafe.Swallowed(e); }
            }
            int left = patched.Count - patchAt;
            badge.Show(left > 0 ? $"Recording lag: finishing up {100 - left * 100 / Math.Max(1, patched.Count)}%" : "");
            // A search still running keeps this recorder, so a new one can't start a second search on the same lists.
            if (left > 0 || searching) return;

            try { harmony.UnpatchSelf(); } catch (Exception e) { RhSafe.Swallowed(e); }
            timed.Clear();
            badge.Hide();
            frames = null;
            // Clearing me lets Start create a new recorder later.
            me = null;
            phase = Phase.Finding;
            RhSupport.LagStateChanged();     // nothing is being recorded any more
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            on = false;
            badge.Hide();
            CloseNow();
            foreach (var (_, r) in recs) r.Dispose();
            // me is cleared only if it still points here, so a newer recorder is left alone.
            if (me == this) me = null;
        }

        // ---------------------------------------------------------------- Report

        (string Report, string Top3) Report(float seconds)
        {
            // n is at least 1, so an empty recording still gives arrays of one.
            int n = Math.Max(1, nFrames);
            var a = new float[n];
            Array.Copy(frames, a, Math.Min(n, nFrames));
            Array.Sort(a);
            double sum = 0;
            for (int i = 0; i < nFrames; i++) sum += frames[i];
            // Average fps is frames over seconds. 600 frames summing 12,000 ms gives 50 fps.
            double avg = 1000.0 * n / Math.Max(1, sum);
            // The 1% low averages the slowest 1% of frames. With 3,000 frames that is 30, and if
            // they sum to 1,500 ms it reads 20 fps.
            int low = Math.Max(1, n / 100);
            double lowSum = 0;
            for (int i = n - low; i < n; i++) lowSum += a[i];
            double onePercent = 1000.0 * low / Math.Max(1, lowSum);
            double worst = a[n - 1], med = a[n / 2];

            // The length is treated as at least one second, so per-minute rates never divide by
            // zero.
            double minutes = Math.Max(1.0 / 60, seconds / 60);
            int gcs = GC.CollectionCount(0) - gcStart;

            var r = new StringBuilder();
            r.AppendLine("BRAVILOR LAG REPORT");
            r.AppendLine($"Recorded {startedAt}, {(int)seconds / 60}:{(int)seconds % 60:00} min ({reason}). Made by {Plugin.ModName} {Plugin.Version} (Support > Record lag).");
            r.AppendLine($"Valheim {RhSupport.GameVersion()}, Unity {Application.unityVersion}, {SystemInfo.operatingSystem}");
            r.AppendLine($"PC: {SystemInfo.processorType} ({SystemInfo.processorCount} threads), {SystemInfo.systemMemorySize / 1024f:0} GB RAM, {SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsMemorySize / 1024f:0.#} GB, {SystemInfo.graphicsDeviceType})");
            r.AppendLine($"Screen: {Screen.width}x{Screen.height} {Screen.fullScreenMode}, {Screen.currentResolution.refreshRateRatio.value:0} Hz, vsync {(QualitySettings.vSyncCount > 0 ? "on" : "off")}, fps limit {(Application.targetFrameRate > 0 ? Application.targetFrameRate.ToString() : "none")}");
            r.AppendLine("Game graphics: " + GameGraphics());
            var perfLine = BravilorPerformanceLine();
            if (perfLine != null) r.AppendLine("Bravilor Performance: " + perfLine);
            r.AppendLine("Playing: " + Where());
            r.AppendLine();

            r.AppendLine("SUMMARY");
            r.AppendLine($"Average {avg:0} fps, 1% low {onePercent:0} fps, median frame {med:0.0} ms, worst frame {worst:0} ms");
            r.AppendLine($"Stutters: {hitches} ({hitches / minutes:0.0} per minute; a stutter = a frame over 25 ms and over 2.2x the frames around it)");
            if (gpuFrames > 0 && mainMs > 0 && waitGpuMs > 0)
                r.AppendLine($"Waiting for the graphics card: {waitGpuMs / gpuFrames:0.0} ms of each frame on average ({100 * waitGpuMs / Math.Max(1, sum):0}% of the time){(waitGpuMs / Math.Max(1, sum) > 0.3 ? " - the graphics card is the main limit" : "")}");
            double modGain = mods.Sum(m => m.Ms) / n;
            r.AppendLine($"All mods together: {modGain:0.00} ms per frame ({100 * modGain / (sum / n):0}% of the average frame), timed in {patchedOk} methods{(skippedCap > 0 ? $" ({skippedCap} more not timed: limit)" : "")}");
            r.AppendLine();

            r.AppendLine("STUTTERS BY CAUSE (count, extra time lost, worst frame)");
            foreach (var c in causes.Values.OrderByDescending(c => c.Ms))
            {
                r.Append($"- {c.Plain}: {c.Count}x, {c.Ms / 1000:0.0} s lost, worst {c.Worst:0} ms");
                if (c.Mods.Count > 0 && !c.Name.StartsWith("mod:")) r.Append(" (busiest mod then: " + string.Join(", ", c.Mods.OrderByDescending(x => x.Value).Take(3).Select(x => $"{x.Key} {x.Value}x")) + ")");
                r.AppendLine();
            }
            if (causes.Count == 0) r.AppendLine("- none");
            r.AppendLine();

            r.AppendLine("MODS BY TIME PER FRAME (ms per frame, % of the frame, garbage per second, worst single call)");
            var ranked = mods.Where(m => m.Calls > 0).OrderByDescending(m => m.Ms).ToList();
            foreach (var m in ranked.Take(15))
                r.AppendLine($"- {m.Label}: {m.Ms / n:0.00} ms ({100 * m.Ms / Math.Max(1, sum):0.0}%), {m.Bytes / 1024.0 / Math.Max(1, seconds):0} KB/s garbage, worst call {m.WorstMs:0.0} ms in {m.WorstWhat}{(m.Slow > 0 ? $", {m.Slow} calls over 15 ms" : "")}");
            if (ranked.Count == 0) r.AppendLine("- none timed");
            r.AppendLine();

            r.AppendLine("MODS BY WORST SINGLE CALL (a long call = a stutter)");
            foreach (var m in ranked.Where(m => m.WorstMs >= 5).OrderByDescending(m => m.WorstMs).Take(8))
                r.AppendLine($"- {m.Label}: {m.WorstMs:0.0} ms in {m.WorstWhat}");
            r.AppendLine();
            r.AppendLine("MODS BY GARBAGE MADE (garbage leads to memory cleanup stutters)");
            foreach (var m in ranked.Where(m => m.Bytes > 0).OrderByDescending(m => m.Bytes).Take(8))
                r.AppendLine($"- {m.Label}: {m.Bytes / 1048576.0 / Math.Max(1, seconds) * 60:0.0} MB per minute");
            r.AppendLine();

            r.AppendLine("SLOWEST METHODS (for mod authors: ms per frame, calls per frame, worst call)");
            foreach (var t in timed.Values.Where(t => t.Calls > 0).OrderByDescending(t => t.Ms).Take(20))
                r.AppendLine($"- {t.Mod.Label}: {t.What}: {t.Ms / n:0.000} ms, {t.Calls / (double)n:0.#} calls, worst {t.Worst:0.0} ms");
            r.AppendLine();

            long heap = GC.GetTotalMemory(false);
            long unity = Profiler.GetTotalAllocatedMemoryLong();
            r.AppendLine("MEMORY");
            // Shifting right by 20 turns bytes into whole MB.
            r.AppendLine($"Script memory: {heapStart >> 20} MB at start, {heap >> 20} MB at the end, peak {heapPeak >> 20} MB; {gcs} memory cleanups ({gcs / minutes:0.0} per minute)");
            r.AppendLine($"Engine memory: {unityStart >> 20} MB at start, {unity >> 20} MB at the end, peak {Math.Max(unityPeak, unity) >> 20} MB; {SystemInfo.systemMemorySize / 1024f:0} GB RAM in the PC");
            r.AppendLine();

            r.AppendLine("ALL MODS");
            r.AppendLine(string.Join(", ", Chainloader.PluginInfos.Values.OrderBy(p => p.Metadata.Name, StringComparer.OrdinalIgnoreCase).Select(p => p.Metadata.Name + " " + p.Metadata.Version)));

            return (r.ToString(), TopThree(ranked, n, sum));
        }

        string TopThree(List<Mod> ranked, int n, double total)
        {
            var found = new List<(double Gain, string Text)>();
            foreach (var c in causes.Values)
            {
                // Mod causes have Plain ending in " was busy", and removing it leaves just the
                // mod's label.
                string bit = c.Name.StartsWith("mod:")
                    ? $"<b>{c.Plain.Replace(" was busy", "")}</b> caused {c.Count} stutter{(c.Count == 1 ? "" : "s")} (worst {c.Worst:0} ms)."
                    : $"<b>{c.Plain}</b>: {c.Count} stutter{(c.Count == 1 ? "" : "s")} (worst {c.Worst:0} ms)." + (c.Mods.Count > 0 ? " Busiest mod then: " + c.Mods.OrderByDescending(x => x.Value).First().Key + "." : "");
                if (c.Name == "gc")
                {
                    // Garbage is the memory cleanup's cause: say which mods made it, not just "the game".
                    var made = ranked.Where(m => m.Bytes > 0).OrderByDescending(m => m.Bytes).Take(2).Select(m => m.Label).ToList();
                    if (made.Count > 0) bit += " Most garbage made by: " + string.Join(", ", made) + ".";
                }
                found.Add((c.Ms, bit));
            }
            // And any mod using a lot anyway, even with few visible stutters.
            foreach (var m in ranked.Take(5))
            {
                double pct = m.Ms / n;
                // ranked is sorted by total time, so the first mod under 0.5 ms per frame means
                // none after it qualify.
                if (pct < 0.5) break;
                // Steady mod time competes at half weight with the time lost to stutters.
                found.Add((m.Ms * 0.5, $"<b>{m.Label}</b> uses {pct:0.0} ms of every frame ({100 * m.Ms / Math.Max(1, total):0}% of your frame time)."));
            }
            if (gpuFrames > 0 && waitGpuMs / Math.Max(1, total) > 0.3)
                found.Add((waitGpuMs * 0.5, "<b>Your graphics card is the limit</b>: lower the resolution or graphics settings, or use an upscaler, for more fps."));

            var top = found.OrderByDescending(x => x.Gain).Take(3).ToList();
            if (top.Count == 0) return $"No clear problem found: {hitches} stutters in this recording, and no mod stood out.";
            var sb = new StringBuilder();
            for (int i = 0; i < top.Count; i++) sb.Append(i + 1).Append(". ").AppendLine(top[i].Text);
            return sb.ToString().TrimEnd();
        }

        static string GameGraphics()
        {
            var keys = new List<string>();
            foreach (var key in new[] { "ShadowQuality", "Lod", "LodBias", "Bloom", "SSAO", "SunShafts", "AntiAliasing", "MotionBlur",
                    "DOF", "ChromaticAberration", "Tesselation", "SoftPart", "PointLights", "PointLightShadows", "ClutterQuality",
                    "DetailedParticleSystems", "DistantShadows", "VSync", "FPSLimit", "RenderScale", "GuiScale" })
            {
                // int.MinValue marks a missing int. A missing or zero int is read again as a
                // float, the way float settings are stored.
                try { if (PlayerPrefs.HasKey(key)) { var i = PlayerPrefs.GetInt(key, int.MinValue); keys.Add(key + " " + (i != int.MinValue && i != 0 ? i.ToString() : PlayerPrefs.GetFloat(key, 0).ToString("0.##"))); } }
                catch { }
            }
            keys.Add($"shadow distance {QualitySettings.shadowDistance:0}");
            keys.Add($"lod bias {QualitySettings.lodBias:0.##}");
            return string.Join(", ", keys);
        }

        /// <summary>What Bravilor Performance has applied, for tickets: it speaks BepInEx.Config, not PlayerPrefs.</summary>
        static string BravilorPerformanceLine()
        {
            try
            {
                // Without that plugin the line is left out of the report.
                if (!Chainloader.PluginInfos.TryGetValue("welnelix.bravilorperformance", out var perf) || perf.Instance == null) return null;
                // The upscaling, render and graphics settings, as they were at recording time.
                var keep = new[] { "Upscaler", "Adaptive resolution", "Graphics", "Rendering", "Shadows" };
                var all = perf.Instance.Config.Keys.Where(k => Array.Exists(keep, s => s == k.Section));
                // At most 40 settings are listed.
                return string.Join("; ", all.Select(k => k.Section + " > " + k.Key + " = " + perf.Instance.Config[k].BoxedValue).Take(40));
            }
            catch (Exception e) { RhSafe.Swallowed(e); return null; }
        }

        static string Where()
        {
            try
            {
                if (ZNet.instance == null) return "main menu";
                string mode = ZNet.instance.IsServer() ? (ZNet.instance.GetPeers().Count > 0 ? "hosting a world for others" : "single player") : "on a server";
                // A null player list counts as one player.
                int players = ZNet.instance.GetPlayerList()?.Count ?? 1;
                int objects = ZNetScene.instance != null ? ZNetScene.instance.NrOfInstances() : 0;
                var p = Player.m_localPlayer;
                return $"{mode}, {players} player{(players == 1 ? "" : "s")} online, {objects} objects loaded nearby{(p != null ? ", in the " + p.GetCurrentBiome() : "")}";
            }
            catch (Exception e) { RhSafe.Swallowed(e); return "?"; }
        }
    }
}
