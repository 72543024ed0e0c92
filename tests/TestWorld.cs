using UnityEngine;

// One plug-in and one world per test run, as in a game session: the loader adds the plug-in
// once (its patches apply once), then the world starts. Each test works in its own spot.
public static class TestWorld
{
    public static readonly string ConfigPath = GameHost.TempConfigPath();
    public static readonly Player Local;
    private static float s_nextSpot = 1000f;

    static TestWorld()
    {
        GameHost.LoadPlugin(ConfigPath);
        GameHost.StartWorld();
        Local = GameHost.SpawnPlayer(42L, "Local", Vector3.zero, true);
        Frame.Tick();
    }

    // A fresh place far from every other test's objects.
    public static Vector3 NewSpot()
    {
        s_nextSpot += 1000f;
        return new Vector3(s_nextSpot, 0f, 0f);
    }
}
