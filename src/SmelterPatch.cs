/*
 * Changes smelter behaviour in three ways: spawned output is replaced by a copy flagged
 * "ProtectedItem" so its pickup can be restricted, and inside an Industry chime fuel burns slower
 * and the bake timer advances faster. The fuel and timer patches share one pattern: the prefix
 * stores the old value in Harmony's state, and the postfix compares it with the new one and writes
 * back a scaled value through the cached reflection accessors.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using UnityEngine;
using System;
using System.Reflection;

namespace GalveNor
{
    internal class SmelterPatch
    {
        // Smelter's conversion, fuel and bake-timer accessors are looked up by
        // reflection once and cached.
        private static readonly MethodInfo MI_GetItemConversion =
            AccessTools.Method(typeof(Smelter), "GetItemConversion");
        private static readonly MethodInfo MI_GetFuel =
            AccessTools.Method(typeof(Smelter), "GetFuel");
        private static readonly MethodInfo MI_SetFuel =
            AccessTools.Method(typeof(Smelter), "SetFuel");
        private static readonly MethodInfo MI_GetBakeTimer =
            AccessTools.Method(typeof(Smelter), "GetBakeTimer");
        private static readonly MethodInfo MI_SetBakeTimer =
            AccessTools.Method(typeof(Smelter), "SetBakeTimer");

        /// <summary>
        /// When a reflected method was not found, Invoke is skipped, so the getters yield null or 0
        /// and the setters do nothing.
        /// </summary>
        private static Smelter.ItemConversion GetItemConversion(Smelter smelter, string ore) =>
            MI_GetItemConversion?.Invoke(smelter, new object[] { ore }) as Smelter.ItemConversion;
        private static float GetFuel(Smelter smelter) =>
            MI_GetFuel?.Invoke(smelter, System.Array.Empty<object>()) is float f ? f : 0f;
        private static void SetFuel(Smelter smelter, float fuel) =>
            MI_SetFuel?.Invoke(smelter, new object[] { fuel });
        private static float GetBakeTimer(Smelter smelter) =>
            MI_GetBakeTimer?.Invoke(smelter, System.Array.Empty<object>()) is float t ? t : 0f;
        private static void SetBakeTimer(Smelter smelter, float t) =>
            MI_SetBakeTimer?.Invoke(smelter, new object[] { t });

        [HarmonyPatch(typeof(Smelter), "Spawn")]
        public static class Smelter_Spawn_Patch
        {
            public static bool Prefix(Smelter __instance, string ore, int stack)
            {
                if (__instance == null) return false;
                Smelter.ItemConversion itemConversion = GetItemConversion(__instance, ore);
                // Ore with no conversion spawns nothing, since the game's own Spawn is skipped
                // either way.
                if (itemConversion != null)
                {
                    __instance.m_produceEffects.Create(
                        __instance.gameObject.transform.position,
                        __instance.gameObject.transform.rotation);
                    GameObject gameObject = UnityEngine.Object.Instantiate(
                        itemConversion.m_to.gameObject,
                        __instance.m_outputPoint.position,
                        __instance.m_outputPoint.rotation);
                    gameObject.GetComponent<ItemDrop>().m_itemData.m_stack = stack;
                    // This flag is what the pickup guard checks before allowing the item to be
                    // taken.
                    gameObject.GetComponent<ZNetView>().GetZDO().Set("ProtectedItem", true);
                }
                // Returning false skips the game's Spawn, so its own output code never runs.
                return false;
            }
        }

        [HarmonyPatch(typeof(Smelter), "SetFuel")]
        public static class Smelter_SetFuel_Patch
        {
            public static bool Prefix(Smelter __instance, ref float __state)
            {
                __state = GetFuel(__instance);
                return true;
            }

            public static void Postfix(Smelter __instance, float __state)
            {
                if (!Cytenix.ChimeApplies(__instance.transform.position, Cytenix.ChimeType.CHIME_INDUSTRY))
                    return;
                float fuel = GetFuel(__instance);
                float deltaFuel = fuel - __state;
                // Refuelling or an unchanged value is left alone; for a positive factor, the
                // nested SetFuel call made below re-enters this patch with a rising delta and also
                // stops here, so there is no endless recursion.
                if (deltaFuel >= 0)
                    return;  // Only slow down if fuel is burnt
                // Example with a factor of 0.5: fuel dropping from 5 to 4 gives a delta of -1 and
                // is rewritten to 4.5, so only half a unit is burnt.
                float newFuel = fuel - (deltaFuel * PerkConfig.Industry.c_fuelBurnRateFactor);  // Double duration
                SetFuel(__instance, newFuel);
            }
        }

        [HarmonyPatch(typeof(Smelter), "SetBakeTimer")]
        public static class Smelter_SetBakeTimer_Patch
        {
            // Set while the postfix writes the scaled timer, so that nested call is not scaled again.
            private static bool s_scaling;

            public static bool Prefix(Smelter __instance, ref float __state)
            {
                __state = GetBakeTimer(__instance);
                return true;
            }

            public static void Postfix(Smelter __instance, float __state)
            {
                if (s_scaling || !Cytenix.ChimeApplies(__instance.transform.position, Cytenix.ChimeType.CHIME_INDUSTRY))
                    return;
                float timer = GetBakeTimer(__instance);
                float deltaTime = timer - __state;
                // A timer that is reset or unchanged is not scaled.
                if (deltaTime <= 0)
                    return;  // Only speed up if time passes
                // Example: going from 2.0 to 3.0 becomes 3.2.
                float newTime = __state + (deltaTime * PerkConfig.Industry.c_bakeRateFactor);
                // Without this guard, the nested SetBakeTimer call would see a positive delta and
                // scale the timer again.
                s_scaling = true;
                SetBakeTimer(__instance, newTime);
                s_scaling = false;
            }
        }
    }
}
