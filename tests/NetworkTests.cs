/*
 * Exercises the plug-in's networking from both sides in the shared test world. Remote players are
 * faked as peers, routed RPCs are fed in with Rpc.Deliver, and the server's answers are read from
 * the RPC outbox and the forced-send list. The tests cover config reload, setting sync to a
 * client, per-player area overrides, Skýla registration and the radius limit. All tests share one
 * world and one plug-in load, so each test restores the config values, peers and objects it
 * changed in its finally block.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GalveNor;
using UnityEngine;
using Xunit;

public class NetworkTests
{
    /// <summary>
    /// The server's outgoing calls collect in m_outbox, and the tests search it from the end for
    /// the newest matching message.
    /// </summary>
    private static readonly ZRoutedRpc Rpc = ZRoutedRpc.instance;

    // Another player's connection whose character is a player in the world.
    private static ZNetPeer Join(long uid, string steamId, Player character)
    {
        var peer = new ZNetPeer(new ZSocket("Steam_" + steamId), uid, character.GetPlayerName());
        // Links the connection to a character's ZDO. The override test gets back Skýlas created by
        // player 7007 for peer 5001, so the server reaches the player through this link rather
        // than through the peer id.
        peer.m_characterID = character.GetComponent<ZNetView>().GetZDO().m_uid;
        // Registering the peer makes the server send its join data; the sync test reads that
        // message straight after this call.
        ZNet.instance.AddPeer(peer);
        return peer;
    }

    private static void Remove(params Component[] objects)
    {
        // Unity's bool conversion is false for null and for destroyed components, so finally
        // blocks can pass variables that were never set or were already removed.
        foreach (Component c in objects.Where(c => c))
            ZNetScene.instance.Destroy(c.gameObject);
    }

    /// <summary>
    /// The budget is counted in square metres: a 10 m radius gives π·100 ≈ 314.16.
    /// </summary>
    private static float Area(Cytenix cytenix) => Mathf.PI * cytenix.GetRadius() * cytenix.GetRadius();

    [Fact]
    public void EditedConfigFileTakesEffectOnServerWithinNextFrames()
    {
        string cfg = Path.Combine(TestWorld.ConfigPath, "GalveNor.cfg");
        try
        {
            // Guards the textual Replace below: without this exact line the file would stay
            // unchanged and the wait would time out.
            Assert.Contains("WardMaxRadius = 32\n", File.ReadAllText(cfg));
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("WardMaxRadius = 32\n", "WardMaxRadius = 21\n"));
            var clock = Stopwatch.StartNew();
            // Polls for up to 5 s, ticking a frame each round so the file change can be picked up;
            // the assert after the loop reports a change that never came.
            while (CytenixConfig.MaxCytenixRadius() != 21f && clock.ElapsedMilliseconds < 5000)
            {
                Frame.Tick();
                Thread.Sleep(10);
            }
            Assert.Equal(21f, CytenixConfig.MaxCytenixRadius());
        }
        finally
        {
            CytenixConfig.s_maxSingleCytenixRadius.Value = 32f;
        }
    }

    [Fact]
    public void ClientAppliesServerSyncedValuesKeepsThemWhileLockedAndLogGuiLayoutStaysLocal()
    {
        Player host = GameHost.SpawnPlayer(9009L, "Host", TestWorld.NewSpot(), false);
        ZNetPeer server = null;
        try
        {
            // What the server sends a peer that joins it.
            CytenixConfig.s_totalCytenixAreaLimit.Value = 5000f;
            server = Join(9009L, "76561198000000009", host);
            ZRoutedRpc.RoutedRPCData sent = Rpc.m_outbox.Last(d => d.m_targetPeerID == server.m_uid);
            // Restoring the local value proves that the 5000 read later comes from the captured
            // message, not from this process's own config.
            CytenixConfig.s_totalCytenixAreaLimit.Value = TestWorld.AreaLimit;

            // This process now plays a client of that server.
            ZNet.instance.m_isServer = false;
            // The log-GUI setting is local, so the server's sync must leave this true.
            CytenixConfig.s_logGuiLayout.Value = true;
            Rpc.Deliver(server.m_uid, sent.m_methodName, sent.m_parameters.ReadPackage());
            Assert.Equal(5000f, CytenixConfig.TotalAreaLimit());
            Assert.True(CytenixConfig.s_logGuiLayout.Value);

            // While the server's value is held, changing the local config does not move the limit.
            CytenixConfig.s_totalCytenixAreaLimit.Value = 1f;
            Assert.Equal(5000f, CytenixConfig.TotalAreaLimit());
        }
        finally
        {
            ZNet.instance.m_isServer = true;
            CytenixConfig.s_totalCytenixAreaLimit.Value = TestWorld.AreaLimit;
            CytenixConfig.s_logGuiLayout.Value = false;
            if (server != null)
                ZNet.instance.RemovePeer(server);
            Remove(host);
        }
    }

    [Fact]
    public void ServerScansSavedSkylasAndAnswersAPeerWithItsOverrideLimitAndSkylas()
    {
        // The world was saved with a NaN radius; the server's scan on load stored 0 in its place.
        ZDO saved = ZDOMan.instance.GetZDO(TestWorld.SavedSkyla);
        Assert.Equal(0f, saved.GetFloat(Cytenix.c_zdoCytenixRadius, -1f));

        string overrides = Path.Combine(TestWorld.ConfigPath, "cytenix_area_overrides.txt");
        // Comment lines are skipped. Id ...001 appears twice, and the expected limit 1234 comes
        // from its later line, not from the "5 m2" one.
        File.WriteAllLines(overrides, new[] { "// steam id and total area", "76561198000000001 5 m2", "76561198000000002 300", "76561198000000001 1234" });
        Player character = GameHost.SpawnPlayer(7007L, "Peer", TestWorld.NewSpot(), false);
        ZNetPeer peer = Join(5001L, "76561198000000001", character);
        Cytenix skyla = null;
        try
        {
            // Asking about another player still answers with the peer's own Skýlas.
            Rpc.Deliver(peer.m_uid, "RequestInfo", TestWorld.Local.GetPlayerID());
            ZRoutedRpc.RoutedRPCData reply = Rpc.m_outbox.Last(d => d.m_methodName == "ReceiveServerCytenixData");
            Assert.Equal(peer.m_uid, reply.m_targetPeerID);
            // Reply layout: the limit as a float, then a package with a count followed by that
            // many ZDOIDs.
            Assert.Equal(1234f, reply.m_parameters.ReadSingle());
            ZPackage ids = reply.m_parameters.ReadPackage();
            Assert.Equal(1, ids.ReadInt());
            Assert.Equal(TestWorld.SavedSkyla, ids.ReadZDOID());
            Assert.Contains(new KeyValuePair<long, ZDOID>(peer.m_uid, TestWorld.SavedSkyla), ZDOMan.instance.m_forcedSends);

            // The server holds the peer's own Skýla to its override limit.
            skyla = TestWorld.PlaceSkyla(character, TestWorld.NewSpot());
            // 31 m does not fit a 1234 m² limit, so the server clamps the radius to sqrt(1234/π) ≈
            // 19.82 m.
            Rpc.Deliver(peer.m_uid, skyla.GetComponent<ZNetView>().GetZDO().m_uid, "SetRadius", 31f);
            Assert.Equal(Mathf.Sqrt(1234f / Mathf.PI), skyla.GetRadius(), 3);
        }
        finally
        {
            File.Delete(overrides);
            ZNet.instance.RemovePeer(peer);
            Remove(skyla, character);
        }
    }

    [Fact]
    public void LocalPlayerLearnsLimitAndSkylasOnSpawnAndAStrangerCannotRegisterThem()
    {
        Vector3 spot = TestWorld.NewSpot();
        Player stranger = GameHost.SpawnPlayer(7008L, "Stranger", spot, false);
        ZNetPeer peer = Join(5003L, "76561198000000003", stranger);
        Cytenix own = null;
        try
        {
            CytenixConfig.s_totalCytenixAreaLimit.Value = 100000f;
            TestWorld.Local.OnRespawn();
            own = TestWorld.PlaceSkyla(TestWorld.Local, spot);
            ZDOID id = own.GetComponent<ZNetView>().GetZDO().m_uid;
            Assert.True(Area(own) > 100f);
            float remaining = LocalManager.GetRemainingArea();

            CytenixConfig.s_totalCytenixAreaLimit.Value = 90000f;
            // Spawning again with 10000 m² less must lower the remaining area by exactly 10000, so
            // spawn refreshes the limit too.
            TestWorld.Local.OnSpawned();
            Assert.Equal(remaining - 10000f, LocalManager.GetRemainingArea(), 1);
            remaining -= 10000f;

            float Asked()
            {
                TestWorld.Local.OnRespawn();
                return LocalManager.GetRemainingArea();
            }
            // An unregister from a peer that is not the creator is ignored, and the area stays
            // spent; a register from such a peer is ignored in the same way below.
            Rpc.Deliver(peer.m_uid, "UnregisterCytenix", id);
            Assert.Equal(remaining, Asked(), 1);
            // The creator's own unregister frees the Skýla's whole area.
            Rpc.InvokeRoutedRPC("UnregisterCytenix", id);
            Assert.Equal(remaining + Area(own), Asked(), 1);
            Rpc.Deliver(peer.m_uid, "RegisterCytenix", id);
            Assert.Equal(remaining + Area(own), Asked(), 1);
            Rpc.InvokeRoutedRPC("RegisterCytenix", id);
            Assert.Equal(remaining, Asked(), 1);
        }
        finally
        {
            CytenixConfig.s_totalCytenixAreaLimit.Value = TestWorld.AreaLimit;
            ZNet.instance.RemovePeer(peer);
            Remove(own, stranger);
            TestWorld.Local.OnRespawn();
        }
    }

    [Fact]
    public void MaxRadiusIsTheLeastOfConfigBudgetForeignSkylaAndNoBuildZone()
    {
        Vector3 spot = TestWorld.NewSpot();
        Player neighbour = GameHost.SpawnPlayer(7009L, "Neighbour", spot, false);
        var open = new GameObject("OpenLocation").AddComponent<Location>();
        var noBuild = new GameObject("NoBuildLocation").AddComponent<Location>();
        Cytenix own = null, mine = null, foreign = null;
        try
        {
            CytenixConfig.s_totalCytenixAreaLimit.Value = 100000f;
            TestWorld.Local.OnRespawn();
            own = TestWorld.PlaceSkyla(TestWorld.Local, spot);
            mine = TestWorld.PlaceSkyla(TestWorld.Local, spot + new Vector3(0f, 0f, -22f));
            open.m_noBuild = false;
            open.m_exteriorRadius = 10f;
            // The open location's edge is 12 − 10 = 2 m off, yet the cap below stays 20, so open
            // locations do not bound the radius.
            open.transform.position = spot + new Vector3(12f, 0f, 0f);
            noBuild.transform.position = spot + new Vector3(0f, 0f, 500f);
            CytenixConfig.s_maxSingleCytenixRadius.Value = 20f;
            Assert.Equal(20f, LocalManager.GetMaxRadiusForCytenix(own));

            float used = 100000f - LocalManager.GetRemainingArea();
            // Leaves 100 m² beyond what is used. The Skýla being resized may reuse its own area,
            // so a 15 m one could reach sqrt((100 + 706.86)/π) ≈ 16.03 m.
            CytenixConfig.s_totalCytenixAreaLimit.Value = used + 100f;
            TestWorld.Local.OnRespawn();
            Assert.Equal(Mathf.Sqrt((100f + Area(own)) / Mathf.PI), LocalManager.GetMaxRadiusForCytenix(own), 2);

            // Another player's Skýla 20 m away may not be overlapped, so the bound is the 20 m
            // distance less that Skýla's radius.
            foreign = TestWorld.PlaceSkyla(neighbour, spot + new Vector3(0f, 0f, 20f));
            Assert.Equal(20f - foreign.GetRadius(), LocalManager.GetMaxRadiusForCytenix(own), 2);

            noBuild.m_exteriorRadius = 10f;
            // A no-build zone of radius 10 centred 18 m away leaves 18 − 10 = 8 m.
            noBuild.transform.position = spot + new Vector3(-18f, 0f, 0f);
            Assert.Equal(8f, LocalManager.GetMaxRadiusForCytenix(own), 2);
        }
        finally
        {
            CytenixConfig.s_maxSingleCytenixRadius.Value = 32f;
            CytenixConfig.s_totalCytenixAreaLimit.Value = TestWorld.AreaLimit;
            Remove(own, mine, foreign, neighbour);
            Object.Destroy(open.gameObject);
            Object.Destroy(noBuild.gameObject);
            TestWorld.Local.OnRespawn();
        }
    }
}
