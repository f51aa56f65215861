/*
 * Translates the suite's English interface strings into the game's selected language from JSON
 * files in registered folders, and runs the game's own Localize results through the same table.
 * AddFolder registers a folder and forces a reload. Active checks the language once per frame, and
 * Load reads each folder's language file into an exact table and builds regex templates from keys
 * with placeholders. T looks a string up exactly, trimmed, by template or line by line, and
 * memoises the answer. Fit shrinks labels that overflow after translation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorriDor
{
    // Translations for the parts of our own interface written in code, for every mod of the suite. Each mod registers a folder holding files like Deutsch.json: flat English keys, {0} placeholders kept in place like the game's.
    public static class RhLoc
    {
        /// <summary>
        /// Registration order decides duplicate keys: a later folder's line overwrites an earlier
        /// one in exact.
        /// </summary>
        private static readonly List<string> folders = new List<string>();
        private static readonly Dictionary<string, string> exact = new Dictionary<string, string>();

        // Lines with placeholders kept as regexes, anchored at both ends with named captures so the captured part inserts as written (and translates itself, if it's ours).
        private static readonly List<(Regex re, string format)> templates = new List<(Regex, string)>();
        /// <summary>
        /// Results of T keyed by English input, misses included; cleared on reload or once past
        /// 6000 entries.
        /// </summary>
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();

        public static void AddFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder) || folders.Contains(folder))
            {
                return;
            }
            folders.Add(folder);
            // Clearing loadedLang makes the next Active read reload, so the new folder's lines are
            // included.
            loadedLang = null;
        }

        private static string loadedLang;
        private static bool active;

        /// <summary>
        /// Reports English when the game's Localization doesn't exist yet, which keeps translation
        /// off.
        /// </summary>
        public static string Language => Localization.instance == null ? "English" : Localization.instance.GetSelectedLanguage();
        public static bool Active
        {
            get
            {
                // One answer per frame; a language change lands the next frame at latest.
                if (checkedFrame == Time.frameCount)
                {
                    return active;
                }

                checkedFrame = Time.frameCount;
                var lang = Language;
                // English never loads a table; any other language is active only if at least one
                // line was loaded.
                active = lang != "English" && Load(lang);

                return active;
            }
        }

        private static int checkedFrame = -1;

        private static bool Load(string lang)
        {
            // For the language already loaded, no files are read; this only reports whether
            // anything was loaded.
            if (loadedLang == lang)
            {
                return exact.Count > 0;
            }

            loadedLang = lang;
            exact.Clear();
            templates.Clear();
            cache.Clear();

            foreach (var folder in folders)
            {
                var file = Path.Combine(folder, lang + ".json");
                if (!File.Exists(file))
                {
                    continue;
                }

                try
                {
                    foreach (var kv in Json(File.ReadAllText(file)))
                    {
                        exact[kv.Key] = kv.Value;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Translation " + file + ": " + e.Message);
                }
            }

            foreach (var kv in exact)
            {
                // Only keys containing {0} become templates; a key with only {1} stays exact-only.
                if (!kv.Key.Contains("{0}"))
                {
                    continue;
                }

                // Escaping turns each {n} into \{n}, which the replacement swaps for a lazy named
                // group a<n>; "Level {0}" becomes ^Level\ (?<a0>.*?)$.
                string pattern = "^" + Regex.Replace(Regex.Escape(kv.Key), @"\\\{(\d+)\}", m => "(?<a" + m.Groups[1].Value + ">.*?)") + "$";
                try
                {
                    templates.Add((new Regex(pattern, RegexOptions.CultureInvariant), kv.Value));
                }
                catch (Exception e)
                {
                    // A key whose pattern fails to compile is left out of templates but stays in
                    // exact.
                    RhSafe.Swallowed(e);
                }
            }

            // Longest first so a specific line wins over a generic one.
            templates.Sort((a, b) => b.re.ToString().Length.CompareTo(a.re.ToString().Length));

            if (exact.Count > 0)
            {
                Plugin.Log.LogInfo($"{lang}: {exact.Count} translated lines from {folders.Count} Bravilor mods ({templates.Count} templates)");
            }

            return exact.Count > 0;
        }

        /// <summary>
        /// Returns the input unchanged when it is empty or no translation is active. Otherwise it
        /// tries the whole string, then, for multi-line text, each line on its own, keeping
        /// untranslated lines as they are. A miss caches the English so it isn't searched again.
        /// </summary>
        public static string T(string en)
        {
            if (string.IsNullOrEmpty(en) || !Active)
            {
                return en;
            }

            // Memoised; Load() clears the cache on a language switch.
            if (cache.TryGetValue(en, out var done))
            {
                return done;
            }

            var result = Whole(en);

            if (result == null && en.IndexOf('\n') >= 0)
            {
                var lines = en.Split('\n');
                bool any = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    var t = Whole(lines[i]);
                    if (t != null)
                    {
                        lines[i] = t;
                        any = true;
                    }
                }

                if (any)
                {
                    result = string.Join("\n", lines);
                }
            }

            result = result ?? en;
            if (cache.Count > 6000)
            {
                cache.Clear();
            }

            cache[en] = result;

            return result;
        }

        // A line without its surrounding whitespace is the same line.
        private static string Whole(string en)
        {
            // Tries an exact hit first. Next it tries the trimmed text and puts the translation
            // back between the original whitespace. Lines over 400 characters skip templates;
            // otherwise the first template that matches, longest pattern first, is used.
            if (exact.TryGetValue(en, out var hit))
            {
                return hit;
            }

            var trimmed = en.Trim();
            if (trimmed.Length > 0 && trimmed.Length != en.Length && exact.TryGetValue(trimmed, out hit))
            {
                // Example: "  Wood " with "Wood" translated keeps its two leading spaces and its
                // trailing space around the translation.
                return en.Replace(trimmed, hit);
            }

            if (en.Length > 400)
            {
                return null;
            }

            foreach (var (re, format) in templates)
            {
                var m = re.Match(en);
                if (!m.Success)
                {
                    continue;
                }

                // Each {n} in the translation is filled from capture a<n>, itself translated if it
                // is an exact key; a {n} with no matching capture stays as written. Example: key
                // "Level {0}" with value "Niveau {0}" turns "Level 5" into "Niveau 5".
                return Regex.Replace(format, @"\{(\d+)\}", g =>
                {
                    var group = m.Groups["a" + g.Groups[1].Value];
                    return group.Success ? (exact.TryGetValue(group.Value, out var t) ? t : group.Value) : g.Value;
                });
            }

            return null;
        }

        // Labels sized for English can spill out of their box in longer languages; this lets the text shrink to fit instead.
        public static void Fit(TMP_Text t, float baseSize)
        {
            if (t == null)
            {
                return;
            }

            // An auto-sizing label only gets its floor lowered.
            if (t.enableAutoSizing)
            {
                // Lowers the minimum to 70 % of baseSize, and only if it is higher than that.
                if (t.fontSizeMin > baseSize * 0.7f)
                {
                    t.fontSizeMin = baseSize * 0.7f;
                }
                return;
            }

            var r = t.rectTransform.rect;

            // Sideways for unwrapped, ellipsis or truncated text, downwards otherwise.
            bool horizontal = t.textWrappingMode == TextWrappingModes.NoWrap || t.overflowMode == TextOverflowModes.Ellipsis || t.overflowMode == TextOverflowModes.Truncate;
            // Horizontal text is measured with unconstrained width; other text is measured for
            // height at the box's width. A box 1 px or smaller counts as not laid out and never
            // overflows.
            var preferred = t.GetPreferredValues(t.text, horizontal ? 0f : Mathf.Max(1f, r.width), 0f);

            bool overflow = horizontal
                ? r.width > 1f && preferred.x > r.width + 0.5f
                : r.height > 1f && preferred.y > r.height + 0.5f;

            if (!overflow)
            {
                return;
            }

            // Overflowing text auto-sizes between baseSize and 70 % of it; base 20 allows sizes
            // down to 14.
            t.enableAutoSizing = true;
            t.fontSizeMax = baseSize;
            t.fontSizeMin = baseSize * 0.7f;
        }

        // The same for legacy Text.
        public static void Fit(Text t, int baseSize)
        {
            if (t == null || t.resizeTextForBestFit)
            {
                return;
            }

            var r = t.rectTransform.rect;
            if (r.width <= 1f)
            {
                return;
            }

            // Best fit turns on when the text is too wide, or when it fits in width but wraps and
            // is too tall for a laid-out box. The minimum is 70 % rounded and never under 6, so
            // base 8 gives 6.
            if (t.preferredWidth <= r.width + 0.5f)
            {
                if (t.horizontalOverflow == HorizontalWrapMode.Overflow || t.preferredHeight <= r.height + 0.5f || r.height <= 1f)
                {
                    return;
                }
            }

            t.resizeTextForBestFit = true;
            t.resizeTextMaxSize = baseSize;
            t.resizeTextMinSize = Mathf.Max(6, Mathf.RoundToInt(baseSize * 0.7f));
        }

        internal static void Patch(Harmony h)
        {
            try
            {
                // Patches Localize on its own so a failure is logged as a warning instead of
                // thrown.
                h.CreateClassProcessor(typeof(LocalizePatch)).Patch();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Translations: the game's lookup isn't covered: " + e.Message);
            }
        }

        private static Dictionary<string, string> Json(string s)
        {
            var result = new Dictionary<string, string>();
            int i = 0;

            string Str()
            {
                // Advances to the opening quote, then reads until an unescaped closing quote,
                // which the final step skips.
                while (i < s.Length && s[i] != '"')
                {
                    i++;
                }
                i++;

                var sb = new StringBuilder();
                while (i < s.Length && s[i] != '"')
                {
                    char c = s[i++];
                    if (c == '\\')
                    {
                        char e = s[i++];
                        switch (e)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 't': sb.Append('\t'); break;
                            case 'r': sb.Append('\r'); break;
                            case 'u':
                                sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                                i += 4;
                                break;
                            default: sb.Append(e); break;
                        }
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                i++;
                return sb.ToString();
            }

            while (true)
            {
                int q = s.IndexOf('"', i);
                if (q < 0)
                {
                    break;
                }
                i = q;
                string key = Str();
                int c = s.IndexOf(':', i);
                if (c < 0)
                {
                    break;
                }
                i = c + 1;
                result[key] = Str();
            }
            return result;
        }

        // Whatever the game's lookup returns goes through our table too.
        [HarmonyPatch(typeof(Localization), nameof(Localization.Localize), typeof(string))]
        private static class LocalizePatch
        {
            private static void Postfix(ref string __result)
            {
                // Only results longer than one character go through T, and only while a
                // translation is active.
                if (__result != null && __result.Length > 1 && Active)
                {
                    __result = T(__result);
                }
            }
        }
    }
}
