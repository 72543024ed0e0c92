// Stand-in for the game's inventory and trading (Inventory, Trader, StoreGui): a purchase asks
// CanAfford, takes the price in coins and adds the item.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    private static string PrefabName(ItemDrop.ItemData item) => item.m_dropPrefab != null ? item.m_dropPrefab.name : null;

    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack < i.m_shared.m_maxStackSize);
        if (stack != null && stack.m_stack + item.m_stack <= stack.m_shared.m_maxStackSize)
        {
            stack.m_stack += item.m_stack;
            return true;
        }
        // Capacity here is only a count of width times height. The game gives each item its own
        // grid position.
        if (m_inventory.Count >= m_width * m_height)
            return false;
        ItemDrop.ItemData copy = (ItemDrop.ItemData)Activator.CreateInstance(typeof(ItemDrop.ItemData));
        copy.m_shared = item.m_shared;
        copy.m_stack = item.m_stack;
        copy.m_quality = item.m_quality;
        copy.m_dropPrefab = item.m_dropPrefab;
        m_inventory.Add(copy);
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
        var added = new ItemDrop.ItemData { m_shared = item.m_shared, m_stack = amount, m_dropPrefab = prefab };
        return AddItem(added);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || item.m_stack < amount)
            return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>
    /// The quality and world-level arguments of RemoveItem, GetItem and CountItems are ignored
    /// here, so items of every quality match. The game filters on them when they are given.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = Math.Min(item.m_stack, amount);
            RemoveItem(item, take);
            amount -= take;
            if (amount <= 0)
                return;
        }
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? PrefabName(i) : i.m_shared.m_name) == name);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public string m_tooltip = "";
    }

    public string m_name = "Haldor";
    public List<TradeItem> m_items = new List<TradeItem>();

    private void Start()
    {
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        StoreGui.instance.Show(this);
        return true;
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public ItemDrop m_coinPrefab;
    public Button m_buyButton;
    private Trader m_trader;
    private Trader.TradeItem m_selectedItem;
    private readonly List<Trader.TradeItem> m_itemList = new List<Trader.TradeItem>();

    private void Awake()
    {
        instance = this;
    }

    public void Show(Trader trader)
    {
        m_trader = trader;
        FillList();
    }

    public List<Trader.TradeItem> GetItemList() => m_itemList;

    // The rows a player sees: the trader's items whose key is set.
    private void FillList()
    {
        m_itemList.Clear();
        foreach (Trader.TradeItem item in m_trader.m_items)
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey))
                m_itemList.Add(item);
        UpdateBuyButton();
    }

    public void SelectItem(int index)
    {
        m_selectedItem = index >= 0 && index < m_itemList.Count ? m_itemList[index] : null;
        UpdateBuyButton();
    }

    private int GetPlayerCoins() => Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name);

    private bool CanAfford(Trader.TradeItem item) => GetPlayerCoins() >= item.m_price;

    private void UpdateBuyButton()
    {
        if (m_buyButton != null)
            m_buyButton.interactable = m_selectedItem != null && CanAfford(m_selectedItem);
    }

    public void BuySelectedItem()
    {
        if (m_selectedItem == null || !CanAfford(m_selectedItem))
            return;
        Inventory inventory = Player.m_localPlayer.GetInventory();
        if (!inventory.AddItem(m_selectedItem.m_prefab.gameObject, m_selectedItem.m_stack))
            return;
        inventory.RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
        UpdateBuyButton();
    }
}
