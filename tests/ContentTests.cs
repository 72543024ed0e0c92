using System.Collections.Generic;
using System.Linq;
using GalveNor;
using UnityEngine;
using Xunit;
using static GalveNor.Cytenix;

// Jobs 4 (Content) and 17 (Chime sound): what the bundle brings into the world at start.
public class ContentTests
{
    private static readonly Dictionary<ChimeType, (string Prefab, string Name)> s_chimes = new Dictionary<ChimeType, (string, string)>
    {
        { ChimeType.CHIME_FARMING, ("Cytenix_Chime_Fertility", "Chime of Fertility") },
        { ChimeType.CHIME_COOKING, ("Cytenix_Chime_Hearth", "Chime of the Hearth") },
        { ChimeType.CHIME_COMFORT, ("Cytenix_Chime_Comfort", "Chime of Comfort") },
        { ChimeType.CHIME_INDUSTRY, ("Cytenix_Chime_Industry", "Chime of Industry") },
        { ChimeType.CHIME_SNOW, ("Cytenix_Chime_Snow", "Snow Chime") },
        { ChimeType.CHIME_SNOWSTORM, ("Cytenix_Chime_Blizzard", "Blizzard Chime") },
        { ChimeType.CHIME_ASHRAIN, ("Cytenix_Chime_Ashes", "Chime of Ashes") },
        { ChimeType.CHIME_STORM, ("Cytenix_Chime_Storm", "Storm Chime") },
        { ChimeType.CHIME_MISTLANDS_STORM, ("Cytenix_Chime_Tempest", "Tempest Chime") },
        { ChimeType.CHIME_CLEAR, ("Cytenix_Chime_Balmy", "Balmy Chime") },
        { ChimeType.CHIME_VIGOUR, ("Cytenix_Chime_Vigour", "Chime of Vigour") },
        { ChimeType.CHIME_WARMTH, ("Cytenix_Chime_Warmth", "Chime of Warmth") },
        { ChimeType.CHIME_EMBERS, ("Cytenix_Chime_Embers", "Chime of Embers") },
    };

    private static ItemDrop.SharedData Shared(GameObject item) => item.GetComponent<ItemDrop>().m_itemData.m_shared;

    // Every chime once in the database, found by its prefab name, its shared name mapped back to it.
    private static void AssertChimesRegistered(ObjectDB db)
    {
        Assert.Equal(13, PerkConfig.s_chimePrefabMap.Count);
        foreach (var chime in s_chimes)
        {
            GameObject prefab = PerkConfig.s_chimePrefabMap[chime.Key];
            Assert.Equal(chime.Value.Prefab, prefab.name);
            Assert.Same(prefab, db.GetItemPrefab(chime.Value.Prefab));
            Assert.Equal(1, db.m_items.Count(i => i == prefab));
            Assert.Equal(chime.Value.Name, Shared(prefab).m_name);
            Assert.Equal(chime.Key, PerkConfig.s_chimeMap[chime.Value.Name]);
        }
    }

    private static List<GameObject> HammerPieces(ObjectDB db) =>
        Shared(db.GetItemPrefab("Hammer")).m_buildPieces.m_pieces;

    [Fact]
    public void WorldStartRegistersChimesSkylaAndEffects()
    {
        Assert.NotNull(TestWorld.Local);
        ObjectDB db = ObjectDB.instance;
        AssertChimesRegistered(db);

        // Balmy is cloned from Snow, the added three from Industry: each clone has its own data.
        string bundleDescription = Shared(PerkConfig.s_chimePrefabMap[ChimeType.CHIME_SNOW]).m_description;
        Assert.Equal(bundleDescription, Shared(PerkConfig.s_chimePrefabMap[ChimeType.CHIME_INDUSTRY]).m_description);
        ChimeType[] clones = { ChimeType.CHIME_CLEAR, ChimeType.CHIME_VIGOUR, ChimeType.CHIME_WARMTH, ChimeType.CHIME_EMBERS };
        foreach (ChimeType type in clones)
        {
            GameObject clone = PerkConfig.s_chimePrefabMap[type];
            Assert.Same(clone, clone.GetComponent<ItemDrop>().m_itemData.m_dropPrefab);
            Assert.NotEqual(bundleDescription, Shared(clone).m_description);
        }
        Assert.Equal(4, clones.Select(t => Shared(PerkConfig.s_chimePrefabMap[t]).m_description).Distinct().Count());

        GameObject skyla = ZNetScene.instance.GetPrefab(Cytenix.s_prefabName);
        Assert.NotNull(skyla.GetComponent<ZNetView>());
        Assert.NotNull(skyla.GetComponent<Cytenix>());
        Assert.Equal(1, HammerPieces(db).Count(p => p == skyla));

        Assert.Same(ZNetScene.instance.GetPrefab("vfx_cytenix_applyblessing"), Assets.s_applyBlessingFXPrefab);
        Assert.Same(ZNetScene.instance.GetPrefab("sfx_cytenix_activate"), Assets.s_activateFXPrefab);
        Assert.Same(ZNetScene.instance.GetPrefab("sfx_cytenix_deactivate"), Assets.s_deactivateFXPrefab);
        Assert.NotNull(Assets.s_applyBlessingFXPrefab);
        Assert.NotNull(Assets.s_activateFXPrefab);
        Assert.NotNull(Assets.s_deactivateFXPrefab);
    }

