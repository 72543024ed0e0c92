/*
 * Tuning constants and lookup tables for chime perks. It holds the per-perk factors and bonuses, a
 * weather mode enum, and maps from chime item name to ChimeType, from ChimeType to prefab and
 * short power name, and from weather mode to display name. GetChimeDisplayName and GetChimeEffect
 * turn a ChimeType into UI text. GetWeatherEffect reuses GetChimeEffect by mapping each forced
 * weather mode to its matching weather chime. The prefab map is created empty here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalveNor
{
    public class PerkConfig
    {
        public class Farming
        {
            /// <summary>
            /// Compared against Random.value in the Plant.Grow postfix, where a roll below 0.50
            /// stores the bonus, so the bonus comes about half the time.
            /// </summary>
            public const float c_harvestIncreaseProbability = 0.50f;
            /// <summary>
            /// Stored on the grown pickable's ZDO as HarvestAmountOverride and added to m_amount on
            /// pick, so a yield of 1 becomes 2.
            /// </summary>
            public const int c_harvestIncrease = 1;
            /// <summary>
            /// Multiplies the value GetGrowTime returns inside a farming chime. For example, a
            /// 1000-second crop becomes 800 seconds.
            /// </summary>
            public const float c_growTimeFactor = 0.80f;
        }

        public class Cooking
        {
            /// <summary>
            /// At 0.5 this halves the fuel burn rate, which the Hearth effect text describes.
            /// </summary>
            public const float c_fuelBurnRateFactor = 0.5f;
            /// <summary>
            /// At 0.8 a 50-second cook becomes 40 seconds.
            /// </summary>
            public const float c_cookingTimeFactor = 0.8f;
        }

        public class Comfort
        {
            /// <summary>
            /// Also interpolated into the Comfort effect text, so changing it updates that UI
            /// string as well.
            /// </summary>
            public const int c_comfortBoost = 3;
        }
        public class Industry
        {
            public const float c_fuelBurnRateFactor = 0.5f;

            /// <summary>
            /// Unlike the other factors here it is above 1, so a rate of 100 becomes 120.
            /// </summary>
            public const float c_bakeRateFactor = 1.20f;
        }

        /// <summary>
        /// Members run from 0 upward, one apart. WEATHER_MAX has no entry in s_weatherNameMap and
        /// no case in GetWeatherEffect, so it gets an empty effect string.
        /// </summary>
        public enum WeatherMode
        {
            WEATHER_NONE = 0,
            WEATHER_SNOW,
            WEATHER_STORM,
            WEATHER_SNOWSTORM,
            WEATHER_MISTLANDS_STORM,
            WEATHER_ASHRAIN,
            WEATHER_CLEAR,
            WEATHER_MAX
        }

        /// <summary>
        /// Keys are exact display strings, and the default comparer is case-sensitive, so any other
        /// spelling or casing finds no chime.
        /// </summary>
        public static Dictionary<string, Cytenix.ChimeType> s_chimeMap = new Dictionary<string, Cytenix.ChimeType>
        {
            {"Chime of Fertility",  Cytenix.ChimeType.CHIME_FARMING},
            {"Chime of the Hearth", Cytenix.ChimeType.CHIME_COOKING},
            {"Chime of Comfort",    Cytenix.ChimeType.CHIME_COMFORT},
            {"Chime of Industry",   Cytenix.ChimeType.CHIME_INDUSTRY},
            {"Snow Chime",          Cytenix.ChimeType.CHIME_SNOW},
            {"Blizzard Chime",      Cytenix.ChimeType.CHIME_SNOWSTORM},
            {"Chime of Ashes",      Cytenix.ChimeType.CHIME_ASHRAIN},
            {"Storm Chime",         Cytenix.ChimeType.CHIME_STORM},
            {"Tempest Chime",       Cytenix.ChimeType.CHIME_MISTLANDS_STORM},
            {"Balmy Chime",         Cytenix.ChimeType.CHIME_CLEAR},
        };

        /// <summary>
        /// Created empty, so indexing it with a chime that has no prefab throws
        /// KeyNotFoundException; TryGetValue avoids that.
        /// </summary>
        public static Dictionary<Cytenix.ChimeType, GameObject> s_chimePrefabMap = new Dictionary<Cytenix.ChimeType, GameObject> { };
        /// <summary>
        /// Covers only the four perk chimes. Weather and other chimes have no entry here, although
        /// GetChimeDisplayName names them.
        /// </summary>
        public static Dictionary<Cytenix.ChimeType, String> s_powerNameMap = new Dictionary<Cytenix.ChimeType, String>
        {
            { Cytenix.ChimeType.CHIME_FARMING,          "Fertility"},
            { Cytenix.ChimeType.CHIME_COOKING,          "Hearth"},
            { Cytenix.ChimeType.CHIME_COMFORT,          "Comfort"},
            { Cytenix.ChimeType.CHIME_INDUSTRY,         "Industry"}
        };

        /// <summary>
        /// Any value not listed falls back to the enum member's name, so a new ChimeType still
        /// shows something.
        /// </summary>
        public static string GetChimeDisplayName(Cytenix.ChimeType chime) {
            switch(chime) {
                case Cytenix.ChimeType.CHIME_FARMING:         return "Fertility";
                case Cytenix.ChimeType.CHIME_COOKING:         return "Hearth";
                case Cytenix.ChimeType.CHIME_COMFORT:         return "Comfort";
                case Cytenix.ChimeType.CHIME_INDUSTRY:        return "Industry";
                case Cytenix.ChimeType.CHIME_VIGOUR:          return "Vigour";
                case Cytenix.ChimeType.CHIME_WARMTH:          return "Warmth";
                case Cytenix.ChimeType.CHIME_EMBERS:          return "Embers";
                case Cytenix.ChimeType.CHIME_CLEAR:           return "Balmy";
                case Cytenix.ChimeType.CHIME_SNOW:            return "Snow";
                case Cytenix.ChimeType.CHIME_SNOWSTORM:       return "Blizzard";
                case Cytenix.ChimeType.CHIME_STORM:           return "Storm";
                case Cytenix.ChimeType.CHIME_MISTLANDS_STORM: return "Tempest";
                case Cytenix.ChimeType.CHIME_ASHRAIN:         return "Ashes";
                default:                                    return chime.ToString();
            }
        }

        /// <summary>
        /// Any chime not listed gets an empty string.
        /// </summary>
        public static string GetChimeEffect(Cytenix.ChimeType chime) {
            switch(chime) {
                case Cytenix.ChimeType.CHIME_FARMING:
                    return "Plants grow ~20% faster, with a chance of bonus harvest.";
                case Cytenix.ChimeType.CHIME_COOKING:
                    return "Cooking is faster and cook stations burn half as much fuel.";
                case Cytenix.ChimeType.CHIME_COMFORT:
                    return $"+{Comfort.c_comfortBoost} comfort while resting in range.";
                case Cytenix.ChimeType.CHIME_INDUSTRY:
                    return "Smelters and kilns run faster and use half the fuel.";
                case Cytenix.ChimeType.CHIME_VIGOUR:
                    return "Everything you do in range costs ~25% less stamina.";
                case Cytenix.ChimeType.CHIME_WARMTH:
                    return "Cold and Freezing cannot take hold inside the Skýla range.";
                case Cytenix.ChimeType.CHIME_EMBERS:
                    return "Fires and torches in range never burn through their fuel.";
                case Cytenix.ChimeType.CHIME_CLEAR:
                    return "Forces clear skies inside the Skýla range.";
                case Cytenix.ChimeType.CHIME_SNOW:
                    return "Forces snow weather inside the Skýla range.";
                case Cytenix.ChimeType.CHIME_SNOWSTORM:
                    return "Forces a blizzard inside the Skýla range.";
                case Cytenix.ChimeType.CHIME_STORM:
                    return "Forces storm weather inside the Skýla range.";
                case Cytenix.ChimeType.CHIME_MISTLANDS_STORM:
                    return "Forces the Mistlands tempest inside the Skýla range.";
                case Cytenix.ChimeType.CHIME_ASHRAIN:
                    return "Forces ashrain weather inside the Skýla range.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Each forced mode returns its chime's text, so the two texts stay the same. NONE has its
        /// own sentence.
        /// </summary>
        public static string GetWeatherEffect(WeatherMode mode) {
            switch(mode) {
                case WeatherMode.WEATHER_NONE:            return "No forced weather. The sky follows the normal biome.";
                case WeatherMode.WEATHER_CLEAR:           return GetChimeEffect(Cytenix.ChimeType.CHIME_CLEAR);
                case WeatherMode.WEATHER_SNOW:            return GetChimeEffect(Cytenix.ChimeType.CHIME_SNOW);
                case WeatherMode.WEATHER_STORM:           return GetChimeEffect(Cytenix.ChimeType.CHIME_STORM);
                case WeatherMode.WEATHER_SNOWSTORM:       return GetChimeEffect(Cytenix.ChimeType.CHIME_SNOWSTORM);
                case WeatherMode.WEATHER_MISTLANDS_STORM: return GetChimeEffect(Cytenix.ChimeType.CHIME_MISTLANDS_STORM);
                case WeatherMode.WEATHER_ASHRAIN:         return GetChimeEffect(Cytenix.ChimeType.CHIME_ASHRAIN);
                default:                                  return "";
            }
        }

        /// <summary>
        /// WEATHER_MAX has no entry, so indexing this map with it throws.
        /// </summary>
        public static Dictionary<WeatherMode, String> s_weatherNameMap = new Dictionary<WeatherMode, String>
        {
            { WeatherMode.WEATHER_NONE,         "<none>"},
            { WeatherMode.WEATHER_CLEAR,        "Clear"},
            { WeatherMode.WEATHER_SNOW,         "Snow"},
            { WeatherMode.WEATHER_STORM,        "Storm"},
            { WeatherMode.WEATHER_SNOWSTORM,    "Blizzard"},
            { WeatherMode.WEATHER_MISTLANDS_STORM, "Tempest"},
            { WeatherMode.WEATHER_ASHRAIN,      "Ashrain"}
        };
    }
}
