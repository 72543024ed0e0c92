/*
 * Tests how chimes work on a Skýla: using a chime is taken in, stored as one bit of an int in the
 * Skýla's ZDO, and refused when it is a duplicate or comes from a stranger. The utility chimes
 * each change game objects only while selected, with the Skýla on and the object in range, and the
 * weather chimes set the local player's environment. Apply and ActiveSkyla put chimes into a Skýla
 * through the same UseItem path the game uses, and Effects probes fresh objects to report which
 * effect is showing. The tests share TestWorld.Local and the static ObjectDB, ZNetScene and
 * EnvMan, so each test puts back any config, player position or inventory it changes in a finally
 * block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GalveNor;
using UnityEngine;
using Xunit;
using static GalveNor.Cytenix.ChimeType;

// Jobs 10-12: chimes applied to a Skýla, the utility chimes' effects, weather.
public class ChimeTests
{
    /// <summary>
    /// UpdateFireplace is private to Fireplace, so UpdateFire reaches it by reflection with these
    /// flags.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// The order matches the order in which Effects checks effects, so when exactly one chime is
    /// selected its name is the whole result.
    /// </summary>
    private static readonly (string name, Cytenix.ChimeType type)[] Utility =
    {
        ("Fertility", CHIME_FARMING), ("Hearth", CHIME_COOKING), ("Comfort", CHIME_COMFORT), ("Industry", CHIME_INDUSTRY),
        ("Vigour", CHIME_VIGOUR), ("Warmth", CHIME_WARMTH), ("Embers", CHIME_EMBERS)
    };

    private static GameObject ChimeItem(string name) => ObjectDB.instance.GetItemPrefab("Cytenix_Chime_" + name);
    /// <summary>
    /// Inventory counts go by the item's shared display name, not by its prefab name, so the name
    /// is read off the prefab.
    /// </summary>
    private static int Held(Player p, string name) => p.GetInventory().CountItems(ChimeItem(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
    private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Chime type c is held in bit (int)c; for example, type 3 tests mask 8.
    /// </summary>
    private static bool Carries(Cytenix s, Cytenix.ChimeType c) => (Zdo(s).GetInt(Cytenix.c_zdoChimeBitvector) & (1 << (int)c)) != 0;
    private static void Rpc(Cytenix s, string method, params object[] args) => s.GetComponent<ZNetView>().InvokeRPC(method, args);

    // The player gets the chime and uses it on the Skýla from the inventory, as the game does.
    private static bool Apply(Cytenix skyla, Player player, string name)
    {
        player.GetInventory().AddItem(ChimeItem(name), 1);
        // UseItem returns true whenever the Skýla handles a chime, even when it refuses it, so
        // callers must also check the item count and the bit.
        return ((Interactable)skyla).UseItem(player, player.GetInventory().GetItem("Cytenix_Chime_" + name, -1, true));
    }

    private static Cytenix ActiveSkyla(Vector3 spot, params string[] chimes)
    {
        Cytenix skyla = TestWorld.PlaceSkyla(TestWorld.Local, spot);
        // Interact switches the Skýla on; a second Interact, as in the utility test, switches it
        // off again.
        Assert.True(skyla.Interact(TestWorld.Local, false, false));
        foreach (string name in chimes)
            Assert.True(Apply(skyla, TestWorld.Local, name));
        return skyla;
    }

    private static StatusEffect Effect(string name)
    {
        // A bare effect whose only identity is its name, which is enough for the Warmth checks by
        // name.
        var se = ScriptableObject.CreateInstance<StatusEffect>();
        se.name = name;
        return se;
    }

    private static void UpdateFire(Fireplace fire) => typeof(Fireplace).GetMethod("UpdateFireplace", Private).Invoke(fire, null);

    // The utility effects that show at p, each read off fresh game objects there.
    private static string Effects(Vector3 p, Player visitor)
    {
        var shown = new List<string>();
        Plant plant = TestWorld.Spawn<Plant>(p);
        // A plant spawned in range grows faster than its own base time only under Fertility.
        if (plant.GetGrowTime() < plant.m_growTime) shown.Add("Fertility");
        CookingStation cook = TestWorld.Spawn<CookingStation>(p);
        Zdo(cook).Set("fuel", 10f);
        // Ten seconds of frames burn about one unit of fuel, half that with the Hearth.
        Frame.Run(10f, 1f);
        // 9.25 lies between about 9 units left without Hearth and about 9.5 with it.
        if (cook.GetFuel() > 9.25f) shown.Add("Hearth");
        if (SE_Rested.CalculateComfortLevel(false, p) > 1) shown.Add("Comfort");
        Smelter smelter = TestWorld.Spawn<Smelter>(p);
        Zdo(smelter).Set("fuel", 10f);
        // One second at fuel 10 leaves 9 without Industry; the later test shows that two seconds
        // with Industry also end at 9, so one second stays above 9 only when Industry is on.
        smelter.UpdateSmelter(1f, "", 100f);
        if (Zdo(smelter).GetFloat("fuel") > 9f) shown.Add("Industry");
        visitor.transform.position = p;
        visitor.m_stamina = 100f;
        visitor.UseStamina(10f);
        // Spending 10 from 100 leaves exactly 90 normally; Vigour leaves 92.5.
        if (visitor.m_stamina > 90f) shown.Add("Vigour");
        // A fresh SEMan on the visitor returns null when the Cold effect is refused.
        if (new SEMan(visitor).AddStatusEffect(Effect("Cold")) == null) shown.Add("Warmth");
        Fireplace fire = TestWorld.Spawn<Fireplace>(p);
        UpdateFire(fire);
        if (fire.m_infiniteFuel) shown.Add("Embers");
        // The probe objects are destroyed so that the next probe starts from new ones and nothing
        // carries over between calls.
        foreach (Component c in new Component[] { plant, cook, smelter, fire })
            ZNetScene.instance.Destroy(c.gameObject);
        // Gives an empty string when no effect showed.
        return string.Join(",", shown);
    }

    [Fact]
    public void UsingAChimeOnASkylaTakesItAndAddsItRefusingDuplicatesAndStrangers()
    {
        Vector3 spot = TestWorld.NewSpot();
        Cytenix skyla = TestWorld.PlaceSkyla(TestWorld.Local, spot);
        Player stranger = GameHost.SpawnPlayer(801L, "Stranger", spot, false);
        try
        {
            // Counts the blessing effects standing exactly at the Skýla's spot, one for each chime
            // it accepts.
            int Blessings() => Object.FindObjectsOfType<ZNetView>().Count(v => v.name.StartsWith("vfx_cytenix_applyblessing") && v.transform.position == spot);
            Assert.True(Apply(skyla, TestWorld.Local, "Snow"));
            Assert.Equal(0, Held(TestWorld.Local, "Snow"));
            Assert.True(Carries(skyla, CHIME_SNOW));
            Assert.Equal(1, Blessings());

            // A duplicate is refused but UseItem still reports true; the chime stays in the
            // player's inventory.
            Assert.True(Apply(skyla, TestWorld.Local, "Snow"));
            Assert.Equal(1, Held(TestWorld.Local, "Snow"));
            Assert.Equal("This Skýla already carries the Snow Chime.", TestWorld.Local.m_lastMessage);

            // A player who is not permitted keeps the chime, the bit stays clear and no blessing
            // effect appears.
            Assert.True(Apply(skyla, stranger, "Storm"));
            Assert.Equal(1, Held(stranger, "Storm"));
            Assert.Equal("You are not permitted.", stranger.m_lastMessage);
            Assert.False(Carries(skyla, CHIME_STORM));
            Assert.Equal(1, Blessings());

            ItemDrop.ItemData wood = GameHost.s_objectDB.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData;
            // Items that are not chimes are not handled at all, so UseItem returns false.
            Assert.False(((Interactable)skyla).UseItem(TestWorld.Local, wood));
        }
        finally
        {
            // The refused duplicate Snow Chime is removed from the shared local player so later
            // tests start with an empty inventory.
            TestWorld.Local.GetInventory().RemoveItem("Snow Chime", 1);
            ZNetScene.instance.Destroy(stranger.gameObject);
        }
    }

    [Fact]
    public void EachUtilityChimeWorksOnlyWhileSelectedOnAndCovering()
    {
        Vector3 spot = TestWorld.NewSpot();
        Player visitor = GameHost.SpawnPlayer(802L, "Visitor", spot, false);
        try
        {
            Cytenix skyla = ActiveSkyla(spot);
            // 5 m from the Skýla is within its coverage and 100 m is outside it.
            Vector3 inside = spot + new Vector3(5f, 0f, 0f), outside = spot + new Vector3(100f, 0f, 0f);
            Assert.Equal("", Effects(inside, visitor));
            foreach (var (name, _) in Utility)
                Assert.True(Apply(skyla, TestWorld.Local, name));
            // Right after the chimes are applied, only Fertility shows, so it is the selection in
            // effect before any explicit choice.
            Assert.Equal("Fertility", Effects(inside, visitor));
            foreach (var (name, type) in Utility)
            {
                Rpc(skyla, "SetActiveUtilityChime", (int)type);
                Assert.Equal(name, Effects(inside, visitor));
                Assert.Equal("", Effects(outside, visitor));
            }
            Assert.True(skyla.Interact(TestWorld.Local, false, false));
            Assert.Equal("", Effects(inside, visitor));
        }
        finally
        {
            ZNetScene.instance.Destroy(visitor.gameObject);
        }
    }

    [Fact]
    public void FertilityAndHearthChangeCropsAndCookingByTheirRules()
    {
        Vector3 spot = TestWorld.NewSpot();
        Cytenix skyla = ActiveSkyla(spot, "Fertility", "Hearth");
        GameObject crop = AssetBundle.CreatePrefab("Crop_Test");
        crop.AddComponent<ZNetView>();
        crop.AddComponent<Pickable>().m_itemPrefab = GameHost.s_objectDB.GetItemPrefab("Wood");
        // Grows a plant at p into the test crop, so harvest bonus and protection can be read off
        // the resulting Pickable.
        Pickable Grow(Vector3 p)
        {
            Plant plant = TestWorld.Spawn<Plant>(p);
            plant.m_grownPrefabs = new[] { crop };
            return plant.Grow().GetComponent<Pickable>();
        }
        // A seed whose first roll gives the bonus (50%).
        int seed = Enumerable.Range(0, 100).First(s => { Random.InitState(s); return Random.value < 0.5f; });
        // Both plants are grown from the same seed so their rolls match, and only distance decides
        // which one gets the bonus.
        Random.InitState(seed);
        Pickable grown = Grow(spot);
        Random.InitState(seed);
        Pickable far = Grow(spot + new Vector3(100f, 0f, 0f));
        Assert.Equal(3200f, TestWorld.Spawn<Plant>(spot).GetGrowTime());
        // Both crops are marked protected, whatever their distance from the Skýla.
        Assert.True(Zdo(grown).GetBool(Cytenix.c_zdoProtectedPickable) && Zdo(far).GetBool(Cytenix.c_zdoProtectedPickable));
        Assert.Equal(0, Zdo(far).GetInt(Cytenix.c_zdoHarvestBonus));
        Rpc(skyla, "SetPublicSetting", (int)Cytenix.ActionType.ACTION_PICKABLE, false);
        Player stranger = GameHost.SpawnPlayer(804L, "Stranger", spot, false);
        // With public picking turned off, a stranger cannot harvest the protected crop, while the
        // owner still can.
        Assert.False(grown.Interact(stranger, false, false));
        ZNetScene.instance.Destroy(stranger.gameObject);
        Assert.True(grown.Interact(TestWorld.Local, false, false));
        // The bonus crop yields 2.
        Assert.Equal(2, grown.m_amount);

        Rpc(skyla, "SetActiveUtilityChime", (int)CHIME_COOKING);
        CookingStation cook = TestWorld.Spawn<CookingStation>(spot);
        cook.m_conversion.Add(new CookingStation.ItemConversion { m_from = GameHost.s_objectDB.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_cookTime = 20f });
        cook.SetSlot(0, "Wood", 10f, 1);
        // Under Hearth a 4 s step from 10 to 14 reads back 15, so the step counts as 5 s; the jump
        // to 30, past the 20 s cook time, reads back 22.
        cook.SetSlot(0, "Wood", 14f, 0);
        cook.GetSlot(0, out _, out float cooked, out _);
        Assert.Equal(15f, cooked);
        cook.SetSlot(0, "Wood", 30f, 1);
        cook.GetSlot(0, out _, out cooked, out _);
        Assert.Equal(22f, cooked);
    }

    [Fact]
    public void IndustryVigourAndWarmthFollowTheirRules()
    {
        Vector3 spot = TestWorld.NewSpot();
        Cytenix skyla = ActiveSkyla(spot, "Industry", "Vigour", "Warmth");
        Smelter smelter = TestWorld.Spawn<Smelter>(spot);
        Zdo(smelter).Set("fuel", 10f);
        smelter.UpdateSmelter(1f, "", 100f);
        smelter.UpdateSmelter(1f, "", 100f);
        // Two 1 s updates with Industry cost one unit of fuel in total, while accTime reaches 2.4
        // to four places.
        Assert.Equal(9f, Zdo(smelter).GetFloat("fuel"));
        Assert.Equal(2.4f, Zdo(smelter).GetFloat("accTime"), 4);

        Player visitor = GameHost.SpawnPlayer(803L, "Visitor", spot, false);
        StatusEffect freezing = Effect("Freezing");
        // Freezing is registered in the database so it can be added by its hash; it is removed
        // again in finally.
        ObjectDB.instance.m_StatusEffects.Add(freezing);
        try
        {
            Rpc(skyla, "SetActiveUtilityChime", (int)CHIME_VIGOUR);
            Character wolf = TestWorld.Spawn<Character>(spot);
            visitor.UseStamina(10f);
            // Vigour makes a cost of 10 spend only 7.5.
            Assert.Equal(92.5f, visitor.m_stamina);
            visitor.UseStamina(-10f);
            // A negative use adds back the full 10, unscaled.
            Assert.Equal(102.5f, visitor.m_stamina);
            wolf.UseStamina(10f);
            // Vigour changes only players; the spawned non-player character spends the full 10.
            Assert.Equal(90f, wolf.m_stamina);

            Rpc(skyla, "SetActiveUtilityChime", (int)CHIME_WARMTH);
            SEMan seman = visitor.GetSEMan();
            Assert.Null(seman.AddStatusEffect(Effect("Cold")));
            Assert.Null(seman.AddStatusEffect("Freezing".GetStableHashCode()));
            // Warmth blocks only Cold and Freezing; Wet still applies, and the non-player
            // character gets both of the blocked ones.
            Assert.NotNull(seman.AddStatusEffect(Effect("Wet")));
            Assert.NotNull(wolf.GetSEMan().AddStatusEffect(Effect("Cold")));
            Assert.NotNull(wolf.GetSEMan().AddStatusEffect("Freezing".GetStableHashCode()));
        }
        finally
        {
            ObjectDB.instance.m_StatusEffects.Remove(freezing);
            ZNetScene.instance.Destroy(visitor.gameObject);
        }
    }

    [Fact]
    public void EmbersKeepsCoveredFiresBurningAndGivesBackOnlyTheFiresItSwitched()
    {
        int powerUp = CytenixConfig.s_cytenixPowerUpTime.Value;
        // Near zero power, so the Skýla's own fuel refund doesn't hide the chime.
        CytenixConfig.s_cytenixPowerUpTime.Value = 1000000;
        try
        {
            Vector3 spot = TestWorld.NewSpot();
            Cytenix skyla = ActiveSkyla(spot, "Embers", "Comfort");
            Rpc(skyla, "SetActiveUtilityChime", (int)CHIME_EMBERS);
            Fireplace fire = TestWorld.Spawn<Fireplace>(spot), torch = TestWorld.Spawn<Fireplace>(spot);
            torch.m_infiniteFuel = true;
            Zdo(fire).Set("fuel", 5f);
            Frame.Tick(2f);
            Frame.Tick(2f);
            Assert.Equal(5f, Zdo(fire).GetFloat("fuel"));
            // Under Embers, a covered fire keeps its 5 units of fuel and is switched to infinite
            // fuel.
            Assert.True(fire.m_infiniteFuel);

            Rpc(skyla, "SetActiveUtilityChime", (int)CHIME_COMFORT);
            Frame.Tick(2f);
            Frame.Tick(2f);
            Assert.False(fire.m_infiniteFuel);
            Assert.True(Zdo(fire).GetFloat("fuel") < 5f);
            // After switching away from Embers, the Skýla gives back only the flag it set: the
            // fire burns fuel again, but the torch, which was infinite on its own, stays infinite.
            Assert.True(torch.m_infiniteFuel);
        }
        finally
        {
            CytenixConfig.s_cytenixPowerUpTime.Value = powerUp;
        }
    }

    [Fact]
    public void WeatherChimeSetsTheEnvironmentAtTheLocalPlayerAndProtectionKeepsPiecesDry()
    {
        Vector3 spot = TestWorld.NewSpot();
        Player local = TestWorld.Local;
        EnvMan env = EnvMan.instance;
        string biome = env.m_currentEnv;
        var modes = new (PerkConfig.WeatherMode mode, string day, string night)[]
        {
            (PerkConfig.WeatherMode.WEATHER_SNOW, "Snow", "Twilight_Snow"), (PerkConfig.WeatherMode.WEATHER_STORM, "ThunderStorm", "ThunderStorm"),
            (PerkConfig.WeatherMode.WEATHER_SNOWSTORM, "SnowStorm", "Twilight_SnowStorm"),
            (PerkConfig.WeatherMode.WEATHER_MISTLANDS_STORM, "Mistlands_thunder", "Mistlands_thunder"),
            (PerkConfig.WeatherMode.WEATHER_ASHRAIN, "Ashrain", "Ashrain")
        };
        try
        {
            Cytenix skyla = ActiveSkyla(spot, "Snow", "Storm", "Blizzard", "Tempest", "Ashes");
            // Weather follows the local player, so the player is put 3 m from the Skýla.
            local.transform.position = spot + new Vector3(3f, 0f, 0f);
            env.m_currentEnv = "Meadows";
            Assert.Equal("Meadows", env.GetCurrentEnvironment());
            Rpc(skyla, "SetWeatherMode", (int)PerkConfig.WeatherMode.WEATHER_CLEAR);
            // Without the Balmy chime, Clear leaves the biome's own environment.
            Assert.Equal("Meadows", env.GetCurrentEnvironment());
            bool day = EnvMan.IsDay();
            // Each mode is checked once by day and once by night, ticking a minute at a time until
            // the time of day flips.
            for (int half = 0; half < 2; half++)
            {
                foreach (var (mode, dayEnv, nightEnv) in modes)
                {
                    Rpc(skyla, "SetWeatherMode", (int)mode);
                    Assert.Equal(EnvMan.IsDay() ? dayEnv : nightEnv, env.GetCurrentEnvironment());
                }
                while (EnvMan.IsDay() == day)
                    Frame.Tick(60f);
            }
            Assert.True(Apply(skyla, local, "Balmy"));
            Rpc(skyla, "SetWeatherMode", (int)PerkConfig.WeatherMode.WEATHER_CLEAR);
            // With the Balmy chime, Clear forces the Clear environment.
            Assert.Equal("Clear", env.GetCurrentEnvironment());

            env.m_debugEnv = "Rain";
            Assert.Equal("Rain", env.GetCurrentEnvironment());
            // The player is moved away so the Skýla's weather no longer applies and the debug Rain
            // drives wear.
            local.transform.position = Vector3.zero;
            WearNTear piece = TestWorld.Spawn<WearNTear>(spot), exposed = TestWorld.Spawn<WearNTear>(spot + new Vector3(100f, 0f, 0f));
            Frame.Tick(61f);
            Rpc(skyla, "SetPublicSetting", (int)Cytenix.ActionType.PROTECTION_WEATHER, false);
            piece.UpdateWear();
            // With weather protection off, one wear update in the rain leaves the covered piece at
            // 95.
            Assert.Equal(95f, piece.GetHealth());
            Rpc(skyla, "SetPublicSetting", (int)Cytenix.ActionType.PROTECTION_WEATHER, true);
            piece.UpdateWear();
            exposed.UpdateWear();
            Assert.Equal(95f, piece.GetHealth());
            // With protection on, the covered piece loses no more health and its rain timer is
            // reset to now.
            Assert.Equal(Time.time, piece.GetRainTimer());
            // The piece out of range, after one wear update, also stands at 95.
            Assert.Equal(95f, exposed.GetHealth());
        }
        finally
        {
            env.m_debugEnv = "";
            env.m_currentEnv = biome;
            local.transform.position = Vector3.zero;
        }
    }
}
