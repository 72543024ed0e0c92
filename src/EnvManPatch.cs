/*
 * When no other override is set, chooses the weather environment for the local player's position
 * from the nearby chime's weather mode. Snow and snowstorm use twilight variants at night.
 */
using HarmonyLib;
using UnityEngine;

namespace GalveNor
{
    internal class EnvManPatch
    {
        [HarmonyPatch(typeof(EnvMan), "GetEnvironmentOverride")]
        public static class EnvMan_GetEnvironmentOverride_Patch
        {
            public static void Postfix(EnvMan __instance, ref string __result)
            {
                // A non-null result means another source already forced an environment, and that
                // result is kept. Without a local player there is no position to check.
                if (__result != null || Player.m_localPlayer == null)
                    return;

                switch (Cytenix.FindWeatherMode(Player.m_localPlayer.transform.position))
                {
                    case PerkConfig.WeatherMode.WEATHER_SNOW:
                        __result = EnvMan.IsDay() ? "Snow" : "Twilight_Snow";
                        break;
                    case PerkConfig.WeatherMode.WEATHER_STORM:
                        __result = "ThunderStorm";
                        break;
                    case PerkConfig.WeatherMode.WEATHER_SNOWSTORM:
                        __result = EnvMan.IsDay() ? "SnowStorm" : "Twilight_SnowStorm";
                        break;
                    case PerkConfig.WeatherMode.WEATHER_MISTLANDS_STORM:
                        __result = "Mistlands_thunder";
                        break;
                    case PerkConfig.WeatherMode.WEATHER_ASHRAIN:
                        __result = "Ashrain";
                        break;
                    case PerkConfig.WeatherMode.WEATHER_CLEAR:
                        __result = "Clear";
                        break;
                    // Any other mode keeps the null result, so normal weather continues.
                    default:
                        break;
                }
            }
        }
    }
}
