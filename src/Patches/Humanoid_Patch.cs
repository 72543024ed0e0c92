/*
 * Guards item pickup: items whose network object carries the "ProtectedItem" flag, which smelter
 * output gets, can be picked up only by someone with factory-output access at the item's position.
 */
using HarmonyLib;
using UnityEngine;

namespace GalveNor.Patches
{
    internal class Humanoid_Patch
    {
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
        public static class Humanoid_Pickup_Patch
        {
            public static bool Prefix(Humanoid __instance, GameObject go, bool autoequip, bool autoPickupDelay, ref bool __result)
            {
                if (__instance == null)
                    return false;

                if (go == null)
                    return true;

                ZNetView nv = go.GetComponent<ZNetView>();
                // Items without a valid network view or without the flag fall through to the
                // normal pickup.
                if (nv == null || !nv.IsValid() || !nv.GetZDO().GetBool("ProtectedItem"))
                    return true;

                __result = Cytenix.CheckAccess(__instance,
                                             go.transform.position,
                                             Cytenix.ActionType.ACTION_PICKUP_FACTORY_OUTPUT);

                // A denial both skips the game's pickup and makes it report false.
                return __result;
            }
        }
    }
}
