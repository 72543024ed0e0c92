/*
 * Patches on Player. After the local player spawns or respawns, it asks the server for Cytenix
 * data through LocalManager.RequestInfo. Piece removal goes to the wagon, ship, Cytenix or build
 * permission check. Auto-pickup is allowed only where the player has access at their own position.
 * A prefix that returns false skips the original method.
 */
using HarmonyLib;

namespace GalveNor
{
    public class PlayerPatch
    {
        /// <summary>
        /// On spawn and respawn, ask the server for the current Cytenix list and limit, since local
        /// state is empty or stale.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        public static class Player_OnSpawned_Patch
        {
            public static void Postfix(Player __instance)
            {
                // Spawns of other players are ignored, so each client requests data only for its
                // own player.
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                LocalManager.RequestInfo(Player.m_localPlayer.GetPlayerID());
            }
        }

        [HarmonyPatch(typeof(Player), "OnRespawn")]
        public static class Player_OnRespawn_Patch
        {
            public static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                LocalManager.RequestInfo(Player.m_localPlayer.GetPlayerID());
            }
        }

        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        public static class Player_CheckCanRemovePiece_Patch
        {
            /// <summary>
            /// Wagons and ships use their own rules and Cytenix use their own permission; only other
            /// pieces fall to the build check.
            /// </summary>
            public static bool Prefix(Player __instance, Piece piece)
            {
                if (__instance == null) return false;

                // The checks run in order: wagon, then ship, then Cytenix. The first component
                // found decides, so a piece with more than one of these uses the earliest rule.
                var wagon = piece.gameObject.GetComponent<Vagon>();
                if (wagon != null)
                {
                    return Cytenix.CanUseWagon(wagon, __instance);
                }

                var ship = piece.gameObject.GetComponent<Ship>();
                if (ship != null)
                {
                    return Cytenix.CanUseShip(ship, __instance);
                }

                var cytenix = piece.gameObject.GetComponent<Cytenix>();
                if (cytenix != null)
                {
                    return cytenix.IsPermitted(__instance, Cytenix.ActionType.ACTION_REMOVE_CYTENIX);
                }

                // Access is checked at the piece's position, not at the player's.
                return Cytenix.CheckAccess(__instance, piece.transform.position, Cytenix.ActionType.ACTION_BUILD);
            }
        }

        [HarmonyPatch(typeof(Player), "AutoPickup")]
        public static class Player_AutoPickup_Patch
        {
            public static bool Prefix(Player __instance, float dt)
            {
                if (__instance == null) return false;
                // The player's own position is checked rather than each item's, so auto-pickup
                // stops everywhere the player lacks access.
                return Cytenix.CheckAccess(__instance, __instance.transform.position, Cytenix.ActionType.ACTION_AUTO_PICKUP);
            }
        }
    }
}
