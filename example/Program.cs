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

        // She selects the Skýla to build, places it a few steps away and activates it with E.
        Piece piece = ZNetScene.instance.GetPrefab(Cytenix.s_prefabName).GetComponent<Piece>();
        player.SetSelectedPiece(piece, new Vector3(5f, 0f, 0f));
        bool placed = player.TryPlacePiece(piece);
        player.SetSelectedPiece(null, Vector3.zero);
        Cytenix skyla = UnityEngine.Object.FindObjectsOfType<Cytenix>()[0];
        Console.WriteLine($"Placed a {Cytenix.c_cytenixName}: {placed}, radius {skyla.GetRadius()}");
        skyla.Interact(player, false, false);
        // The admin shortens the charge time to a minute; frames run until it is full.
        CytenixConfig.s_cytenixPowerUpTime.Value = 60;
        while (skyla.GetCytenixPower() < 1f)
            Frame.Tick(0.5f);
        Console.WriteLine(skyla.GetHoverText());
        return 0;
    }
}
