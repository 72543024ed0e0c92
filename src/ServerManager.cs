/*
 * Keeps a server-side map from each creator ID to the set of ZDOs with the Cytenix prefab.
 * Initialize builds it once from a scan of the world, and the register and unregister RPCs keep it
 * current. Per-SteamID area limits come from a text file in the BepInEx config folder; players
 * without an entry get CytenixConfig.TotalAreaLimit. A player's used area is the sum of pi*r² over
 * the radii of their ZDOs, and GetMaxRadiusForCytenixZdo turns what is left of the limit into a
 * radius. RegisterRPC must run before clients can reach any of the handlers.
 */
namespace GalveNor
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;
  using UnityEngine;

  public class ServerManager
  {
    /// <summary>
    /// Set only after a completed scan on the server, so clients never set it and later calls skip
    /// the scan.
    /// </summary>
    private static bool s_initialized = false;
    /// <summary>
    /// Keyed by the ZDO's "creator" value, so ZDOs without a creator collect under 0; the HashSet
    /// makes repeated registration harmless.
    /// </summary>
    private static Dictionary<long, HashSet<ZDO>> s_playerCytenixMap = new Dictionary<long, HashSet<ZDO>>();
    private static Dictionary<string, float> s_playerMaxTotalArea = new Dictionary<string, float>();
    private static string s_vipPlayerFileName = "cytenix_area_overrides.txt";


    public static void Initialize()
    {
      List<ZDO> allZDOs = new List<ZDO>();
      if (!ZNet.instance.IsServer())
      {
        return;
      }
      if (s_initialized)
      {
        return;
      }

      int skipped = 0;
      // The iterative call returns false until it has finished, with skipped carrying its progress
      // between calls; the empty body just repeats it until done.
      while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Cytenix.s_prefabName, allZDOs, ref skipped))
      {
      }
      foreach(ZDO zdo in allZDOs)
      {
        long creator = zdo.GetLong("creator", 0L);

        // Repair bad data
        if (float.IsNaN(zdo.GetFloat("CytenixRadius", 0f)))
        {
          Debug.Log($"Cytenix ServerManager :: Fixing NaN Cytenix at {zdo.GetPosition()}");
          zdo.Set("CytenixRadius", 0f);
        }

        RegisterCytenix(creator, zdo);
      }

      Debug.Log($"CytenixManager::Initialize - found {allZDOs.Count} {Cytenix.c_cytenixShortName} ZDOs");
      LoadSpecialPlayerList();
      s_initialized = true;
    }


    public static void LoadSpecialPlayerList()
    {
      Debug.Log("CytenixManager :: Loading Player Override List");
      var fileName = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, s_vipPlayerFileName);
      Dictionary<string, float> newLimits = new Dictionary<string, float>();

      // A missing file returns early and leaves the previously loaded limits in place.
      if (!System.IO.File.Exists(fileName))
      {
        return;
      }

      try
      {
        string[] lines = System.IO.File.ReadAllLines(fileName);

        foreach (var line in lines)
        {
          // Expected format is "<id> <limit>" separated by spaces; "12345 2500" gives "12345" a
          // limit of 2500, and lines with any other token count are ignored.
          if (line.StartsWith("//")) continue;
          string[] keyValues = line.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
          if (keyValues.Length == 2)
          {
            try
            {
              string newSteamID = keyValues[0];
              float limit = float.Parse(keyValues[1]);
              if (limit < 0)
              {
                limit = 0;
              }
              // Add throws on a repeated ID and float.Parse throws on bad numbers; the inner catch
              // drops that line, so the first entry for an ID wins.
              newLimits.Add(newSteamID, limit);
            }
            catch
            {
            }
          }
        }
      }
      catch
      {
        return;
      }

      // The map is replaced only after the whole file was read, so a read failure keeps the old
      // limits.
      s_playerMaxTotalArea = newLimits;
    }


    public static void RegisterRPC()
    {
      ZRoutedRpc.instance.Register<ZDOID>("RegisterCytenix", RPC_RegisterCytenix);
      ZRoutedRpc.instance.Register<ZDOID>("UnregisterCytenix", RPC_UnregisterCytenix);
      ZRoutedRpc.instance.Register<long>("RequestInfo", RPC_RequestInfo);
    }


    private static float GetMaxAreaForPlayer(string steamID)
    {
      if (s_playerMaxTotalArea.ContainsKey(steamID))
      {
        return s_playerMaxTotalArea[steamID];
      }
      return CytenixConfig.TotalAreaLimit();
    }


    /// <summary>
    /// Example: a total limit of 1000 with 300 used by other shelters leaves 700, so the radius is
    /// sqrt(700/pi) ≈ 14.9, then capped by MaxCytenixRadius.
    /// </summary>
    public static float GetMaxRadiusForCytenixZdo(ZDO ward)
    {
      if (ward == null)
      {
        return CytenixConfig.MaxCytenixRadius();
      }

      long playerId = ward.GetLong("creator", 0L);
      float cur_radius = ward.GetFloat("CytenixRadius", 0f);

      // The maximum possible size is the total area limit minus the area used
      // by the player's other shelters
      float usedArea = GetUsedArea(playerId);
      // usedArea includes this ward's own area, so subtracting it leaves the area of the other
      // shelters; the clamp keeps the result from going below 0.
      float additionalArea = Mathf.Max(0, (usedArea - (Mathf.PI * cur_radius * cur_radius)));
      // The limit is found through the creator's connected peer; an offline creator resolves to
      // "<unknown>" and gets the default unless the file lists that string.
      float maxPossibleArea = GetMaxAreaForPlayer(GetSteamIDForPlayer(playerId)) - additionalArea;

      // Clamping to 0 gives a radius of 0 instead of NaN when the other shelters already exceed
      // the limit.
      double maxRad = Math.Sqrt(Mathf.Max(0, maxPossibleArea) / (double)Mathf.PI);
      return Mathf.Min(CytenixConfig.MaxCytenixRadius(), (float)maxRad);
    }


    private static string GetSteamIDForPeer(long sender)
    {
      ZNetPeer peer = ZNet.instance.GetPeer(sender);
      string identifier = "<unknown>";
      if (peer != null)
      {
        identifier = peer.m_socket.GetHostName();
        Debug.Log($"CytenixManager :: Finding SteamID for player {peer.m_playerName} :: got {identifier}");
      }

      if (!identifier.StartsWith("Steam_"))
      {
        return identifier;
      }

      // "Steam_123" becomes "123"; host names without the prefix are returned unchanged.
      return identifier.Substring(6);
    }


    private static string GetSteamIDForPlayer(long playerID)
    {
      foreach (ZNetPeer peer in ZNet.instance.GetPeers())
      {
        if (CytenixNet.ResolvePlayerId(peer.m_uid) == playerID)
        {
          return GetSteamIDForPeer(peer.m_uid);
        }
      }
      return "<unknown>";
    }


    private static void RPC_RequestInfo(long sender, long playerID)
    {
      // A resolved sender ID replaces the requested playerID, so the requested ID is used only
      // when resolution gives 0.
      long resolved = CytenixNet.ResolvePlayerId(sender);
      if (resolved != 0L)
      {
        playerID = resolved;
      }

      // Register ourselves when someone asks for information on a server with no other players
      // Just a sanity check
      Initialize();
      LoadSpecialPlayerList(); // done mostly so it can be updated during a run without restarting

      // The limit is looked up by the sender's SteamID, while the ward list belongs to playerID.
      ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ReceiveServerCytenixData", GetMaxAreaForPlayer(ServerManager.GetSteamIDForPeer(sender)), EncodeWards(playerID));

      if (s_playerCytenixMap.ContainsKey(playerID))
      {
        foreach (ZDO skyZdo in s_playerCytenixMap[playerID])
        {
          // Force-sending each ZDO lets the client look up the ZDOIDs it just received.
          ZDOMan.instance.ForceSendZDO(sender, skyZdo.m_uid);
        }
      }
    }


    private static ZPackage EncodeWards(long playerID)
    {
      ZPackage pkg = new ZPackage();

      if (s_playerCytenixMap.ContainsKey(playerID))
      {
        Debug.Log($"CytenixManager :: Encoding data of {s_playerCytenixMap[playerID].Count} {Cytenix.c_cytenixShortName} for playerID {playerID}");
        // Layout is an int count followed by that many ZDOIDs; an unknown player writes a count of
        // 0 so the reader always gets a count.
        pkg.Write(s_playerCytenixMap[playerID].Count);
        foreach (var zdo in s_playerCytenixMap[playerID])
        {
          pkg.Write(zdo.m_uid);
        }
      }
      else
      { 
        pkg.Write(0);
      }

      return pkg;
    }


    private static float GetUsedArea(long playerID)
    {
      float curTotalArea = 0f;
      if (s_playerCytenixMap.ContainsKey(playerID))
      {
        foreach (var cytenix in s_playerCytenixMap[playerID])
        {
          float curRadius = cytenix.GetFloat("CytenixRadius", 0f);
          curTotalArea += Mathf.PI * curRadius * curRadius;
        }
      }
      return curTotalArea;
    }


    private static float GetRemainingAreaBudget(long playerID)
    {
      // Uses only the default limit from CytenixConfig, not the per-player overrides.
      return CytenixConfig.TotalAreaLimit() - GetUsedArea(playerID);
    }


    private static void RegisterCytenix(long playerID, ZDO ward)
    {
      if (!s_playerCytenixMap.ContainsKey(playerID))
      {
        s_playerCytenixMap.Add(playerID, new HashSet<ZDO>());
      }
      s_playerCytenixMap[playerID].Add(ward);
    }


    private static void RPC_RegisterCytenix(long sender, ZDOID ward)
    {
      ZDO cytenixZdo = ZDOMan.instance.GetZDO(ward);
      if (cytenixZdo == null)
      {
        return;
      }

      long zdoCreator = cytenixZdo.GetLong("creator", 0L);
      long resolvedSender = CytenixNet.ResolvePlayerId(sender);
      // Rejected only when both IDs are known (nonzero) and differ; otherwise the ZDO is filed
      // under its stored creator, not under the sender.
      if (resolvedSender != 0L && zdoCreator != 0L && resolvedSender != zdoCreator)
      {
        return;
      }

      RegisterCytenix(zdoCreator, cytenixZdo);
    }


    private static void UnregisterCytenix(long playerID, ZDO ward)
    {
      if (!s_playerCytenixMap.ContainsKey(playerID))
      {
        return;
      }
      // Removing from an unknown player is a no-op, and emptied sets remain in the map.
      s_playerCytenixMap[playerID].Remove(ward);
    }


    private static void RPC_UnregisterCytenix(long sender, ZDOID ward)
    {
      ZDO cytenixZdo = ZDOMan.instance.GetZDO(ward);
      if (cytenixZdo == null)
      {
        return;
      }

      long zdoCreator = cytenixZdo.GetLong("creator", 0L);
      long resolvedSender = CytenixNet.ResolvePlayerId(sender);
      // Same ownership rule as registration: only a known sender who differs from a known creator
      // is refused.
      if (resolvedSender != 0L && zdoCreator != 0L && resolvedSender != zdoCreator)
      {
        return;
      }

      UnregisterCytenix(zdoCreator, cytenixZdo);
    }


  }
}
