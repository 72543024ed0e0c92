/*
 * Checks what a Cytenix built by TestWorld.ChargedSkyla lets other players and creatures do near
 * it, by driving the game's own Interact calls, damage RPCs, pickups and spawners. The s_acts
 * table holds one interaction per kind of object, and each entry spawns a fresh object. Passed
 * runs every entry and joins the names of those whose effect showed, so one string comparison
 * reports exactly which were allowed. Tests that spawn players destroy them in a finally block.
 * The power tests compare the damage, fuel and spawn counts they observe against values worked out
 * from GetCytenixPower.
 */
using System;
using System.Linq;
using System.Reflection;
using GalveNor;
using UnityEngine;
using Xunit;

// Jobs 7 (access), 8 (Vinir) and 13 (power), through the game's own interactions, hits and spawns.
public class AccessTests
{
    /// <summary>
    /// The counter only goes up and is incremented before use. So the first stranger gets id 7001
    /// and, unnamed, is called P7001, and no two strangers in one run share an id.
    /// </summary>
    private static long s_nextId = 7000;
    /// <summary>
    /// There are ten keys: the eight public_use_ names from the list, plus public_pickup_factory
    /// and public_pickable.
    /// </summary>
    private static readonly string[] s_publicKeys = "container door sign itemstand beehive fermenter ship wagon".Split(' ')
        .Select(k => "public_use_" + k).Concat(new[] { "public_pickup_factory", "public_pickable" }).ToArray();
    private static GameObject Wood => ObjectDB.instance.GetItemPrefab("Wood");
    private static GameObject Stone => ObjectDB.instance.GetItemPrefab("Stone");

    private static Player Stranger(Vector3 pos, string name = null) => GameHost.SpawnPlayer(++s_nextId, name ?? "P" + s_nextId, pos, false);

    // A fresh Skýla with every public setting off (as its config window stores them).
    private static Cytenix PrivateSkyla(Vector3 spot, Player creator = null)
    {
        // Every public key is written false explicitly, so no result rests on what the ZDO returns
        // for a key never set.
        Cytenix skyla = TestWorld.ChargedSkyla(creator ?? TestWorld.Local, spot, 0.1f);
        SetPublic(skyla, false, s_publicKeys);
        return skyla;
    }

    private static void SetPublic(Cytenix skyla, bool on, params string[] keys)
    {
        // Each key is stored as a bool on the Skýla's ZDO. For example, SetPublic(skyla, true,
        // "public_use_door") opens doors to strangers and nothing else.
        foreach (string key in keys)
            skyla.GetComponent<ZNetView>().GetZDO().Set(key, on);
    }

    // A 100-point hit by `by` through the target's damage RPC; returns the health it lost.
    private static float Hit(Component target, Character by)
    {
        var hit = new HitData(100f, by);
        // A piece reports its health through GetHealth, so its loss is the difference across the
        // RPC.
        if (target is WearNTear piece)
        {
            float before = piece.GetHealth();
            piece.RPC_Damage(0L, hit);
            return before - piece.GetHealth();
        }
        (target as TreeBase)?.RPC_Damage(0L, hit);
        (target as MineRock)?.RPC_Hit(0L, hit, 0);
        (target as MineRock5)?.RPC_Damage(0L, hit, 0);
        (target as Destructible)?.RPC_Damage(0L, hit);
        // For the other targets, each null-conditional call runs only when its cast matches. The
        // loss is read as 100 minus m_health: a target left at 40 gives 60, and one left at 100
        // gives 0.
        return 100f - ((Damageable)target).m_health;
    }

