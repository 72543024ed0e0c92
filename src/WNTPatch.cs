/*
 * Applies Skýla protection to building pieces: damage to a WearNTear is filtered by attacker type,
 * and rain wear is suppressed where weather protection applies. Non-player damage is scaled by
 * ward power, while player damage is routed to wagon, ship or general access checks.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GalveNor
{
    public class WNTPatch
    {
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage))]
        public static class WNT_Damage_Patch
        {
            public static bool Prefix(WearNTear __instance, long sender, ref HitData hit)
            {   
                if (__instance == null || hit == null)
                    return false;

                Character attacker = hit.GetAttacker();
                if (attacker == null || !attacker.IsPlayer())
                {
                    // Non-player damage is reduced by the Skýla's power
                    Cytenix cytenix = __instance.gameObject.GetComponent<Cytenix>();
                    // A Skýla piece uses its own power; any other piece uses the strongest ward
                    // covering its position.
                    float effect = 1.0f - (cytenix == null ?
                                            Cytenix.FindMaxCytenixPower(__instance.transform.position) :
                                            cytenix.GetCytenixPower()
                                          );
                    // Example: a power of 0.75 gives an effect of 0.25, so the hit is scaled to a
                    // quarter, and a power above 0.999 drops the hit.
                    if (effect <= 0.001f)    // Skýla has absorbed all the damage
                        return false;

                    hit.ApplyModifier(effect);
                    return true;
                }

                // Wagons and ships are checked before the generic rule, so their own access rules
                // decide instead of the position check.
                Vagon vagon = __instance.gameObject.GetComponent<Vagon>();
                if (vagon != null)
                {
                    // Wagons follow the wagon access rules.
                    return Cytenix.CanUseWagon(vagon, attacker);
                }

                Ship ship = __instance.gameObject.GetComponent<Ship>();
                if (ship != null)
                {
                    return Cytenix.CanUseShip(ship, attacker);
                }

                // Any other player damage needs access at this spot.
                return Cytenix.CheckAccess(attacker,
                                         __instance.transform.position,
                                         Cytenix.ActionType.ACTION_DAMAGE);
            }
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
        public static class WNT_UpdateWear_Patch
        {
            public static bool Prefix(WearNTear __instance)
            {
                if (Cytenix.CheckWeatherProtection(__instance.transform.position))
                {
                    // Reset rain timer so it won't get wet
                    FieldInfo field = AccessTools.Field(typeof(WearNTear), "m_rainTimer");
                    // Setting the timer to now on each wear update keeps the piece counted as dry,
                    // while the wear update itself still runs.
                    field?.SetValue(__instance, Time.time);
                }

                return true;
            }
        }
    }
}
