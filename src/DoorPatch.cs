using HarmonyLib;
using UnityEngine;

namespace GalveNor
{
    internal class DoorPatch
    {
        // Patch for Door.Interact
        [HarmonyPatch(typeof(Door), "Interact")]
        public static class Door_Interact_Patch
        {
            /// <summary>
            /// A null character is passed through to CheckAccess unchanged.
            /// </summary>
            public static bool Prefix(Door __instance, Humanoid character, bool hold, bool alt)
            {
                // Ensure the instance is valid and pass the door's position to CheckAccess
                return __instance != null && Cytenix.CheckAccess(character, __instance.transform.position, Cytenix.ActionType.ACTION_USE_DOOR);
            }
        }
    }
}
