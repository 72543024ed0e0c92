/*
 * Gates cart interaction: the player who built the cart may always use it, and everyone else goes
 * through the shared wagon access rule.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using UnityEngine;

namespace GalveNor
{
    internal class VagonPatch
    {
        [HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))]
        public static class Vagon_Interact_Patch
        {
            public static bool Prefix(Vagon __instance, Humanoid character, bool hold, bool alt)
            {
                if (__instance == null)
                    return false;   // Someone's being naughty...

                return IsCreator(__instance, character as Player)
                    || Cytenix.CanUseWagon(__instance, character);
            }
        }

        /// <summary>
        /// A non-player humanoid casts to null here, so it is never treated as the creator.
        /// </summary>
        private static bool IsCreator(Vagon v, Player p) =>
            v != null && p != null &&
            v.gameObject.GetComponent<Piece>().GetCreator() == p.GetPlayerID();
    }
}
