namespace GalveNor
{
    /// <summary>
    /// Maps an RPC sender to a player ID. It returns 0L when nothing matches, so callers must treat
    /// 0 as "unknown".
    /// </summary>
    internal static class CytenixNet
    {
        // Resolves the sending peer to a player ID.
        // Falls back: peer's character instance -> player name match -> server's own local player.
        public static long ResolvePlayerId(long sender)
        {
            // With no network instance the game is offline, so the local player is the only
            // possible sender.
            if (ZNet.instance == null)
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer != null)
            {
                if (ZNetScene.instance != null)
                {
                    // The most reliable match is the avatar that the peer actually controls.
                    var avatar = ZNetScene.instance.FindInstance(peer.m_characterID);
                    if (avatar != null)
                    {
                        var p = avatar.GetComponent<Player>();
                        if (p != null) return p.GetPlayerID();
                    }
                }

                // Names are not unique, so the first player with a matching name wins.
                if (!string.IsNullOrEmpty(peer.m_playerName))
                {
                    foreach (var p in Player.GetAllPlayers())
                    {
                        if (p != null && p.GetPlayerName() == peer.m_playerName)
                            return p.GetPlayerID();
                    }
                }
            }

            // Standalone / offline fallback: server's own peer (sender == 0 / local UID).
            if (Player.m_localPlayer != null && (sender == 0 || sender == ZNet.GetUID()))
                return Player.m_localPlayer.GetPlayerID();

            return 0L;
        }
    }
}
