/*
 * Follows a Skýla's life as the local player (id 42) and a stranger (id 77) act on it. Placement
 * takes its radius from the area budget and from nearby Skýlas, and is refused near an armed boss
 * altar. Interaction switches it on and off while it charges, and removal gives its chimes back as
 * drops. After each step the tests check the player, the Skýla's ZDO and the server's list.
 * ServerListed both reads that list and, by respawning, refreshes the local player's remaining
 * area, so tests call it after every change to the area limit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GalveNor;
using UnityEngine;
using Xunit;

// Jobs 5, 6 and 16: placing, activating and charging, and removing a Skýla.
public class PlacementTests
{
    private static Player Local => TestWorld.Local;

    // The server's list of the local player's Skýlas, as it answers RequestInfo on respawn:
    // it force-sends each listed ZDO to the asking peer.
    private static List<ZDOID> ServerListed()
    {
        // Only forced sends added after this mark belong to the respawn below.
        int from = ZDOMan.instance.m_forcedSends.Count;
        // Respawning makes the client send RequestInfo; the server answers by force-sending each
        // of the player's Skýlas.
        Local.OnRespawn();
        // Keeps only the sends addressed to this process's own UID.
        return ZDOMan.instance.m_forcedSends.Skip(from).Where(p => p.Key == ZNet.GetUID()).Select(p => p.Value).ToList();
    }

    private static ZDOID Id(Cytenix cytenix) => cytenix.GetComponent<ZNetView>().GetZDO().m_uid;

    /// <summary>
    /// The Skýla's Hammer piece, for driving the placement ghost directly instead of through
    /// TestWorld.PlaceSkyla.
    /// </summary>
    private static Piece SkylaPiece() => ZNetScene.instance.GetPrefab(Cytenix.s_prefabName).GetComponent<Piece>();

    private static Player Stranger(Vector3 at) => GameHost.SpawnPlayer(77L, "Stranger", at, false);

    [Fact]
    public void PlacingGivesCreatorBudgetedRadiusPublicDefaultsAndServerEntry()
    {
        Vector3 spot = TestWorld.NewSpot();
        float limit = CytenixConfig.s_totalCytenixAreaLimit.Value;
        try
        {
            // The budget left is the area limit less what the player's other Skýlas use.
            ServerListed();
            // Measuring the spent area first lets the new limit be set relative to it, whatever
            // Skýlas earlier tests left behind.
            float used = limit - LocalManager.GetRemainingArea();
            // 10000 m² is far more than a 15 m circle needs (about 706.9), so the default radius
            // is not cut.
            CytenixConfig.s_totalCytenixAreaLimit.Value = used + 10000f;
            ServerListed();
            Cytenix cytenix = TestWorld.PlaceSkyla(Local, spot);
            Assert.Equal(42L, cytenix.GetComponent<Piece>().GetCreator());
            Assert.Equal(42L, cytenix.GetOwner());
            Assert.Equal(15f, cytenix.GetRadius());
            foreach (string key in new[] { "public_use_container", "public_use_door", "public_use_sign", "public_use_itemstand",
                "public_use_beehive", "public_use_fermenter", "public_pickup_factory", "public_pickable", "public_use_ship",
                "public_use_wagon", "weather_protection", "mist_protection" })
                Assert.True(cytenix.GetComponent<ZNetView>().GetZDO().GetBool(key), key);
            Assert.Equal((int)PerkConfig.WeatherMode.WEATHER_NONE, cytenix.GetComponent<ZNetView>().GetZDO().GetInt(Cytenix.c_zdoWeatherMode, -1));
            // A new Skýla stays inactive until its creator switches it on.
            Assert.False(cytenix.IsActive());
            Assert.Contains(Id(cytenix), ServerListed());
            // The creator's own Skýla 20 m away leaves a new one its 15 m; another player's cuts it to 5.
            Cytenix own = TestWorld.PlaceSkyla(Local, spot + new Vector3(20f, 0f, 0f));
            Assert.Equal(15f, own.GetRadius());
            Player stranger = Stranger(spot);
            Cytenix foreign = TestWorld.PlaceSkyla(stranger, spot - new Vector3(20f, 0f, 0f));
            // 20 m from the first Skýla, whose radius is 15, leaves 20 − 15 = 5 m.
            Assert.Equal(5f, foreign.GetRadius(), 2);
            stranger.RemovePiece(foreign.GetComponent<Piece>());
            ZNetScene.instance.Destroy(stranger.gameObject);
            Local.RemovePiece(own.GetComponent<Piece>());
            Local.RemovePiece(cytenix.GetComponent<Piece>());

            // With room for only a 9 m circle left, a fresh Skýla takes radius 9.
            CytenixConfig.s_totalCytenixAreaLimit.Value = used + Mathf.PI * 81f;
            ServerListed();
            Cytenix small = TestWorld.PlaceSkyla(Local, TestWorld.NewSpot());
            Assert.Equal(9f, small.GetRadius(), 2);
            Local.RemovePiece(small.GetComponent<Piece>());
        }
        finally
        {
            // Restores the limit, then respawns so the local budget follows it.
            CytenixConfig.s_totalCytenixAreaLimit.Value = limit;
            ServerListed();
        }
    }

    [Fact]
    public void ArmedBossAltarWithinExclusionRadiusRefusesPlacement()
    {
        Vector3 spot = TestWorld.NewSpot();
        // The bowl stands 40 m away; without a boss prefab it does not block placement.
        OfferingBowl altar = new GameObject("offeraltar").AddComponent<OfferingBowl>();
        altar.transform.position = spot + new Vector3(40f, 0f, 0f);
        float exclusion = CytenixConfig.s_bossAltarExclusionRadius.Value;
        try
        {
            // Unarmed (a crafting altar): placement goes through.
            Cytenix near = TestWorld.PlaceSkyla(Local, spot);
            Local.RemovePiece(near.GetComponent<Piece>());

            altar.m_bossPrefab = new GameObject("Eikthyr");
            // Counted so the test can show that the refused attempt adds nothing to the local
            // list.
            int before = Cytenix.s_localCytenixList.Count;
            Local.SetSelectedPiece(SkylaPiece(), spot);
            Assert.Equal(Player.PlacementStatus.NoBuildZone, Local.GetPlacementStatus());
            Assert.False(Local.IsPlacementGhostValid());
            Assert.False(Local.TryPlacePiece(SkylaPiece()));
            // The message gives the distance and the exclusion radius, which is 250 m in this run.
            Assert.Equal("Too close to a boss altar (40m of 250m).", Local.m_lastMessage);
            Assert.Equal(before, Cytenix.s_localCytenixList.Count);
            // Beyond the radius the altar doesn't matter.
            Local.SetSelectedPiece(SkylaPiece(), spot - new Vector3(211f, 0f, 0f));
            Assert.Equal(Player.PlacementStatus.Valid, Local.GetPlacementStatus());
            Local.SetSelectedPiece(null, spot);

            // An exclusion radius of 0 turns the guard off.
            CytenixConfig.s_bossAltarExclusionRadius.Value = 0f;
            Cytenix allowed = TestWorld.PlaceSkyla(Local, spot);
            Local.RemovePiece(allowed.GetComponent<Piece>());
        }
        finally
        {
            CytenixConfig.s_bossAltarExclusionRadius.Value = exclusion;
            Local.SetSelectedPiece(null, spot);
            Object.Destroy(altar.m_bossPrefab);
            Object.Destroy(altar.gameObject);
        }
    }

    [Fact]
    public void CreatorActivatesAndPowerLightAndHoverTextFollowTheCharge()
    {
        Vector3 spot = TestWorld.NewSpot();
        int powerUp = CytenixConfig.s_cytenixPowerUpTime.Value;
        Cytenix cytenix = TestWorld.PlaceSkyla(Local, spot);
        Light light = cytenix.GetComponent<Light>();
        try
        {
            // With a 20 s power-up, power grows by about 1/20 each second.
            CytenixConfig.s_cytenixPowerUpTime.Value = 20;
            Assert.True(cytenix.Interact(Local, false, false));
            Assert.True(cytenix.IsActive());
            // Half the power-up time gives a power near 0.5; the range allows for frame steps.
            Frame.Run(10f);
            float power = cytenix.GetCytenixPower();
            Assert.InRange(power, 0.35f, 0.6f);
            // The light's intensity stays at most three times the power; the small slack covers
            // float rounding.
            Assert.InRange(light.intensity, 0f, 3f * power + 1e-4f);
            Match hover = Regex.Match(cytenix.GetHoverText(), @"Power: (\d+)% \(full in 0m (\d+)s\)");
            Assert.Equal($"{power * 100:0}", hover.Groups[1].Value);
            // Seconds left are (1 − power)·20, shown rounded down: at power 0.5 the text reads 9
            // or 10.
            Assert.InRange(int.Parse(hover.Groups[2].Value), (1f - power) * 20f - 1f, (1f - power) * 20f);
            // 22 s in all is past the 20 s power-up, so the charge is full and the light sits at
            // its cap of 3.
            Frame.Run(12f);
            Assert.Equal(1f, cytenix.GetCytenixPower());
            Assert.Equal(3f, light.intensity);
            Assert.Contains("Power: 100% (full in 0m 0s)", cytenix.GetHoverText());

            Assert.True(cytenix.Interact(Local, false, false));
            Frame.Tick();
            Assert.False(cytenix.IsActive());
            Assert.Equal(0f, cytenix.GetCytenixPower());
            Assert.Equal(0f, light.intensity);
            Assert.Contains("Power: Inactive", cytenix.GetHoverText());
        }
        finally
        {
            CytenixConfig.s_cytenixPowerUpTime.Value = powerUp;
            Local.RemovePiece(cytenix.GetComponent<Piece>());
        }
    }

    [Fact]
    public void ReactivationKeepsOrRestartsChargeAndStrangersChangeNothing()
    {
        Vector3 spot = TestWorld.NewSpot();
        bool persist = CytenixConfig.s_persistChargeOnToggle.Value;
        int powerUp = CytenixConfig.s_cytenixPowerUpTime.Value;
        Cytenix cytenix = TestWorld.ChargedSkyla(Local, spot);
        Player stranger = Stranger(spot);
        try
        {
            // The stranger's interaction returns true but only brings a refusal message; the Skýla
            // stays active at full power.
            Assert.True(cytenix.Interact(stranger, false, false));
            Assert.Equal("You are not permitted.", stranger.m_lastMessage);
            Assert.True(cytenix.IsActive());
            Assert.Equal(1f, cytenix.GetCytenixPower());

            // With charge kept on toggle, switching off for 3 s and on again leaves the power at
            // 1.
            CytenixConfig.s_persistChargeOnToggle.Value = true;
            cytenix.Interact(Local, false, false);
            Frame.Run(3f);
            cytenix.Interact(Local, false, false);
            Assert.Equal(1f, cytenix.GetCytenixPower());

            CytenixConfig.s_persistChargeOnToggle.Value = false;
            cytenix.Interact(Local, false, false);
            Assert.True(cytenix.Interact(stranger, false, false));
            Assert.False(cytenix.IsActive());
            // With charge not kept, the creator's switch-on starts charging again from 0.
            cytenix.Interact(Local, false, false);
            Assert.True(cytenix.IsActive());
            Assert.Equal(0f, cytenix.GetCytenixPower());
        }
        finally
        {
            CytenixConfig.s_persistChargeOnToggle.Value = persist;
            CytenixConfig.s_cytenixPowerUpTime.Value = powerUp;
            ZNetScene.instance.Destroy(stranger.gameObject);
            Local.RemovePiece(cytenix.GetComponent<Piece>());
        }
    }

    [Fact]
    public void OnlyThePermittedRemoveItAndItsChimesDropAsItems()
    {
        Vector3 spot = TestWorld.NewSpot();
        // Taken before placing, to show that removal hands back the Skýla's whole area.
        float remaining = LocalManager.GetRemainingArea();
        Cytenix cytenix = TestWorld.PlaceSkyla(Local, spot);
        Player stranger = Stranger(spot);
        try
        {
            foreach (Cytenix.ChimeType chime in new[] { Cytenix.ChimeType.CHIME_SNOW, Cytenix.ChimeType.CHIME_FARMING })
            {
                GameObject prefab = PerkConfig.s_chimePrefabMap[chime];
                Local.GetInventory().AddItem(prefab, 1);
                Assert.True(cytenix.UseItem(Local, Local.GetInventory().GetItem(prefab.name, isPrefabName: true)));
            }
            Piece piece = cytenix.GetComponent<Piece>();
            ZDOID id = Id(cytenix);

            Assert.False(stranger.RemovePiece(piece));
            Assert.True(cytenix);
            // A refused removal drops nothing.
            Assert.Empty(DropsAt(spot));

            Assert.True(Local.RemovePiece(piece));
            Assert.False(cytenix);
            Assert.Equal(remaining, LocalManager.GetRemainingArea(), 1);
            List<string> drops = DropsAt(spot);
            // Ordinal order puts the "$"-prefixed names first; the two chimes drop alongside stone
            // and wood.
            Assert.Equal(new[] { "$item_stone", "$item_wood", "Chime of Fertility", "Snow Chime" }, drops.OrderBy(n => n, System.StringComparer.Ordinal));
            Assert.DoesNotContain(cytenix, Cytenix.s_localCytenixList);
            Assert.DoesNotContain(id, ServerListed());
        }
        finally
        {
            ZNetScene.instance.Destroy(stranger.gameObject);
            // Clears drops at the spot even when an assert failed.
            foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>().Where(d => d.transform.position == spot))
                Object.Destroy(drop.gameObject);
        }
    }

    /// <summary>
    /// Positions compare with Unity's Vector3 ==, which tolerates tiny float differences.
    /// </summary>
    private static List<string> DropsAt(Vector3 spot) =>
        Object.FindObjectsOfType<ItemDrop>().Where(d => d.transform.position == spot).Select(d => d.m_itemData.m_shared.m_name).ToList();
}
