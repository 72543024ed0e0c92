/*
 * Gates beehive interaction on Cytenix access: the prefix returns false, skipping the game's
 * Interact, when the hive is null or CheckAccess refuses.
 */
using HarmonyLib;

namespace GalveNor
{
    internal class BeehivePatch
    {
        [HarmonyPatch(typeof(Beehive), "Interact")]
        public static class Beehive_Interact_Patch
        {
            public static bool Prefix(Beehive __instance, Humanoid character, bool repeat, bool alt)
            {
                return __instance != null && Cytenix.CheckAccess(character, __instance.transform.position, Cytenix.ActionType.ACTION_USE_BEEHIVE);
            }
        }
    }
}
