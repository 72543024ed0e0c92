using HarmonyLib;
using UnityEngine;

namespace GalveNor
{
    internal class TreeBasePatch
    {
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
        public static class TreeBase_Damage_Patch
        {
            /// <summary>
            /// Players are ruled by access rights. Every other hit is scaled by (1 - power).
            /// </summary>
            public static bool Prefix(TreeBase __instance, long sender, ref HitData hit)
            {
                if (__instance == null || hit == null)
                    return false;

                if (hit.GetAttacker() != null && hit.GetAttacker().IsPlayer())
                {
                    return Cytenix.CheckAccess(hit.GetAttacker(),
                                             __instance.transform.position,
                                             Cytenix.ActionType.ACTION_DAMAGE);
                }

                // Non-player hits are scaled down by the strongest Skýla's power, so a
                // fully powered ward blocks the hit outright.
                float cytenixPower = Cytenix.FindMaxCytenixPower(__instance.transform.position);
                // Example: at power 0.75, a hit of 100 becomes 25.
                float diff = 1.0f - cytenixPower;
                if (diff <= 0)    // Cytenix has absorbed all the damage
                    return false;

                hit.ApplyModifier(diff);
                return true;
            }
        }
    }
}
