// Stand-in for the game's environment and spawning (EnvMan, ZoneSystem, GlobalKeys, Location,
// OfferingBowl, CreatureSpawner, SpawnArea, SpawnSystem, Attack) and its damageable resources
// (TreeBase, MineRock, MineRock5, Destructible, RandomFlyingBird).
using System;
using System.Collections.Generic;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public static float s_dayLengthSec = 1800f;
    public string m_debugEnv = "";
    public string m_currentEnv = "Clear";

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // Day runs from a quarter to three quarters of the day cycle.
    public static bool IsDay()
    {
        float fraction = (float)(ZNet.instance.GetTimeSeconds() % s_dayLengthSec / s_dayLengthSec);
        return fraction >= 0.25f && fraction < 0.75f;
    }

    private string GetEnvironmentOverride() => string.IsNullOrEmpty(m_debugEnv) ? null : m_debugEnv;

    // The environment in force: an override, else the biome's.
    public string GetCurrentEnvironment() => GetEnvironmentOverride() ?? m_currentEnv;

    public bool IsWet() => GetCurrentEnvironment().Contains("Rain") || GetCurrentEnvironment().Contains("Storm");
}

public enum GlobalKeys
{
    NoBuildCost,
    PlayerDamage,
    EnemyDamage,
    NoPortals,
    defeated_eikthyr,
    defeated_gdking,
    defeated_bonemass,
    defeated_dragon,
    defeated_goblinking,
    defeated_queen,
    defeated_fader
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
    }

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
}

public class Location : MonoBehaviour
{
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;
}

public class OfferingBowl : MonoBehaviour
{
    public GameObject m_bossPrefab;

    private void Awake()
    {
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;

    public ZNetView Spawn()
    {
        return Instantiate(m_creaturePrefab, transform.position, Quaternion.identity).GetComponent<ZNetView>();
    }
}

public class SpawnArea : MonoBehaviour
{
    public GameObject m_prefab;

    /// <summary>
    /// Always spawns one copy at its own position in this stub, with none of the game's limits on
    /// count, distance or time.
    /// </summary>
    public bool SpawnOne()
    {
        Instantiate(m_prefab, transform.position, Quaternion.identity);
        return true;
    }
}

public class SpawnSystem : MonoBehaviour
{
    public GameObject m_prefab;

    /// <summary>
    /// Spawns on every call here, without the game's biome, time and count checks.
    /// </summary>
    public void UpdateSpawning()
    {
        Instantiate(m_prefab, transform.position, Quaternion.identity);
    }
}

public class Attack
{
    // A hit on the ground: the terrain change (the prefab) is spawned there.
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character)
    {
        return UnityEngine.Object.Instantiate(prefab, hitPoint, Quaternion.identity);
    }
}

public class Damageable : MonoBehaviour
{
    public float m_health = 100f;

    /// <summary>
    /// Subtracts the total damage only: no tool tier or resistance applies, and nothing is
    /// destroyed or dropped at zero health, as it would be in the game.
    /// </summary>
    protected void TakeDamage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
    }
}

public class TreeBase : Damageable
{
    public void RPC_Damage(long sender, HitData hit) => TakeDamage(hit);
}

public class MineRock : Damageable
{
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex) => TakeDamage(hit);
}

public class MineRock5 : Damageable
{
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex) => TakeDamage(hit);
}

public class Destructible : Damageable
{
    public void RPC_Damage(long sender, HitData hit) => TakeDamage(hit);
}

public class RandomFlyingBird : MonoBehaviour
{
}
