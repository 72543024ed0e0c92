using HarmonyLib;

namespace GalveNor
{
    class PickablePatch
    {
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        public static class Pickable_Interact_Patch
        {
            /// <summary>
            /// The bonus is added before the protection check, so it applies to unflagged pickables
            /// too.
            /// </summary>
            public static bool Prefix(Pickable __instance, Humanoid character, bool repeat, bool alt)
            {
                if (__instance == null) return false;

                var nview = __instance.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    return true;
                }

                // Adds to m_amount on every Interact call, including denied ones, so repeated
                // attempts can keep raising it.
                __instance.m_amount += nview.GetZDO().GetInt("HarvestAmountOverride", 0);

                if (!nview.GetZDO().GetBool("ProtectedPickable", false))
                {
                    // не помечен — обычное поведение
                    return true;
                }

                return Cytenix.CheckAccess(character, __instance.transform.position, Cytenix.ActionType.ACTION_PICKABLE);
            }
        }
    }
}
