/*
 * Restricts portal use: interacting with a portal runs the game's handler only when the
 * interacting humanoid has portal-use access at the portal's position.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using UnityEngine;

namespace GalveNor
{
    internal class TeleportWorldPatch
    {
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
        public static class TeleportWorld_Interact_Patch
        {
            public static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt)
            {
                if (__instance == null)
                    return false;

                // A denied check skips the interaction entirely.
                return Cytenix.CheckAccess(human, __instance.transform.position, Cytenix.ActionType.ACTION_USE_PORTAL);
            }
        }
    }
}
