// Stand-in for the game's network and world classes (Valheim's ZNet, ZNetScene, ZoneSystem), not
// the game: one process plays the server, or a client of a server that is not here. Host-side
// entry points are marked "Host's part".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetPeer
{
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
    }

    public static ZNet instance;

    private bool m_isServer;
    private bool m_isAdmin;
    private string m_worldName;
    private string m_serverName;
    private string m_serverHost;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;

    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_isAdmin;

    public List<ZNetPeer> GetPeers() => m_peers;

    /// Everyone in the world the stand-in knows by name: the local player, once spawned.
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (Player.m_localPlayer != null) list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName() });
        return list;
    }

    public string GetWorldName() => m_worldName;

    /// The server's name as the server list shows it: a joined server's, or this host's when it
    /// is open to others; null in single player.
    public string GetServerName() => m_serverName;

    /// The joined server's address (host:port); null on the server itself.
    public string GetServerHost() => m_serverHost;

    /// Host's part: the player loads a world as its server: single player, or hosting it for
    /// others under serverName.
    public static ZNet StartServer(string worldName, string serverName = null)
        => Load(true, false, worldName, serverName, null);

    /// Host's part: the player joins someone's server, on its admin list or not.
    public static ZNet Join(bool admin, string worldName = "Dedicated", string serverName = "Viking server",
        string serverHost = "valheim.example.net:2456")
    {
        var net = Load(false, admin, worldName, serverName, serverHost);
        net.m_peers.Add(new ZNetPeer());
        return net;
    }

    /// Host's part: the server puts the local player on its admin list or takes them off it.
    public static void SetAdmin(bool admin)
    {
        if (instance != null) instance.m_isAdmin = admin;
    }

    private static ZNet Load(bool server, bool admin, string worldName, string serverName, string serverHost)
    {
        Game.Boot();
        if (Game.instance != null) throw new InvalidOperationException("A world is already running; Game.Logout first");
        var main = new GameObject("_GameMain");
        main.AddComponent<Game>();
        var net = main.AddComponent<ZNet>();
        net.m_isServer = server;
        net.m_isAdmin = admin;
        net.m_worldName = worldName;
        net.m_serverName = serverName;
        net.m_serverHost = serverHost;
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        Hud.Create(Game.s_gui.transform);
        return net;
    }
}

/// The network objects loaded near the player.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly List<GameObject> m_instances = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        foreach (var go in m_instances) if (go != null) UnityEngine.Object.Destroy(go);
        m_instances.Clear();
    }

    public int NrOfInstances() => m_instances.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(string prefabName, Vector3 position)
    {
        var go = new GameObject(prefabName);
        go.transform.position = position;
        m_instances.Add(go);
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        m_instances.Remove(go);
        UnityEngine.Object.Destroy(go);
    }
}

/// Zones of 64 m: the ones around the local player are spawned, far ones are taken down.
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private const float c_zoneSize = 64f;
    private static readonly string[] s_prefabs = { "Beech1", "Rock1", "Bush01" };
    private readonly Dictionary<(int, int), List<GameObject>> m_zones = new Dictionary<(int, int), List<GameObject>>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        var p = Player.m_localPlayer;
        if (p == null || ZNetScene.instance == null) return;
        var pos = p.transform.position;
        int zx = Mathf.FloorToInt(pos.x / c_zoneSize), zy = Mathf.FloorToInt(pos.z / c_zoneSize);
        for (int dy = -1; dy <= 1; dy++)
            for (int dx = -1; dx <= 1; dx++)
                if (!m_zones.ContainsKey((zx + dx, zy + dy))) SpawnZone(zx + dx, zy + dy);
        foreach (var z in m_zones.Keys.Where(z => Math.Abs(z.Item1 - zx) > 2 || Math.Abs(z.Item2 - zy) > 2).ToList())
        {
            foreach (var go in m_zones[z]) ZNetScene.instance.Destroy(go);
            m_zones.Remove(z);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SpawnZone(int zoneX, int zoneY)
    {
        var objects = new List<GameObject>();
        for (int i = 0; i < s_prefabs.Length; i++)
            objects.Add(ZNetScene.instance.CreateObject(s_prefabs[i],
                new Vector3((zoneX + 0.25f * (i + 1)) * c_zoneSize, 0f, (zoneY + 0.5f) * c_zoneSize)));
        m_zones[(zoneX, zoneY)] = objects;
        return true;
    }
}
