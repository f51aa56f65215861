// Stand-in for the game's characters (Valheim's Character, Player, PlayerController, BaseAI,
// HitData), not the game: health, hits, factions, the local player and its messages. Host-side
// entry points are marked "Host's part".
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class Heightmap
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly Biome[] s_rings = { Biome.Meadows, Biome.BlackForest, Biome.Swamp, Biome.Mountain, Biome.Plains, Biome.Mistlands };

    /// The stand-in's world is rings of 1500 m around the centre, ocean beyond 10 km.
    public static Biome FindBiome(Vector3 point)
    {
        float d = Mathf.Sqrt(point.x * point.x + point.z * point.z);
        return d > 10000f ? Biome.Ocean : s_rings[Mathf.Min(s_rings.Length - 1, Mathf.FloorToInt(d / 1500f))];
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_poison;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_poison;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_poison *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_dir;

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public float m_maxHealth = 100f;

    protected void Awake() => s_characters.Add(this);

    protected void OnDestroy()
    {
        s_characters.Remove(this);
        if (Player.m_localPlayer == this) Player.m_localPlayer = null;
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public float GetHealth() => m_health;

    public bool IsDead() => m_health <= 0f;

    /// The damage RPC: the hit's damage comes off health, and the push moves the character along
    /// the hit's direction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || IsDead()) return;
        float damage = hit.GetTotalDamage();
        m_health = Mathf.Max(0f, m_health - damage);
        if (hit.m_pushForce > 0f) transform.position = transform.position + hit.m_dir * hit.m_pushForce;
    }

    /// Host's part: a blow lands on this character, sent to it as the game's damage RPC.
    public void Hit(float damage, float pushForce = 0f)
    {
        var hit = new HitData { m_pushForce = pushForce, m_dir = new Vector3(0f, 0f, 1f) };
        hit.m_damage.m_blunt = damage;
        RPC_Damage(0L, hit);
    }

    /// Host's part: a creature of a faction appears at a place; BaseAI makes it hostile to
    /// players unless it is an animal.
    public static Character Spawn(string name, Faction faction, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var c = go.AddComponent<Character>();
        c.m_name = name;
        c.m_faction = faction;
        go.AddComponent<BaseAI>();
        return c;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;

    /// Host's part: the messages shown to the local player since it spawned, oldest first.
    public static readonly List<string> Messages = new List<string>();

    private string m_playerName = "";

    public string GetPlayerName() => m_playerName;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer || msg == null) return;
        Messages.Add(Localization.instance != null ? Localization.instance.Localize(msg) : msg);
    }

    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    /// Host's part: the local player's character spawns in the running world, at its centre.
    public static Player Spawn(string name = "Ragnar")
    {
        if (Game.instance == null) throw new InvalidOperationException("No world is running: ZNet.StartServer or ZNet.Join first");
        var go = new GameObject("Player");
        go.transform.position = Vector3.zero;
        var p = go.AddComponent<Player>();
        p.m_name = p.m_playerName = name;
        p.m_faction = Faction.Players;
        go.AddComponent<PlayerController>();
        Messages.Clear();
        m_localPlayer = p;
        return p;
    }
}

/// Reads the player's input each frame and walks the character, while TakeInput allows it.
public class PlayerController : MonoBehaviour
{
    private static float s_takeInputDelay;
    public float m_speed = 5f;

    /// Host's part: what TakeInput answered on the last frame.
    public static bool InputTaken { get; private set; }

    public static void SetTakeInputDelay(float delayInSeconds) => s_takeInputDelay = delayInSeconds;

    private void Update()
    {
        float dt = Time.unscaledDeltaTime;
        s_takeInputDelay = Mathf.Max(0f, s_takeInputDelay - dt);
        InputTaken = TakeInput();
        if (!InputTaken) return;
        var move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move.z += 1f;
        if (Input.GetKey(KeyCode.S)) move.z -= 1f;
        if (Input.GetKey(KeyCode.D)) move.x += 1f;
        if (Input.GetKey(KeyCode.A)) move.x -= 1f;
        if (ZInput.IsGamepadActive())
        {
            var stick = Gamepad.current.leftStick.ReadValue();
            move.x += stick.x;
            move.z += stick.y;
        }
        if (move.sqrMagnitude > 0f) transform.position = transform.position + move * (m_speed * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => s_takeInputDelay <= 0f;
}

/// A creature's mind; here only who is whose enemy.
public class BaseAI : MonoBehaviour
{
    /// Characters of two factions are enemies, except that animals are nobody's.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b || a.m_faction == b.m_faction) return false;
        return a.m_faction != Character.Faction.AnimalsVeg && b.m_faction != Character.Faction.AnimalsVeg;
    }
}
