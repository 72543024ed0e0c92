/*
 * Changes fireplace fuel use around UpdateFireplace. It records the fuel before the update, then
 * gives back part of whatever the update burned, based on chime power. Only the ZDO owner does
 * this.
 */
using HarmonyLib;
using UnityEngine;

namespace GalveNor
{
    internal class FireplacePatch
    {
        [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        public static class Fireplace_UpdateFireplace_Patch
        {
            public static bool Prefix(Fireplace __instance, ref float __state)
            {
                // Defaults to zero. A non-owner never reaches the postfix's adjustment, because
                // the postfix also returns for non-owners.
                __state = 0.0f;

                if (__instance == null)
                    return true;

                var zNetView = __instance.GetComponent<ZNetView>();
                if (zNetView != null && zNetView.IsOwner())
                {
                    __state = zNetView.GetZDO().GetFloat("fuel", 0f);
                }

                return true;
            }

            public static void Postfix(Fireplace __instance, float __state)
            {
                if (__instance == null)
                    return;

                var zNetView = __instance.GetComponent<ZNetView>();
                if (zNetView == null || !zNetView.IsOwner())
                    return;

                float currentFuel = zNetView.GetZDO().GetFloat("fuel", 0f);
                float power = Cytenix.FindMaxCytenixPower(__instance.transform.position);

                // Restore the fuel with warmth shield modification
                float fuelSpent = __state - currentFuel;
                // At power up to 0.99, the fuel spent times power is added back, capped at max
                // fuel. For example, 5 before and 4.9 after with power 0.5 gives 4.95. A negative
                // power takes away more fuel. Above 0.99 the fire is refilled to max.
                float newFuel = power <= 0.99f ? Mathf.Min(__instance.m_maxFuel, currentFuel + fuelSpent * power) : __instance.m_maxFuel;

                zNetView.GetZDO().Set("fuel", newFuel);
            }
        }
    }
}
