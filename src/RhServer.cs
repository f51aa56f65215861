using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace NorriDor
{
    /// <summary>
    /// Who may change a server-synced setting: only an admin, the host, or a player outside a
    /// multiplayer session. The settings rows ask every frame, so the answer is a field that
    /// Syncer keeps current from the game.
    /// </summary>
    public static class RhServer
    {
        /// <summary>True until Syncer has first read the game, as outside a session.</summary>
        public static bool IsAdmin { get; private set; } = true;

        /// <summary>
        /// Does the entry carry the mark that mods give server-synced entries: a tag with a true
        /// `IsAdminOnly` field or property? Each mod declares its own attributes class, so it is
        /// read by reflection.
        /// </summary>
        public static bool IsServerEntry(ConfigEntryBase e)
        {
            var tags = e?.Description?.Tags;
            if (tags == null) return false;
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var tag in tags)
            {
                if (tag == null) continue;
                var t = tag.GetType();
                object v = t.GetField("IsAdminOnly", all)?.GetValue(tag) ?? t.GetProperty("IsAdminOnly", all)?.GetValue(tag);
                if (v is bool b && b) return true;
            }
            return false;
        }

        internal sealed class Syncer : MonoBehaviour
        {
            float next;

            /// <summary>About once a second, on unscaled time, so it holds while the game is paused.</summary>
            void Update()
            {
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + 1f;
                var net = ZNet.instance;
                IsAdmin = net == null || net.IsServer() || net.LocalPlayerIsAdminOrHost();
            }
        }
    }
}
