using GalveNor;
using UnityEngine;
using Xunit;

// One plug-in and one world per test run, as in a game session: the loader adds the plug-in
// once (its patches apply once), then the world starts. Each test works in its own spot.
public static class TestWorld
{
    public static readonly string ConfigPath = GameHost.TempConfigPath();
    public static readonly Player Local;
    // In the saved world the test world loads: a Skýla of player 7007 whose radius went NaN.
    public static readonly ZDOID SavedSkyla;
    private static float s_nextSpot = 1000f;
    // Many tests place Skýlas as the local player: a budget that doesn't run out keeps their radius.
    public const float AreaLimit = 1e6f;

    // GalveNor.cfg as the plug-in wrote it on load, before any test changed a setting.
    public static readonly string[] ConfigAtLoad;

    static TestWorld()
    {
        GameHost.LoadPlugin(ConfigPath);
        ConfigAtLoad = System.IO.File.ReadAllLines(System.IO.Path.Combine(ConfigPath, "GalveNor.cfg"));
        CytenixConfig.s_totalCytenixAreaLimit.Value = AreaLimit;
        ZDO saved = new ZDOMan().CreateNewZDO(new Vector3(0f, 0f, -50000f), Cytenix.s_prefabName.GetStableHashCode());
        saved.Set(Cytenix.c_zdoPieceCreator, 7007L);
        saved.Set(Cytenix.c_zdoCytenixRadius, float.NaN);
        SavedSkyla = saved.m_uid;
        GameHost.StartWorld(ZDOMan.instance.Save());
        Local = GameHost.SpawnPlayer(42L, "Local", Vector3.zero, true);
        Frame.Tick();
    }

    // A fresh place far from every other test's objects.
    public static Vector3 NewSpot()
    {
        s_nextSpot += 1000f;
        return new Vector3(s_nextSpot, 0f, 0f);
    }

    // The game's placement: the creator picks the Skýla in the Hammer and places it at the spot.
    public static Cytenix PlaceSkyla(Player creator, Vector3 position)
    {
        Piece piece = ZNetScene.instance.GetPrefab(Cytenix.s_prefabName).GetComponent<Piece>();
        creator.SetSelectedPiece(piece, position);
        Assert.True(creator.TryPlacePiece(piece), creator.m_lastMessage);
        creator.SetSelectedPiece(null, position);
        foreach (Cytenix cytenix in Cytenix.s_localCytenixList)
            if (cytenix.transform.position == position)
                return cytenix;
        return null;
    }

    // Activated by its creator with E, then charged on the frame tick to the given power.
    public static Cytenix ChargedSkyla(Player creator, Vector3 position, float power = 1f)
    {
        Cytenix cytenix = PlaceSkyla(creator, position);
        Assert.True(cytenix.Interact(creator, false, false));
        int powerUpTime = CytenixConfig.s_cytenixPowerUpTime.Value;
        CytenixConfig.s_cytenixPowerUpTime.Value = 10;
        ChargeTo(cytenix, power);
        CytenixConfig.s_cytenixPowerUpTime.Value = powerUpTime;
        return cytenix;
    }

    public static void ChargeTo(Cytenix cytenix, float power)
    {
        while (cytenix.GetCytenixPower() < power)
            Frame.Tick(0.25f);
    }

    // A scene object with its ZNetView at the position (under the parent, if any), awake as a whole.
    public static T Spawn<T>(Vector3 pos, Transform parent = null) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        go.transform.position = pos;
        go.transform.SetParent(parent);
        go.AddComponent<ZNetView>();
        T c = go.AddComponent<T>();
        go.SetActive(true);
        return c;
    }
}
