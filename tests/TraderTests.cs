/*
 * Checks the chime stock the plug-in adds to traders: which merchants get it, which chimes show
 * for the boss keys set, their prices, and that a purchase takes coins and a trophy only when the
 * chime reaches the inventory. World wraps each test body. It ensures the trophies exist, sets the
 * prices, the on/off switch and the global keys, then resets them and strips coins, trophies and
 * chimes from the inventory. NewTrader gives every trader one Wood row, so any other row is one
 * the plug-in added.
 */
using System;
using System.Linq;
using System.Reflection;
using GalveNor;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Job 15: Haldor stocks chimes unlocked by boss keys and sells them for coins plus a trophy.
public class TraderTests
{
    private static Inventory Inv => TestWorld.Local.GetInventory();

    // The game's own trophies; the host's ObjectDB holds them once added and re-registered.
    private static GameObject Trophy(string name)
    {
        ObjectDB db = ObjectDB.instance;
        // Adds each trophy once, since ObjectDB is shared by all tests.
        if (db.GetItemPrefab(name) == null)
        {
            db.m_items.Add(GameHost.MakeItem(name, "$item_" + name.ToLowerInvariant(), 20));
            // The private UpdateRegisters rebuilds the name lookup, so GetItemPrefab finds the new
            // item.
            typeof(ObjectDB).GetMethod("UpdateRegisters", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(db, null);
        }
        return db.GetItemPrefab(name);
    }

    private static StoreGui Gui()
    {
        if (StoreGui.instance != null)
            return StoreGui.instance;
        var go = new GameObject("Store");
        // Built inactive so that the buy button and coin prefab are set before the component's
        // Awake runs on activation.
        go.SetActive(false);
        StoreGui gui = go.AddComponent<StoreGui>();
        gui.m_buyButton = new GameObject("BuyButton").AddComponent<Button>();
        gui.m_coinPrefab = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>();
        go.SetActive(true);
        return gui;
    }

    // A trader placed in the world; its Start runs on the next frame.
    private static Trader NewTrader(string objectName, string name = "$npc_haldor")
    {
        var go = new GameObject(objectName);
        go.transform.position = TestWorld.NewSpot();
        Trader trader = go.AddComponent<Trader>();
        trader.m_name = name;
        // The Wood row has no name, so Rows shows it as ":2".
        trader.m_items.Add(new Trader.TradeItem { m_prefab = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_price = 2 });
        // Lets the trader's Start run, where its stock is first set up.
        Frame.Tick();
        return trader;
    }

    private static string[] Rows(Trader trader) =>
        trader.m_items.Select(i => i.m_name + ":" + i.m_price).ToArray();

    private static int Count(string prefab) => Inv.CountItems(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

    private static bool CanAfford(StoreGui gui, Trader.TradeItem item) =>
        (bool)typeof(StoreGui).GetMethod("CanAfford", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(gui, new object[] { item });

    private static void World(Action body, int price, int weatherPrice, bool enabled, params string[] keys)
    {
        Assert.NotNull(TestWorld.Local);
        foreach (string t in new[] { "TrophyEikthyr", "TrophyNeck", "TrophyWolf", "TrophyBonemass" })
            Trophy(t);
        CytenixConfig.s_chimeTraderUtilityPrice.Value = price;
        CytenixConfig.s_chimeTraderWeatherPrice.Value = weatherPrice;
        CytenixConfig.s_chimeTraderEnabled.Value = enabled;
        foreach (string k in keys)
            ZoneSystem.instance.SetGlobalKey(k);
        try
        {
            body();
        }
        finally
        {
            foreach (string k in new[] { "defeated_eikthyr", "defeated_dragon", "defeated_bonemass" })
                ZoneSystem.instance.RemoveGlobalKey(k);
            CytenixConfig.s_chimeTraderUtilityPrice.Value = 3000;
            CytenixConfig.s_chimeTraderWeatherPrice.Value = 500;
            CytenixConfig.s_chimeTraderEnabled.Value = true;
            // Matches by drop prefab name, leaving anything else the local player carries.
            Inv.GetAllItems().RemoveAll(i => i.m_dropPrefab != null && (i.m_dropPrefab.name == "Coins" || i.m_dropPrefab.name.StartsWith("Trophy") || i.m_dropPrefab.name.StartsWith("Cytenix_Chime")));
        }
    }

    [Fact]
    public void HaldorStocksEachUnlockedChimeWithATrophyOnceAtItsPrice()
    {
        World(() =>
        {
            Trader trader = NewTrader("Vendor_BlackForest(Clone)");
            // Eikthyr: Vigour (TrophyEikthyr) and Balmy (TrophyNeck); dragon: only Snow has its
            // trophy (TrophyWolf); Comfort's bonemass key is not set.
            string[] expected = { ":2", "Chime of Vigour:1", "Balmy Chime:7", "Snow Chime:7" };
            // Weather chimes cost 7, and the other two show 1 although the utility price is 0.
            Assert.Equal(expected.OrderBy(r => r), Rows(trader).OrderBy(r => r));

            // Opening the store again must not add the rows twice.
            Assert.True(trader.Interact(TestWorld.Local, false, false));
            Assert.Equal(expected.OrderBy(r => r), Rows(trader).OrderBy(r => r));
            Assert.Equal(trader.m_items, Gui().GetItemList());

            // A key gained after the trader spawned shows on the next visit.
            ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
            Gui().Show(trader);
            Assert.Equal(expected.Append("Chime of Comfort:1").OrderBy(r => r), Rows(trader).OrderBy(r => r));
            // Four chimes plus the Wood row.
            Assert.Equal(5, Gui().GetItemList().Count);
        }, 0, 7, true, "defeated_eikthyr", "defeated_dragon");
    }

    [Fact]
    public void OtherMerchantsAndDisabledSalesGetNoChimes()
    {
        World(() =>
        {
            Trader[] traders =
            {
                NewTrader("Hildir(Clone)", "$npc_hildir"),
                NewTrader("BogWitch(Clone)", "$npc_bogwitch"),
                NewTrader("Vendor", "Blidh the Peddler"),
            };
            foreach (Trader trader in traders)
            {
                trader.Interact(TestWorld.Local, false, false);
                Assert.Equal(new[] { ":2" }, Rows(trader));
            }
            Trader stocked = NewTrader("Vendor_BlackForest(Clone)");
            // Disabling sales before this trader's first visit keeps the chimes off it.
            CytenixConfig.s_chimeTraderEnabled.Value = false;
            stocked.Interact(TestWorld.Local, false, false);
            Assert.Equal(new[] { ":2" }, Rows(stocked));
            // A trader spawned while sales are off gets no chimes either.
            Trader haldor = NewTrader("Vendor_BlackForest(Clone)");
            haldor.Interact(TestWorld.Local, false, false);
            Assert.Equal(new[] { ":2" }, Rows(haldor));
        }, 10, 10, true, "defeated_eikthyr");
    }

    [Fact]
    public void WithoutTheTrophyAChimeCannotBeBought()
    {
        World(() =>
        {
            Trader trader = NewTrader("Vendor_BlackForest(Clone)");
            Inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 50);
            Inv.AddItem(Trophy("TrophyEikthyr"), 1);
            StoreGui gui = Gui();
            gui.Show(trader);
            // Balmy needs TrophyNeck, but the player holds only TrophyEikthyr and plenty of coins.
            int balmy = gui.GetItemList().FindIndex(i => i.m_name == "Balmy Chime");
            gui.SelectItem(balmy);

            Assert.False(CanAfford(gui, gui.GetItemList()[balmy]));
            Assert.False(gui.m_buyButton.interactable);
            // The refused buy names the missing trophy and the price, and takes nothing.
            gui.BuySelectedItem();
            Assert.Equal("Haldor wants TrophyNeck as well as 7 coins.", TestWorld.Local.m_lastMessage);
            Assert.Equal(50, Count("Coins"));
            Assert.Equal(1, Count("TrophyEikthyr"));
            Assert.Equal(0, Inv.CountItems("Balmy Chime"));

            // The Wood row needs no trophy and stays buyable.
            gui.SelectItem(gui.GetItemList().FindIndex(i => i.m_name == ""));
            Assert.True(gui.m_buyButton.interactable);
        }, 10, 7, true, "defeated_eikthyr");
    }

    [Fact]
    public void BuyingTakesCoinsAndOneTrophyOnlyWhenTheChimeIsAdded()
    {
        World(() =>
        {
            Trader trader = NewTrader("Vendor_BlackForest(Clone)");
            Inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 10);
            Inv.AddItem(Trophy("TrophyNeck"), 2);
            StoreGui gui = Gui();
            gui.Show(trader);
            gui.SelectItem(gui.GetItemList().FindIndex(i => i.m_name == "Balmy Chime"));
            Assert.True(gui.m_buyButton.interactable);

            gui.BuySelectedItem();
            // 10 − 7 = 3 coins left, and one of the two trophies is used.
            Assert.Equal(3, Count("Coins"));
            Assert.Equal(1, Count("TrophyNeck"));
            Assert.Equal(1, Inv.CountItems("Balmy Chime"));

            // Three coins left for a seven-coin chime: no chime, so the trophy stays.
            gui.BuySelectedItem();
            Assert.Equal(3, Count("Coins"));
            Assert.Equal(1, Count("TrophyNeck"));
            Assert.Equal(1, Inv.CountItems("Balmy Chime"));
        }, 10, 7, true, "defeated_eikthyr");
    }
}
