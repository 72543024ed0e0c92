/*
 * Postfixes on Plant. Grow marks the spawned pickable's ZDO as ProtectedPickable and, inside a
 * farming chime, may store a harvest bonus on it. GetGrowTime scales the grow time down inside a
 * farming chime. The Pickable interact prefix reads both the flag and the bonus back.
 */
using HarmonyLib;
using UnityEngine;

namespace GalveNor
{
    class PlantPatch
    {
        [HarmonyPatch(typeof(Plant), nameof(Plant.Grow))]
        public static class Plant_Grow_Patch
        {
            public static void Postfix(Plant __instance, ref GameObject __result)
            {
                if (__instance == null || __result == null) return;

                var nview = __result.GetComponent<ZNetView>();
                if (__result.GetComponent<Pickable>() == null || nview == null)
                {
                    return;
                }

                // Set for every pickable a plant grows into, whether or not a chime applies, so
                // all such crops are protected.
                nview.GetZDO().Set("ProtectedPickable", true);

                var pos = __instance.gameObject.transform.position;
                // The chime is tested at the plant's position, not at the spawned object's.
                if (!Cytenix.ChimeApplies(pos, Cytenix.ChimeType.CHIME_FARMING))
                {
                    return;
                }

                // Random.value lies in [0,1]. A roll of 0.50 or more returns here, so the bonus is
                // stored about half the time.
                if (Random.value >= PerkConfig.Farming.c_harvestIncreaseProbability)
                {
                    return;
                }

                nview.GetZDO().Set("HarvestAmountOverride", PerkConfig.Farming.c_harvestIncrease);
            }
        }

        [HarmonyPatch(typeof(Plant), nameof(Plant.GetGrowTime))]
        public static class Plant_GetGrowTime_Patch
        {
            /// <summary>
            /// Grow time is read each check, so moving a Cytenix changes the speed of crops already
            /// growing.
            /// </summary>
            public static void Postfix(Plant __instance, ref float __result)
            {
                var pos = __instance.gameObject.transform.position;
                if (!Cytenix.ChimeApplies(pos, Cytenix.ChimeType.CHIME_FARMING))
                {
                    return;
                }

                __result *= PerkConfig.Farming.c_growTimeFactor;
            }
        }
    }
}
