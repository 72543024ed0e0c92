using HarmonyLib;

namespace GalveNor
{
    class PickablePatch
    {
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        public static class Pickable_Interact_Patch
        {
            /// <summary>
            /// The bonus is added after the protection check, so a refused pick adds nothing; it
            /// applies to unflagged pickables too.
            /// </summary>
            public static bool Prefix(Pickable __instance, Humanoid character, bool repeat, bool alt)
            {
                if (__instance == null) return false;

                var nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    return true;
                }

                if (!nview.GetZDO().GetBool("ProtectedPickable", false) ||
                    Cytenix.CheckAccess(character, __instance.transform.position, Cytenix.ActionType.ACTION_PICKABLE))
                {
                    // не помечен — обычное поведение
                    __instance.m_amount += nview.GetZDO().GetInt("HarvestAmountOverride", 0);
                    return true;
                }

                return false;
            }
        }
    }
}
