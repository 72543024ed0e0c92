/*
 * Only lets a user interact with a fermenter if the access check passes for the fermenter's
 * position. Otherwise the vanilla Interact is skipped.
 */
using HarmonyLib;
using UnityEngine;

namespace GalveNor
{
    internal class FermenterPatch
    {
        [HarmonyPatch(typeof(Fermenter), "Interact")]
        public static class Fermenter_Interact_Patch
        {
            public static bool Prefix(Fermenter __instance, Humanoid user, bool hold, bool alt)
            {
                return __instance != null && Cytenix.CheckAccess(user, __instance.transform.position, Cytenix.ActionType.ACTION_USE_FERMENTER);
            }
        }
    }
}
