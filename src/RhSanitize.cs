using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorriDor
{
    /// <summary>
    /// Takes the personal parts out of a support file: the user's, character's, world's and
    /// server's names, IP addresses, Steam IDs and secret config values. Gather reads the game on
    /// the main thread; Clean uses only what Gather stored, so it is safe on a worker thread.
    /// </summary>
    internal static class RhSanitize
    {
        /// <summary>This run's personal strings with their placeholders, longest first.</summary>
        static volatile (Regex re, string tag)[] names = Array.Empty<(Regex, string)>();

        /// <summary>Wherever it stands ("Steam_7656119..."), as long as no other digit touches it.</summary>
        static readonly Regex SteamId = new Regex(@"(?<!\d)7656119\d{10}(?!\d)", RegexOptions.Compiled);
        /// <summary>Not the BepInEx version that mods.txt names, which has four parts too.</summary>
        static readonly Regex Ip = new Regex(@"(?<!BepInEx )(?<![\d.])(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)(?![\d.]*\d)", RegexOptions.Compiled);
        /// <summary>A config line whose key names a password, token or key: "Server password = abc".</summary>
        static readonly Regex Secret = new Regex(@"^([ \t]*[^#\[\r\n=]*(?:password|token|\bkey\b)[^#\[\r\n=]*=[ \t]*)\S[^\r\n]*", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);

        /// <summary>On the main thread: the names of this run, where the game has them.</summary>
        public static void Gather()
        {
            var found = new List<(string text, string tag)>();
            void Take(Func<string> read, string tag)
            {
                try { var s = read()?.Trim(); if (!string.IsNullOrEmpty(s)) found.Add((s, tag)); }
                catch (Exception e) { RhSafe.Swallowed(e); }
            }
            Take(() => Environment.UserName, "<user>");
            Take(() => Player.m_localPlayer?.GetPlayerName(), "<character>");
            Take(() => ZNet.instance?.GetWorldName(), "<world>");
            Take(() => ZNet.instance?.GetServerName(), "<server>");
            Take(() => ZNet.instance?.GetServerHost(), "<server>");
            Take(() => Regex.Replace(ZNet.instance?.GetServerHost() ?? "", @":\d+$", ""), "<server>");
            // Longest first, so a name that holds a shorter one is replaced whole. Only whole
            // words match, so a user called "root" leaves "RootPath" alone.
            names = found.OrderByDescending(f => f.text.Length)
                .Select(f => (new Regex(@"(?<!\w)" + Regex.Escape(f.text) + @"(?!\w)", RegexOptions.IgnoreCase), f.tag))
                .ToArray();
        }

        /// <summary>The text with the gathered names, secrets, Steam IDs and IP addresses replaced.</summary>
        public static string Clean(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            foreach (var (re, tag) in names) text = re.Replace(text, tag);
            text = Secret.Replace(text, "$1<hidden>");
            text = SteamId.Replace(text, "<steamid>");
            return Ip.Replace(text, "<ip>");
        }
    }
}
