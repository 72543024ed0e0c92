// The host's part: what the game and its mod loader do around the plug-in. It loads GalveNor.Mod
// as BepInEx does, starts a world (ZNet, ZNetScene, an ObjectDB holding the game's Hammer, the
// environment) and spawns players; the example and the tests both play the game through it.
using System.IO;
using BepInEx;
using UnityEngine;

public static class GameHost
{
    public static GalveNor.Mod s_mod;
    public static ObjectDB s_objectDB;
    public static ZNetScene s_scene;
    public static GameObject s_hammer;

    // BepInEx adds the plug-in to its manager object; Awake binds the settings and patches.
    public static GalveNor.Mod LoadPlugin(string configPath)
    {
        Paths.ConfigPath = configPath;
        s_mod = new GameObject("BepInEx_Manager").AddComponent<GalveNor.Mod>();
        return s_mod;
    }

    // A game prefab: an item with its shared name.
    public static GameObject MakeItem(string prefabName, string sharedName, int maxStack = 50)
    {
        GameObject prefab = AssetBundle.CreatePrefab(prefabName);
        prefab.AddComponent<ZNetView>();
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = sharedName;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_dropPrefab = prefab;
        return prefab;
    }

    // Components on an inactive object are set up first and awake together, as a loaded scene does.
    private static T SceneObject<T>(string name, System.Action<T> setup = null) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        T c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(true);
        return c;
    }

    public static void StartWorld(params GameObject[] items) => StartWorld((ZPackage)null, items);

    // A saved world (the ZDOs a ZDOMan.Save wrote) is loaded as the game loads one; null starts a new world.
    public static void StartWorld(ZPackage savedWorld, params GameObject[] items)
    {
        ZPackage world = savedWorld ?? new ZDOMan().Save();
        SceneObject<ZNet>("_ZNet");
        s_hammer = MakeItem("Hammer", "$item_hammer", 1);
        s_hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = AssetBundle.CreatePrefab("_HammerPieceTable").AddComponent<PieceTable>();
        GameObject[] gameItems = { s_hammer, MakeItem("Wood", "$item_wood"), MakeItem("Stone", "$item_stone"), MakeItem("Coins", "$item_coins", 999) };
        // The scene wakes first: the plug-in looks up the scene's prefabs when the ObjectDB wakes.
        s_scene = SceneObject<ZNetScene>("_ZNetScene", scene =>
        {
            scene.m_prefabs.AddRange(gameItems);
            scene.m_prefabs.AddRange(items);
        });
        s_objectDB = SceneObject<ObjectDB>("_ObjectDB", db =>
        {
            db.m_items.AddRange(gameItems);
            db.m_items.AddRange(items);
        });
        SceneObject<ZoneSystem>("_ZoneSystem");
        SceneObject<EnvMan>("_EnvMan");
        ZDOMan.instance.Load(world);
    }

    public static Player SpawnPlayer(long playerID, string name, Vector3 position, bool local)
    {
        GameObject prefab = AssetBundle.CreatePrefab("Player");
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Player>();
        Player player = Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<Player>();
        player.m_playerID = playerID;
        player.m_playerName = name;
        if (local)
            player.OnSpawned();
        return player;
    }

    public static string TempConfigPath()
    {
        string path = Path.Combine(Path.GetTempPath(), "cytenix-" + Path.GetRandomFileName());
        Directory.CreateDirectory(path);
        return path;
    }
}
