using HarmonyLib;
using UnityEngine;

namespace GalveNor.GUI
{
    /// <summary>
    /// No-op postfix on the game's input update.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), "InternalUpdate")]
    internal static class CytenixHotkeyPatch
    {
        /// <summary>
        /// Harmony binds __instance by its name and runs this after InternalUpdate.
        /// </summary>
        private static void Postfix(ZInput __instance)
        {
        }
    }
}
