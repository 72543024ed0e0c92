/*
 * Changes cooking stations where the cooking chime applies. It scales the fuel time step, caps
 * reported cooked time, and stretches cooking progress when a slot is set. Separately, it pauses
 * UpdateCooking for every station until its area has loaded.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GalveNor
{
    [HarmonyPatch]
    internal static class CookingStationPatch
    {
        // Cooking Chime: fuel burns at half speed, cooked time is capped
        // at 1.1x the conversion's cook time, and time elapsed in a slot
        // that is still cooking is stretched by 1.25 when the slot is set.

        [HarmonyPatch(typeof(CookingStation), "UpdateFuel")]
        [HarmonyPrefix]
        private static void UpdateFuelPrefix(ref float dt, CookingStation __instance)
        {
            // Scaling dt before vanilla UpdateFuel changes how much time the fuel logic sees for
            // this tick.
            if (!Applies(__instance))
                return;
            dt *= PerkConfig.Cooking.c_fuelBurnRateFactor;
        }

        [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        [HarmonyPrefix]
        private static bool UpdateCookingPrefix(CookingStation __instance)
        {
            // Applies to every station, chime or not: cooking is skipped while there is no
            // ZNetScene or the station's area is not ready.
            return ZNetScene.instance && ZNetScene.instance.IsAreaReady(__instance.transform.position);
        }

        [HarmonyPatch(typeof(CookingStation), "GetSlot")]
        [HarmonyPostfix]
        private static void GetSlotPostfix(ref string itemName, ref float cookedTime, ref int status, CookingStation __instance)
        {
            if (!Applies(__instance))
                return;

            // Example: a conversion with a cook time of 20 is capped at 22, so a slot reporting 30
            // is returned as 22. Values at or below the cap pass through unchanged.
            MethodInfo getConv = AccessTools.Method(typeof(CookingStation), "GetItemConversion");
            if (getConv == null || string.IsNullOrEmpty(itemName))
                return;

            object conv = getConv.Invoke(__instance, new object[] { itemName });
            if (conv == null)
                return;

            FieldInfo cookField = AccessTools.Field(conv.GetType(), "m_cookTime");
            float cookS = ((float)cookField.GetValue(conv)) * 1.1f;

            if (cookedTime <= cookS)
                return;

            cookedTime = cookS;
        }

        [HarmonyPatch(typeof(CookingStation), "SetSlot")]
        [HarmonyPrefix]
        private static void SetSlotPrefix(int slot, ref string itemName, ref float cookedTime, ref int status, CookingStation __instance)
        {
            if (!Applies(__instance))
                return;

            var nview = (ZNetView)AccessTools.Field(typeof(CookingStation), "m_nview").GetValue(__instance);
            if (nview == null || !nview.IsValid())
                return;

            // The stored slot float is the elapsed time before this update. The new value minus
            // the stored one is the time added since.
            float slotTime = nview.GetZDO().GetFloat("slot" + slot);

            if (status != 0)
                return;

            // Slot is still cooking: stretch the time elapsed since the
            // stored slot value by 1.25.
            float realElapsed = cookedTime - slotTime;
            // Example: stored 10 and incoming 12 give 2 elapsed, so 12.5 is written. Only status 0
            // is stretched; any other status keeps the vanilla value.
            cookedTime = slotTime + realElapsed * 1.25f;
        }

        private static bool Applies(CookingStation cs)
        {
            return Cytenix.ChimeApplies(cs.transform.position, Cytenix.ChimeType.CHIME_COOKING);
        }
    }
}
