using System;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;

/// What to do when a mod doesn't match Valheim any more.
///
/// Every part of a mod that reaches into the game by name can have this
/// problem: a field or method the game renamed or removed. Instead of letting
/// the exception escape, each lookup here turns off the part that needs it,
/// says so once in the log, naming the file and line, and hands back a
/// harmless stand-in.
///
/// Catch narrowly: around the lookup itself, not around the code that uses it.
internal static class RhSafe
{
    static ManualLogSource _log;
    /// <summary>
    /// Created on first use, so the log source only appears once something has been reported.
    /// </summary>
    static ManualLogSource Log => _log ??= Logger.CreateLogSource(typeof(RhSafe).Assembly.GetName().Name + " (checks)");

    const int MaxReports = 300;

    /// One line per distinct key, and no more than MaxReports in all.
    static readonly HashSet<string> _said = new HashSet<string>();

    /// <summary>
    /// Reporting must never throw into the caller, so any failure while logging is dropped.
    /// </summary>
    static void Warn(string key, string text)
    {
        try
        {
            lock (_said)
            {
                // Count is checked before Add, so once 300 keys are held, new keys are neither
                // logged nor remembered. The lock covers only the set, not the write to the log.
                if (_said.Count >= MaxReports || !_said.Add(key))
                    return;
            }
            Log.LogWarning(text);
        }
        catch { }
    }

    static string Where(string file, int line) => Path.GetFileName(file) + ":" + line;

    /// A part of the code where we don't want to crash the game, but something
    /// went wrong. The file, line and member come from the caller through
    /// `[CallerFilePath]`, `[CallerLineNumber]` and `[CallerMemberName]`, so
    /// each place that calls it is reported once under its own coordinates.
    public static void Swallowed(Exception e, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string member = "")
    {
        string where = Where(file, line);
        // Keyed by call site alone, so one catch reports only its first exception, whatever later
        // ones are.
        string key = "catch " + where;
        // Only the top stack frame is kept. A null exception gives empty parts rather than
        // throwing.
        string frame = e?.StackTrace?.Split('\n')[0]?.Trim() ?? "";
        Warn(key, "Handled error in " + member + " (" + where + "): " + e?.GetType().Name + ": " + e?.Message + " " + frame);
    }

    // The stand-in handed back when a field can't be reached: it points at a
    // storage of its own, set back to the default each time it is handed out,
    // so reads give the default and writes go nowhere.
    static ref F Dummy<T, F>(T instance)
        => ref DummyStatic<F>();

    static ref F DummyStatic<F>()
    {
        Holder<F>.Value = default;
        return ref Holder<F>.Value;
    }

    /// The storage the stand-in references point at.
    static class Holder<F>
    {
        public static F Value;
    }

    /// Instance field by name, even a private one.
    public static AccessTools.FieldRef<T, F> FieldRef<T, F>(string name, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        try { return AccessTools.FieldRefAccess<T, F>(name); }
        catch (Exception e)
        {
            // Keyed by type and field name, so several call sites reaching the same missing field
            // report it once.
            Warn("field " + typeof(T).FullName + "." + name,
                typeof(T).Name + "." + name + " (as " + typeof(F).Name + ") can't be read (" + Where(file, line) + "): " + e.GetBaseException().Message + ". What uses it is switched off.");
            // One fallback delegate is cached per T and F pair and reused for every later failure.
            return NameFallback<T, F>.Ref ??= Dummy<T, F>;
        }
    }

    /// Instance field from a FieldInfo that was looked up elsewhere; a null
    /// one is reported as not found.
    public static AccessTools.FieldRef<T, F> FieldRef<T, F>(FieldInfo field, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        // A null field skips the lookup and falls through to the not-found warning below.
        try { if (field != null) return AccessTools.FieldRefAccess<T, F>(field); }
        catch (Exception e)
        {
            Warn("field " + field?.DeclaringType?.FullName + "." + field?.Name,
                field?.DeclaringType?.Name + "." + field?.Name + " can't be read (" + Where(file, line) + "): " + e.GetBaseException().Message + ". What uses it is switched off.");
            return InfoFallback<T, F>.Ref ??= Dummy<T, F>;
        }
        // With no name to go by, the key is the call site.
        Warn("field null " + Where(file, line),
            "A field looked up at " + Where(file, line) + " wasn't found. What uses it is switched off.");
        return InfoFallback<T, F>.Ref ??= Dummy<T, F>;
    }

    /// Static field by type and name.
    public static AccessTools.FieldRef<F> StaticFieldRef<F>(Type type, string name, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        try
        {
            // A null type is treated like a missing field, not an exception.
            var field = type != null ? AccessTools.Field(type, name) : null;
            if (field != null)
                return AccessTools.StaticFieldRefAccess<F>(field);
            Warn("static " + type?.FullName + "." + name, type?.Name + "." + name + " wasn't found (" + Where(file, line) + "). What uses it is switched off.");
        }
        catch (Exception e)
        {
            Warn("static " + type?.FullName + "." + name,
                type?.Name + "." + name + " (as " + typeof(F).Name + ") can't be read (" + Where(file, line) + "): " + e.GetBaseException().Message + ". What uses it is switched off.");
        }
        // Reached both when the field is missing and when the lookup threw.
        return StaticFallback<F>.Ref ??= DummyStatic<F>;
    }

    /// <summary>
    /// Unlike the field lookups, this returns null on failure, so callers must check before
    /// invoking. Overloads sharing a name share one report key.
    /// </summary>
    public static D MethodDelegate<D>(MethodInfo method, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        where D : Delegate
    {
        try { if (method != null) return AccessTools.MethodDelegate<D>(method); }
        catch (Exception e)
        {
            Warn("method " + method?.DeclaringType?.FullName + "." + method?.Name,
                method?.DeclaringType?.Name + "." + method?.Name + " can't be called (" + Where(file, line) + "): " + e.GetBaseException().Message + ". What uses it is switched off.");
        }
        if (method == null)
            Warn("method null " + Where(file, line),
                "A method looked up at " + Where(file, line) + " wasn't found. What uses it is switched off.");
        return null;
    }

    // Statics of a generic class have to live inside a generic class too.
    static class NameFallback<T, F>
    {
        public static AccessTools.FieldRef<T, F> Ref;
    }

    static class InfoFallback<T, F>
    {
        public static AccessTools.FieldRef<T, F> Ref;
    }

    static class StaticFallback<F>
    {
        public static AccessTools.FieldRef<F> Ref;
    }
}
