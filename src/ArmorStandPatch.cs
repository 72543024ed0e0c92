/*
 * Gates armor stand item use on Cytenix access: the prefix returns false, which skips the game's
 * UseItem, when the stand is null or CheckAccess refuses.
 */
using HarmonyLib;

namespace GalveNor
{
    internal class ArmorStandPatch
    {
        [HarmonyPatch(typeof(ArmorStand), "UseItem")]
        public static class ArmorStand_UseItem_Patch
        {
            public static bool Prefix(ArmorStand __instance, Switch caller, Humanoid user, ItemDrop.ItemData item)
            {
                return __instance != null && Cytenix.CheckAccess(user, __instance.transform.position, Cytenix.ActionType.ACTION_USE_ITEMSTAND);
            }
        }
    }
}