    [Fact]
    public void CopyOtherDBRepeatsTheRegistrationWithoutDuplicates()
    {
        Assert.NotNull(TestWorld.Local);
        ObjectDB world = ObjectDB.instance;
        var prefabsBefore = new Dictionary<ChimeType, GameObject>(PerkConfig.s_chimePrefabMap);
        int worldItems = world.m_items.Count;
        ObjectDB gameOnly = DetachedDB("_GameOnlyDB"), copy = DetachedDB("_CopyDB");
        try
        {
            // From a database holding only the game's items: the chimes are added again, the same prefabs.
            gameOnly.m_items.AddRange(world.m_items.Where(i => !i.name.StartsWith("Cytenix_")));
            copy.CopyOtherDB(gameOnly);
            AssertChimesRegistered(copy);
            Assert.Equal(worldItems, copy.m_items.Count);

            // From one that already holds them (the synthesized ones found there): nothing is doubled.
            copy.CopyOtherDB(world);
            AssertChimesRegistered(copy);
            Assert.Equal(worldItems, copy.m_items.Count);
            Assert.Equal(prefabsBefore, PerkConfig.s_chimePrefabMap);
            Assert.Equal(1, HammerPieces(world).Count(p => p == ZNetScene.instance.GetPrefab(Cytenix.s_prefabName)));
        }
        finally
        {
            Object.Destroy(gameOnly.gameObject);
            Object.Destroy(copy.gameObject);
        }
    }

    // A database the game has not started (its Awake has not run).
    private static ObjectDB DetachedDB(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go.AddComponent<ObjectDB>();
    }

    // The game drops an item: its drop prefab comes into the world.
    private static AudioSource Drop(ChimeType type, Vector3 at) =>
        ItemDrop.DropItem(PerkConfig.s_chimePrefabMap[type].GetComponent<ItemDrop>().m_itemData, 1, at, Quaternion.identity)
            .GetComponentInChildren<AudioSource>();

    [Fact]
    public void ChimeItemsPlayInStepWithTheMasterWhichHandsOnItsRole()
    {
        Assert.NotNull(TestWorld.Local);
        foreach (GameObject prefab in PerkConfig.s_chimePrefabMap.Values)
            Assert.Same(prefab.transform.Find("attach").gameObject, Assert.Single(prefab.GetComponentsInChildren<Chime>(true)).gameObject);

        // Chime items earlier tests left behind are done with; with them gone the first one here is the master.
        foreach (Chime left in Object.FindObjectsOfType<Chime>())
            ZNetScene.instance.Destroy(left.transform.root.gameObject);
        Vector3 spot = TestWorld.NewSpot();
        AudioSource master = Drop(ChimeType.CHIME_STORM, spot);
        Assert.True(master.GetComponent<ZSFX>().IsPlaying());
        Frame.Run(1f);

        // A synthesized chime as well as a bundle one joins at the master's position and plays.
        AudioSource second = Drop(ChimeType.CHIME_CLEAR, spot);
        Assert.True(second.gameObject.activeInHierarchy);
        // Its prefab is a network prefab, so the dropped item's ZDO resolves on reload and on other clients.
        Assert.Same(PerkConfig.s_chimePrefabMap[ChimeType.CHIME_CLEAR], ZNetScene.instance.GetPrefab(second.GetComponentInParent<ZNetView>().GetZDO().GetPrefab()));
        Assert.True(second.GetComponent<ZSFX>().IsPlaying());
        Assert.NotEqual(0, master.timeSamples);
        Assert.Equal(master.timeSamples, second.timeSamples);
        Frame.Run(0.5f);

        // The master goes: the one left takes the role, so a newcomer joins it, not a fresh start.
        ZNetScene.instance.Destroy(master.transform.root.gameObject);
        Frame.Run(0.5f);
        AudioSource third = Drop(ChimeType.CHIME_FARMING, spot);
        Assert.True(third.GetComponent<ZSFX>().IsPlaying());
        Assert.Equal(second.timeSamples, third.timeSamples);
        Assert.NotEqual(0, third.timeSamples);

        // Picked up and dropped again, a chime comes back as its prefab and joins the master too.
        string name = third.GetComponentInParent<ItemDrop>().m_itemData.m_shared.m_name;
        Inventory inventory = TestWorld.Local.GetInventory();
        Assert.True(TestWorld.Local.Pickup(third.transform.root.gameObject));
        ItemDrop.ItemData carried = inventory.GetItem(name);
        Frame.Run(0.5f);
        AudioSource again = ItemDrop.DropItem(carried, 1, spot, Quaternion.identity).GetComponentInChildren<AudioSource>();
        Assert.True(inventory.RemoveOneItem(carried));
        Assert.Equal(second.timeSamples, again.timeSamples);

        ZNetScene.instance.Destroy(second.transform.root.gameObject);
        ZNetScene.instance.Destroy(again.transform.root.gameObject);
    }
}
