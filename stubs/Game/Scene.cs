// Stand-in for the game's object databases (ZNetScene, ObjectDB) and its item and piece classes
// (ItemDrop, Recipe, PieceTable, Piece, Inventory, WearNTear, CircleProjector, ZSFX, EffectList).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    }

    /// <summary>
    /// This stub always answers true. The game answers from whether the zones around the point have
    /// loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO());
            ZDOMan.instance.DestroyZDO(view.GetZDO());
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public string m_description = "";
        public int m_maxStackSize = 1;
        public PieceTable m_buildPieces;
    }

    // An item in the world drops as the prefab it was made from, found by its name in the ObjectDB.
    private void Awake()
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(gameObject.name.Replace("(Clone)", "")) : null;
        if (prefab != null)
            m_itemData.m_dropPrefab = prefab;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public int m_comfort;
    public Requirement[] m_resources = new Requirement[0];
    private ZNetView m_nview;
    private long m_creator;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
            m_creator = m_nview.GetZDO().GetLong("creator", 0L);
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_creator;

    public void DropResources()
    {
        foreach (Requirement req in m_resources)
            if (req.m_resItem != null && req.m_recover)
                Instantiate(req.m_resItem.gameObject, transform.position, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = req.m_amount;
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private float m_rainTimer;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set("health", GetHealth() - hit.GetTotalDamage());
    }

    // Wet wear: a piece left in the rain since m_rainTimer loses health.
    public void UpdateWear()
    {
        if (EnvMan.instance != null && EnvMan.instance.IsWet() && Time.time - m_rainTimer > 60f && m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set("health", GetHealth() - 5f);
    }

    public float GetRainTimer() => m_rainTimer;
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

public class ZSFX : MonoBehaviour
{
    private AudioSource m_audioSource;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
    }

    public void Play()
    {
        if (m_audioSource != null)
            m_audioSource.Play();
    }

    public bool IsPlaying() => m_audioSource != null && m_audioSource.isPlaying;
}

[Serializable]
public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>
    /// The parent, scale and variant arguments are ignored here, so every non-null prefab is placed
    /// at basePos. The game applies them to each effect entry.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(p => p != null).Select(p => UnityEngine.Object.Instantiate(p, basePos, baseRot)).ToArray();
}
