// Stand-in for the game's world objects that the plug-in patches: each method has the parameter
// names its patch binds and a plain body with a visible effect (a door's state changes, a crop
// grows, a creature spawns, fuel burns), so a skipped original can be told from a run one.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Door : MonoBehaviour
{
    public int m_state;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // This only flips between 0 and 1, with no key check and no opening direction, unlike the
        // game's door.
        m_state = m_state == 0 ? 1 : 0;
        return true;
    }
}

public class Container : MonoBehaviour
{
    public bool m_inUse;
    private Inventory m_inventory = new Inventory("Container", 5, 2);

    public Inventory GetInventory() => m_inventory;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // This only marks the container in use. The game checks access and opens the container's
        // window.
        m_inUse = true;
        return true;
    }
}

public class TombStone : MonoBehaviour
{
}

public class Sign : MonoBehaviour
{
    public bool m_editing;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        m_editing = true;
        return true;
    }
}

public class Switch : MonoBehaviour
{
}

public class ItemStand : MonoBehaviour
{
    public ItemDrop.ItemData m_item;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (m_item == null)
            return false;
        user.GetInventory().AddItem(m_item);
        m_item = null;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_item != null || !user.GetInventory().RemoveItem(item, 1))
            return false;
        m_item = item;
        return true;
    }
}

public class ArmorStand : MonoBehaviour
{
    public List<ItemDrop.ItemData> m_slots = new List<ItemDrop.ItemData>();

    public bool UseItem(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (!user.GetInventory().RemoveItem(item, 1))
            return false;
        m_slots.Add(item);
        return true;
    }
}

public class Beehive : MonoBehaviour
{
    public int m_honey = 2;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_honey <= 0)
            return false;
        // One honey is taken from the count, but no item is spawned, unlike the game's hive.
        m_honey--;
        return true;
    }
}

public class Fermenter : MonoBehaviour
{
    public bool m_tapped;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        m_tapped = true;
        return true;
    }
}

public class TeleportWorld : MonoBehaviour
{
    public Humanoid m_lastTraveller;

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        m_lastTraveller = human;
        return true;
    }
}

public class Ship : MonoBehaviour
{
    public Humanoid m_controller;
}

public class ShipControlls : MonoBehaviour
{
    public Ship m_ship;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        m_ship.m_controller = character;
        return true;
    }
}

public class Vagon : MonoBehaviour
{
    public Humanoid m_attachedTo;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        m_attachedTo = character;
        return true;
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked)
            return false;
        // The item is picked and its drops are spawned locally at once. The game routes the pick
        // through the object's owner.
        m_picked = true;
        for (int i = 0; i < m_amount; i++)
            Instantiate(m_itemPrefab, transform.position, Quaternion.identity);
        return true;
    }
}

public class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public int m_stack = 1;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        ItemDrop.ItemData item = m_itemPrefab.m_itemData;
        item.m_stack = m_stack;
        if (!character.GetInventory().AddItem(item))
            return false;
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

public class Plant : MonoBehaviour
{
    public float m_growTime = 4000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];

    public float GetGrowTime() => m_growTime;

    // The plant becomes its grown pickable; like Unity's Destroy, the plant goes at the next frame.
    public GameObject Grow()
    {
        GameObject grown = Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        Invoke(nameof(Remove), 0f);
        return grown;
    }

    private void Remove() => ZNetScene.instance.Destroy(gameObject);
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public EffectList m_produceEffects = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_outputPoint == null)
            m_outputPoint = transform;
    }

    private ItemConversion GetItemConversion(string itemName) =>
        m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == itemName);

    private float GetFuel() => m_nview.GetZDO().GetFloat("fuel", 0f);
    private void SetFuel(float fuel) => m_nview.GetZDO().Set("fuel", fuel);
    private float GetBakeTimer() => m_nview.GetZDO().GetFloat("accTime", 0f);
    private void SetBakeTimer(float t) => m_nview.GetZDO().Set("accTime", t);

    private void Spawn(string ore, int stack)
    {
        ItemConversion conversion = GetItemConversion(ore);
        if (conversion == null)
            return;
        m_produceEffects.Create(transform.position, transform.rotation);
        Instantiate(conversion.m_to.gameObject, m_outputPoint.position, m_outputPoint.rotation).GetComponent<ItemDrop>().m_itemData.m_stack = stack;
    }

    // One smelting step: a unit of fuel burns and the bake timer advances by dt; a full timer
    // spawns the product of the queued ore.
    public void UpdateSmelter(float dt, string ore, float secPerProduct)
    {
        if (GetFuel() <= 0f)
            return;
        SetFuel(GetFuel() - 1f);
        SetBakeTimer(GetBakeTimer() + dt);
        if (GetBakeTimer() < secPerProduct)
            return;
        SetBakeTimer(0f);
        Spawn(ore, 1);
    }
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public float m_secPerFuel = 10f;
    private const int c_slots = 3;
    private ZNetView m_nview;
    private double m_lastUpdate = -1;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateCooking), 0f, 1f);
    }

    private ItemConversion GetItemConversion(string itemName) =>
        m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == itemName);

    public float GetFuel() => m_nview.GetZDO().GetFloat("fuel", 0f);

    private void UpdateFuel(float dt)
    {
        m_nview.GetZDO().Set("fuel", Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
    }

    // While it has fuel, the station burns it for the time since the last update and each slot
    // still cooking (status 0) advances by that time, done (status 1) at its conversion's cook time.
    private void UpdateCooking()
    {
        if (m_nview == null || !m_nview.IsOwner())
            return;
        double now = ZNet.instance.GetTimeSeconds();
        float dt = m_lastUpdate < 0 ? 0f : (float)(now - m_lastUpdate);
        m_lastUpdate = now;
        if (GetFuel() <= 0f)
            return;
        UpdateFuel(dt);
        for (int slot = 0; slot < c_slots; slot++)
        {
            GetSlot(slot, out string itemName, out float cookedTime, out int status);
            ItemConversion conversion = GetItemConversion(itemName);
            if (conversion != null && status == 0)
                SetSlot(slot, itemName, cookedTime + dt, cookedTime + dt >= conversion.m_cookTime ? 1 : 0);
        }
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out int status)
    {
        itemName = m_nview.GetZDO().GetString("slot" + slot, "");
        cookedTime = m_nview.GetZDO().GetFloat("slot" + slot, 0f);
        status = m_nview.GetZDO().GetInt("slotstatus" + slot, 0);
    }

    public void SetSlot(int slot, string itemName, float cookedTime, int status)
    {
        m_nview.GetZDO().Set("slot" + slot, itemName);
        m_nview.GetZDO().Set("slot" + slot, cookedTime);
        m_nview.GetZDO().Set("slotstatus" + slot, status);
    }
}

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    private ZNetView m_nview;
    private double m_lastUpdate = -1;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating(nameof(UpdateFireplace), 0f, 2f);
    }

    // Burns fuel for the time since the last update, unless the fire has infinite fuel.
    private void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsOwner())
            return;
        double now = ZNet.instance.GetTimeSeconds();
        double elapsed = m_lastUpdate < 0 ? 0 : now - m_lastUpdate;
        m_lastUpdate = now;
        if (m_infiniteFuel)
            return;
        float fuel = m_nview.GetZDO().GetFloat("fuel", 0f);
        m_nview.GetZDO().Set("fuel", Mathf.Max(0f, fuel - (float)(elapsed / m_secPerFuel)));
    }
}
