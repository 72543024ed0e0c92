/*
 * Decides whether a player may open a container. Null or non-player users are refused. Containers
 * on a wagon or ship defer to the wagon or ship check. Tombstones always open, and every other
 * container goes through the area access check. Returning false skips the vanilla Interact.
 */
using HarmonyLib;
using UnityEngine;

namespace GalveNor
{
    internal class ContainerPatch
    {
        [HarmonyPatch(typeof(Container), "Interact")]
        public static class Container_Interact_Patch
        {
            public static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt)
            {
                if (__instance == null || character == null || !character.IsPlayer())
                    return false;

                // The wagon and ship checks look up parent objects, so a container nested anywhere
                // under a wagon or ship uses that vehicle's rule instead of the position check.
                var wagon = __instance.gameObject.GetComponentInParent<Vagon>();
                if (wagon != null)
                    return Cytenix.CanUseWagon(wagon, character);

                var ship = __instance.gameObject.GetComponentInParent<Ship>();
                if (ship != null)
                    return Cytenix.CanUseShip(ship, character);

                return __instance.gameObject.GetComponent<TombStone>() != null ||
                    Cytenix.CheckAccess(character, __instance.transform.position, Cytenix.ActionType.ACTION_USE_CONTAINER);
            }
        }
    }
}
