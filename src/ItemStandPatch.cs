/*
 * Harmony prefixes that stop item-stand use unless Cytenix.CheckAccess allows the user at the
 * stand's position. Interact and UseItem are both gated with the same action type, so neither path
 * can get past the check.
 */
using HarmonyLib;

namespace GalveNor
{
    class ItemStandPatch
    {
        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.Interact))]
        public static class ItemStand_Interact_Patch
        {
            public static bool Prefix(ItemStand __instance, Humanoid user, bool hold, bool alt)
            {
                // Returning false skips the original method, so a null stand does nothing.
                if (__instance == null) return false;
                if (!Cytenix.CheckAccess(user, __instance.transform.position, Cytenix.ActionType.ACTION_USE_ITEMSTAND)) return false;
                return true;
            }
        }

        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.UseItem))]
        public static class ItemStand_UseItem_Patch
        {
            public static bool Prefix(ItemStand __instance, Humanoid user, ItemDrop.ItemData item)
            {
                if (__instance == null) return false;
                if (!Cytenix.CheckAccess(user, __instance.transform.position, Cytenix.ActionType.ACTION_USE_ITEMSTAND)) return false;
                return true;
            }
        }
    }
}