    // Each interaction on a fresh object at `at`; true when its effect happened.
    private static readonly (string name, Func<Player, Vector3, bool> act)[] s_acts =
    {
        ("door", (p, at) => { var d = TestWorld.Spawn<Door>(at); d.Interact(p, false, false); return d.m_state == 1; }),
        ("container", (p, at) => { var c = TestWorld.Spawn<Container>(at); c.Interact(p, false, false); return c.m_inUse; }),
        ("sign", (p, at) => { var s = TestWorld.Spawn<Sign>(at); s.Interact(p, false, false); return s.m_editing; }),
        ("portal", (p, at) => { var t = TestWorld.Spawn<TeleportWorld>(at); t.Interact(p, false, false); return t.m_lastTraveller == p; }),
        ("itemstand", (p, at) => { var s = TestWorld.Spawn<ItemStand>(at); s.m_item = Wood.GetComponent<ItemDrop>().m_itemData; s.Interact(p, false, false); return s.m_item == null; }),
        ("armorstand", (p, at) => { var s = TestWorld.Spawn<ArmorStand>(at); p.GetInventory().AddItem(Wood, 1); return s.UseItem(null, p, p.GetInventory().GetItem("$item_wood")) && s.m_slots.Count == 1; }),
        ("beehive", (p, at) => { var b = TestWorld.Spawn<Beehive>(at); b.Interact(p, false, false); return b.m_honey == 1; }),
        ("fermenter", (p, at) => { var f = TestWorld.Spawn<Fermenter>(at); f.Interact(p, false, false); return f.m_tapped; }),
        ("smelter output", (p, at) =>
        {
            var s = TestWorld.Spawn<Smelter>(at);
            // The smelter gets one Wood-to-Stone conversion and a fuel value of 1, so
            // UpdateSmelter has an input to turn into output.
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = Wood.GetComponent<ItemDrop>(), m_to = Stone.GetComponent<ItemDrop>() });
            s.GetComponent<ZNetView>().GetZDO().Set("fuel", 1f);
            s.UpdateSmelter(1f, "Wood", 1f);
            // Single fails the act unless exactly one ItemDrop lies exactly at `at`. That is why
            // repeated Passed calls in one test use different points, since a refused stranger
            // leaves the output behind.
            GameObject output = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single(d => d.transform.position == at).gameObject;
            // Success needs Pickup to return true and the drop to read as null afterwards, which
            // in the UnityEngine stub means it was destroyed.
            return p.Pickup(output) && output == null;
        }),
        ("removal", (p, at) => { var piece = TestWorld.Spawn<Piece>(at); p.RemovePiece(piece); return piece == null; }),
        ("piece", (p, at) => Hit(TestWorld.Spawn<WearNTear>(at), p) > 0f),
        ("tree", (p, at) => Hit(TestWorld.Spawn<TreeBase>(at), p) > 0f),
        ("rock", (p, at) => Hit(TestWorld.Spawn<MineRock>(at), p) > 0f),
        ("rock5", (p, at) => Hit(TestWorld.Spawn<MineRock5>(at), p) > 0f),
        ("destructible", (p, at) => Hit(TestWorld.Spawn<Destructible>(at), p) > 0f),
        ("terrain", (p, at) => Attack.SpawnOnHitTerrain(at, new GameObject("dig"), p) != null),
        ("autopickup", (p, at) =>
        {
            // The drop is made at the player's own position.
            GameObject drop = UnityEngine.Object.Instantiate(Wood, p.transform.position, Quaternion.identity);
            // AutoPickup is non-public, so it is reached by reflection with 0.02f as its only
            // argument. Success shows as the drop being destroyed.
            typeof(Player).GetMethod("AutoPickup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(p, new object[] { 0.02f });
            return drop == null;
        }),
    };
    /// <summary>
    /// All is every act name joined in table order. It is what Passed returns when nothing is
    /// refused.
    /// </summary>
    private static readonly string All = string.Join(",", s_acts.Select(a => a.name));

    // The player stands 5 m from `at` and tries everything there; the names of what worked.
    private static string Passed(Player p, Vector3 at)
    {
        // The player is moved 5 m along z from `at`. So where `at` lies, inside or outside the
        // Skýla's radius, decides the case, not where the player started.
        p.transform.position = at + new Vector3(0f, 0f, 5f);
        // Where keeps table order, so the result compares directly with All or with a single name
        // such as "door".
        return string.Join(",", s_acts.Where(a => a.act(p, at)).Select(a => a.name));
    }

    [Fact]
    public void ActiveSkylaRefusesStrangersButNotItsCreatorNorOutsideOrWhenOff()
    {
        Vector3 spot = TestWorld.NewSpot();
        Player stranger = Stranger(spot), creator = Stranger(spot);
        Cytenix skyla = PrivateSkyla(spot, creator);
        try
        {
            // A stranger 3 m from the Skýla is refused every act, so the result is the empty
            // string.
            Assert.Equal("", Passed(stranger, spot + new Vector3(3f, 0f, 0f)));
            // The creator passes every act.
            Assert.Equal(All, Passed(creator, spot + new Vector3(-3f, 0f, 0f)));
            SetPublic(skyla, true, "public_use_door");
            // With only public_use_door on, the stranger opens doors and is refused the rest.
            Assert.Equal("door", Passed(stranger, spot + new Vector3(0f, 0f, -3f)));
            // GetRadius() plus 8 m puts `at` outside the Skýla, where the stranger is refused
            // nothing.
            Assert.Equal(All, Passed(stranger, spot + new Vector3(skyla.GetRadius() + 8f, 0f, 0f)));
            // A plain Interact by the creator must return true and leave the Skýla inactive. After
            // that, a stranger 3 m away passes everything.
            Assert.True(skyla.Interact(creator, false, false));
            Assert.False(skyla.IsActive());
            Assert.Equal(All, Passed(stranger, spot + new Vector3(3f, 0f, 3f)));
        }
        finally
        {
            ZNetScene.instance.Destroy(stranger.gameObject);
            ZNetScene.instance.Destroy(creator.gameObject);
        }
    }

    [Fact]
    public void TombstoneOpensCartAndShipCreatorsPassAndOnlyFlaggedPickablesAreGuarded()
    {
        Vector3 spot = TestWorld.NewSpot();
        Cytenix skyla = PrivateSkyla(spot);
        Player stranger = Stranger(spot), owner = Stranger(spot);
        try
        {
            Container tomb = TestWorld.Spawn<Container>(spot);
            tomb.gameObject.AddComponent<TombStone>();
            // A container that also carries TombStone opens for a stranger despite the private
            // Skýla.
            Assert.True(tomb.Interact(stranger, false, false) && tomb.m_inUse);

            Vagon cart = TestWorld.Spawn<Vagon>(spot);
            // The cart's Piece names the owner as creator. The stranger is refused, and the
            // owner's Interact attaches the cart to him.
            cart.gameObject.AddComponent<Piece>().SetCreator(owner.GetPlayerID());
            Assert.False(cart.Interact(stranger, false, false));
            Assert.True(cart.Interact(owner, false, false) && cart.m_attachedTo == owner);

            Ship ship = TestWorld.Spawn<Ship>(spot);
            ship.gameObject.AddComponent<Piece>().SetCreator(owner.GetPlayerID());
            // The helm and the hold are spawned under the ship's transform, so both fall under the
            // ship's creator check.
            ShipControlls helm = TestWorld.Spawn<ShipControlls>(spot, ship.transform);
            helm.m_ship = ship;
            Container hold = TestWorld.Spawn<Container>(spot, ship.transform);
            // The || means the assert holds only if both the helm and the hold refuse the
            // stranger.
            Assert.False(helm.Interact(stranger, false, false) || hold.Interact(stranger, false, false));
            Assert.True(helm.Interact(owner, false, false) && ship.m_controller == owner);
            // Only public_use_ship is turned on, yet the hold then opens to the stranger. A
            // container on a ship is governed by the ship key, not the container key.
            SetPublic(skyla, true, "public_use_ship");
            Assert.True(hold.Interact(stranger, false, false) && hold.m_inUse);

            // Wild berries and loose stones stay free; a grown crop is guarded.
            Pickable berries = TestWorld.Spawn<Pickable>(spot);
            berries.m_itemPrefab = Wood;
            Assert.True(berries.Interact(stranger, false, false) && berries.m_picked);
            PickableItem stone = TestWorld.Spawn<PickableItem>(spot);
            stone.m_itemPrefab = Stone.GetComponent<ItemDrop>();
            Assert.True(stone.Interact(stranger, false, false) && stone == null);
            GameObject loose = UnityEngine.Object.Instantiate(Stone, spot, Quaternion.identity);
            Assert.True(stranger.Pickup(loose) && loose == null);

            Plant plant = TestWorld.Spawn<Plant>(spot);
            // The grown prefab is an AssetBundle asset given ZNetView and Pickable before Grow, so
            // the grown copy carries both.
            plant.m_grownPrefabs = new[] { AssetBundle.CreatePrefab("Crop") };
            plant.m_grownPrefabs[0].AddComponent<ZNetView>();
            plant.m_grownPrefabs[0].AddComponent<Pickable>().m_itemPrefab = Wood;
            Pickable crop = plant.Grow().GetComponent<Pickable>();
            Assert.False(crop.Interact(stranger, false, false) || crop.m_picked);
            // TestWorld.Local passes because PrivateSkyla was called without a creator, which
            // makes Local the creator.
            Assert.True(crop.Interact(TestWorld.Local, false, false) && crop.m_picked);
        }
        finally
        {
            ZNetScene.instance.Destroy(stranger.gameObject);
            ZNetScene.instance.Destroy(owner.gameObject);
        }
    }

    [Fact]
    public void CtrlEByCreatorTogglesNearestPlayerAsVinirAndOthersAreToldWhy()
    {
        Vector3 spot = TestWorld.NewSpot();
        Cytenix skyla = PrivateSkyla(spot);
        // Near stands at 10 m and far at 12.5 m, so near is the closer of the two to the creator.
        Player near = Stranger(spot + new Vector3(10f, 0f, 0f), "Near"), far = Stranger(spot + new Vector3(12.5f, 0f, 0f), "Far");
        TestWorld.Local.transform.position = spot;
        Func<Player, bool> opens = p => { var d = TestWorld.Spawn<Door>(spot); d.Interact(p, false, false); return d.m_state == 1; };
        // ctrlE requires Interact to return true and returns the message last shown to that
        // player.
        Func<Player, string> ctrlE = p => { Assert.True(skyla.Interact(p, false, false)); return p.m_lastMessage; };
        try
        {
            // LeftControl is held for the whole test, so each Interact on the Skýla is taken as
            // Ctrl+E.
            ZInput.SetKey(KeyCode.LeftControl, true);
            // The nearest player becomes Vinir. Near then opens a door in the private area, while
            // far, 2.5 m further out, is still refused.
            Assert.Equal("Near is now Vinir.", ctrlE(TestWorld.Local));
            Assert.True(skyla.IsActive() && opens(near));
            Assert.False(opens(far));
            // Near's own Ctrl+E is refused with a message and changes nothing, so near can still
            // open the door.
            Assert.Equal("Only the Skýla creator can manage Vinir.", ctrlE(near));
            Assert.True(opens(near));
            // A second Ctrl+E by the creator on the same nearest player removes Vinir again.
            Assert.Equal("Near is no longer Vinir.", ctrlE(TestWorld.Local));
            Assert.False(opens(near));
            TestWorld.Local.transform.position = spot - new Vector3(3f, 0f, 0f);
            // With Local moved 3 m the other way, near is 13 m away instead of 10 m, and no one is
            // granted Vinir.
            Assert.Equal("No nearby player to grant Vinir.", ctrlE(TestWorld.Local));
            Assert.False(opens(near));
        }
        finally
        {
            // The key and Local's position are restored so later tests do not run with Control
            // held or Local off the origin.
            ZInput.SetKey(KeyCode.LeftControl, false);
            TestWorld.Local.transform.position = Vector3.zero;
            ZNetScene.instance.Destroy(near.gameObject);
            ZNetScene.instance.Destroy(far.gameObject);
        }
    }

    // A creature's hit on a piece, tree, rock, multi-part rock, destructible and bird at `at`: the damage each took.
    private static float[] CreatureHits(Vector3 at)
    {
        Destructible bird = TestWorld.Spawn<Destructible>(at);
        // The bird is a Destructible carrying RandomFlyingBird, listed last so it lines up with
        // the last expected value.
        bird.gameObject.AddComponent<RandomFlyingBird>();
        // The order matches the expected arrays: piece, tree, rock, multi-part rock, destructible,
        // bird.
        Component[] targets = { TestWorld.Spawn<WearNTear>(at), TestWorld.Spawn<TreeBase>(at), TestWorld.Spawn<MineRock>(at), TestWorld.Spawn<MineRock5>(at), TestWorld.Spawn<Destructible>(at), bird };
        Character creature = TestWorld.Spawn<Character>(at);
        return targets.Select(t => Hit(t, creature)).ToArray();
    }

    [Fact]
    public void CreatureHitsAreScaledByOneMinusPowerBlockedAtFullAndBirdsUntouched()
    {
        Vector3 spot = TestWorld.NewSpot();
        Cytenix skyla = TestWorld.ChargedSkyla(TestWorld.Local, spot, 0.5f);
        // A shielded target keeps a 100-point hit scaled by 1 minus power, so a power of 0.5 would
        // give 50.
        float left = 100f * (1f - skyla.GetCytenixPower());
        // Five targets lose the scaled amount, and the bird loses the full 100.
        Assert.Equal(new[] { left, left, left, left, left, 100f }, CreatureHits(spot + new Vector3(3f, 0f, 0f)));
        TestWorld.ChargeTo(skyla, 1f);
        // At power 1 the scale is 0, so the five shielded targets lose nothing and the bird still
        // loses 100.
        Assert.Equal(new[] { 0f, 0f, 0f, 0f, 0f, 100f }, CreatureHits(spot + new Vector3(-3f, 0f, 0f)));

        // A weaker Skýla inside the full one: its own block takes the hit by its own power.
        Cytenix weak = TestWorld.ChargedSkyla(TestWorld.Local, spot + new Vector3(4f, 0f, 0f), 0.3f);
        // The weak Skýla stands 4 m inside the full one. Its own WearNTear loses 100 times 1 minus
        // its own power, checked to three decimals, not 0.
        Assert.Equal(100f * (1f - weak.GetCytenixPower()), Hit(weak.GetComponent<WearNTear>(), TestWorld.Spawn<Character>(spot)), 3);
        // The strongest power covering the weak Skýla's position is still the full one's 1.
        Assert.Equal(1f, Cytenix.FindMaxCytenixPower(weak.transform.position));
    }

    [Fact]
    public void SpawnersStopAtNinetyNinePercentPowerAndFireplacesGetBurnedFuelBack()
    {
        Vector3 spot = TestWorld.NewSpot();
        Cytenix skyla = TestWorld.ChargedSkyla(TestWorld.Local, spot, 0.5f);
        // The configured power-up time is saved here and put back in the finally block, since the
        // test changes it twice.
        int powerUpTime = CytenixConfig.s_cytenixPowerUpTime.Value;
        GameObject boar = AssetBundle.CreatePrefab("Boar");
        boar.AddComponent<ZNetView>();
        boar.AddComponent<Character>();
        Func<Vector3, int> spawned = at =>
        {
            // One CreatureSpawner, one SpawnArea and one SpawnSystem are placed at `at`, all using
            // the Boar prefab. Each is fired once.
            var (spawner, area, system) = (TestWorld.Spawn<CreatureSpawner>(at), TestWorld.Spawn<SpawnArea>(at), TestWorld.Spawn<SpawnSystem>(at));
            spawner.m_creaturePrefab = area.m_prefab = system.m_prefab = boar;
            spawner.Spawn();
            area.SpawnOne();
            system.UpdateSpawning();
            // Clones are named "Boar(Clone)", hence StartsWith. So 3 means every spawner produced
            // one creature at `at`.
            return UnityEngine.Object.FindObjectsOfType<Character>().Count(c => c.name.StartsWith("Boar") && c.transform.position == at);
        };
        // Fuel is read from the fire's ZDO, with 0 when it is unset.
        Func<Fireplace, float> fuel = f => f.GetComponent<ZNetView>().GetZDO().GetFloat("fuel", 0f);
        try
        {
            // Fuel burned in the same frames by a fire at power 0.5 and by one outside.
            CytenixConfig.s_cytenixPowerUpTime.Value = 1000000;
            // The power is read once, and the inside expectation below uses this value.
            float power = skyla.GetCytenixPower();
            Fireplace inside = TestWorld.Spawn<Fireplace>(spot + new Vector3(2f, 0f, 0f));
            Fireplace outside = TestWorld.Spawn<Fireplace>(spot + new Vector3(100f, 0f, 0f));
            foreach (Fireplace fire in new[] { inside, outside })
                fire.GetComponent<ZNetView>().GetZDO().Set("fuel", 5f);
            Frame.Run(4.5f, 0.25f);
            Assert.True(fuel(outside) < 4f);
            // Inside must burn the outside amount times 1 minus power. If outside ends at 3.5 (1.5
            // burned) and power is 0.5, inside must hold 5 − 0.75 = 4.25.
            Assert.Equal(5f - (5f - fuel(outside)) * (1f - power), fuel(inside), 3);

            CytenixConfig.s_cytenixPowerUpTime.Value = 100;
            TestWorld.ChargeTo(skyla, 0.98f);
            // At 0.98 all three spawners still produce a Boar.
            Assert.Equal(3, spawned(spot + new Vector3(0f, 0f, 3f)));
            TestWorld.ChargeTo(skyla, 0.99f);
            // At 0.99 none do, and a new point is used so the Boars from the previous call are not
            // counted.
            Assert.Equal(0, spawned(spot + new Vector3(0f, 0f, -3f)));
            Frame.Run(2.5f, 0.25f);
            // After further frames, the inside fire holds exactly its m_maxFuel.
            Assert.Equal(inside.m_maxFuel, fuel(inside));
        }
        finally
        {
            // The saved power-up time is restored even when an assert fails, so later tests see
            // the configured value.
            CytenixConfig.s_cytenixPowerUpTime.Value = powerUpTime;
        }
    }
}
