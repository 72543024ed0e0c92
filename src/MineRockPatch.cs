using HarmonyLib;

namespace GalveNor
{
    /// <summary>
    /// Prefixes that gate damage to rock deposits: players need access, other sources are scaled
    /// down by Cytenix power.
    /// </summary>
    class MineRockPatch
    {
        [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
        public static class MineRock_Hit_Patch
        {
            public static bool Prefix(MineRock __instance, long sender, ref HitData hit)
            {
                if (__instance == null || hit == null) return false;

                if (hit.GetAttacker() != null && hit.GetAttacker().IsPlayer())
                {
                    // Player interaction, check if blocked
                    return Cytenix.CheckAccess(hit.GetAttacker(), __instance.transform.position, Cytenix.ActionType.ACTION_DAMAGE);
                }
                else
                {
                    // Nature attack, reduce based on cytenix
                    var permitted = 1f - Cytenix.FindMaxCytenixPower(__instance.transform.position);
                    if (permitted <= 0) return false;

                    // Hit is passed by ref, so the scaled damage reaches the original method.
                    hit.ApplyModifier(permitted);
                    return true;

                }
            }
        }

        /// <summary>
        /// Same rule for multi-part rocks, which take damage through a different RPC.
        /// </summary>
        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_Damage))]
        public static class MineRock5_Damage_Patch
        {
            public static bool Prefix(MineRock5 __instance, long sender, ref HitData hit)
            {
                if (__instance == null || hit == null) return false;

                if (hit.GetAttacker() != null && hit.GetAttacker().IsPlayer())
                {
                    // Player interaction, check if blocked
                    return Cytenix.CheckAccess(hit.GetAttacker(), __instance.transform.position, Cytenix.ActionType.ACTION_DAMAGE);
                }
                else
                {
                    // Nature attack, reduce based on cytenix
                    var permitted = 1f - Cytenix.FindMaxCytenixPower(__instance.transform.position);
                    if (permitted <= 0) return false;

                    hit.ApplyModifier(permitted);
                    return true;

                }
            }
        }
    }
}
