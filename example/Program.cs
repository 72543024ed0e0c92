// The start: plays the game's part for a short session with the plug-in loaded.
using System;
using GalveNor;
using UnityEngine;

public static class Program
{
    public static int Main()
    {
        Mod mod = GameHost.LoadPlugin(GameHost.TempConfigPath());
        Console.WriteLine($"Loaded {mod.GetType().FullName}; settings in {mod.Config.ConfigFilePath}");
        GameHost.StartWorld();
        Player player = GameHost.SpawnPlayer(1L, "Ragnhild", Vector3.zero, true);
        Frame.Tick();
        Console.WriteLine($"Chimes registered: {PerkConfig.s_chimePrefabMap.Count}; Hammer pieces: {GameHost.s_hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Count}");
        Console.WriteLine($"{player.GetPlayerName()} spawned at {player.transform.position}");
        return 0;
    }
}
