/*
 * Prefix that gates picking up PickableItem objects. Only items whose ZDO has the
 * ProtectedPickable flag go through Cytenix.CheckAccess. Items with no valid network view, or
 * without the flag, are picked up as normal.
 */
using HarmonyLib;

namespace GalveNor
{
    // Для дропов, например, Stone/ChitinScraps, которые используют PickableItem — тоже защищаем.
    [HarmonyPatch(typeof(PickableItem), nameof(PickableItem.Interact))]
    public static class PickableItem_Interact_Patch
    {
        public static bool Prefix(PickableItem __instance, Humanoid character, bool repeat, bool alt)
        {
            // Returning false skips the original pickup.
            if (__instance == null) return false;

            var nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || !nview.GetZDO().GetBool("ProtectedPickable", false))
            {
                // не помечен — обычное поведение
                return true;
            }

            return Cytenix.CheckAccess(character, __instance.transform.position, Cytenix.ActionType.ACTION_PICKABLE);
        }
    }
}
