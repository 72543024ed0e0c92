using System.Linq;
using UnityEngine;

using GalveNor.GUI;

namespace GalveNor
{
    /// <summary>
    /// Static holder for the add-on's settings. Every entry stays null until SetupConfig runs, so
    /// the accessors below must not be called before it.
    /// </summary>
    public class CytenixConfig
    {
        public static BepInEx.Configuration.ConfigEntry<float> s_totalCytenixAreaLimit;
        public static BepInEx.Configuration.ConfigEntry<float> s_maxSingleCytenixRadius;
        public static BepInEx.Configuration.ConfigEntry<int>   s_cytenixPowerUpTime;
        public static BepInEx.Configuration.ConfigEntry<bool>  s_persistChargeOnToggle;
        // Skýla can't be built within this distance (in m) of a boss altar, so the altar
        // can't be hidden inside a ward to discreetly summon boss encounters.
        public static BepInEx.Configuration.ConfigEntry<float> s_bossAltarExclusionRadius;
        // Haldor chime shop.
        public static BepInEx.Configuration.ConfigEntry<bool>  s_chimeTraderEnabled;
        // Diagnostic: dump the Skýla panel's layout tree when it first builds. Local-only
        // (Bind, not SyncedConfig) so flipping it doesn't trigger a server sync.
        public static BepInEx.Configuration.ConfigEntry<bool>  s_logGuiLayout;
        // Coin cost per chime from Haldor. Utility chimes are the "full price" ones; weather
        // chimes (Balmy, Snow, Storm, Rain) are discounted because they ride on a
        // thematically-linked mob trophy rather than a boss's exclusive trophy.
        public static BepInEx.Configuration.ConfigEntry<int>   s_chimeTraderUtilityPrice;
        public static BepInEx.Configuration.ConfigEntry<int>   s_chimeTraderWeatherPrice;

        /// <summary>
        /// Call once at plugin start. SyncedConfig entries are shared with clients; only
        /// s_logGuiLayout is bound locally.
        /// </summary>
        public static void SetupConfig (Mod instance)
        {
            s_totalCytenixAreaLimit = instance.SyncedConfig (
                section: "Config", key: "TotalPlayerAreaLimit",
                defaultValue: 9600.0f,
                description: "The total area (in m²) that any individual player may have covered by their Skýla (active or otherwise)."
            );

            s_maxSingleCytenixRadius = instance.SyncedConfig (
                section: "Config", key: "WardMaxRadius",
                defaultValue: 32.0f,
                description: "The maximum radius (in m) that any single Skýla may have."
            );

            // Default 3600s = 60 real-time minutes, 2x the vanilla day/night cycle.
            s_cytenixPowerUpTime = instance.SyncedConfig (
                section: "Config", key: "PowerUpTime",
                defaultValue: 3600,
                description: "The time (in seconds) taken for a Skýla to reach full power. Valheim's normal day/night cycle lasts 1800 seconds (30 minutes)"
            );

            // Declared before the altar and chime entries, but its section "Charging" is separate
            // from "Config", so moving it between sections renames the key users already have
            // saved.
            s_persistChargeOnToggle = instance.SyncedConfig (
                section: "Charging", key: "PersistChargeOnToggle",
                defaultValue: true,
                description: "When true, deactivating and reactivating a Skýla resumes its stored charge instead of restarting it. " +
                             "The charge only counts up from zero on the first activation after the Skýla is built; destroying and rebuilding " +
                             "it always starts over. Set false for the original behaviour, where every activation restarted the charge."
            );

            // A value of 0 turns the exclusion off, per the description below.
            s_bossAltarExclusionRadius = instance.SyncedConfig (
                section: "Boss Altars", key: "CytenixExclusionRadius",
                defaultValue: 250.0f,
                description: "Skýla cannot be built within this distance (in m) of a boss altar, so summoning sites cannot be " +
                             "warded off. Default 250m (~5x the old 50m) keeps even a max-radius (32m) Skýla well clear of the " +
                             "altar and its ~40m spawn ring. Set to 0 to disable the restriction."
            );

            s_chimeTraderEnabled = instance.SyncedConfig(
                section: "Chimes", key: "HaldorSalesEnabled",
                defaultValue: true,
                description: "When true, Haldor sells Chimes after the matching boss is defeated."
            );

            // Bind, not SyncedConfig: this only affects client-side GUI debug output, so it
            // has no business triggering a server sync when flipped at runtime.
            s_logGuiLayout = instance.Config.Bind(
                section: "Debug", key: "LogGuiLayout",
                defaultValue: false,
                description: "Dumps the config window's layout tree (sizes, fonts, best-fit flags) to the log when the " +
                             "window is first built. Useful when the panel renders wrong; noisy otherwise."
            );

            // A price of 0 or below is stored as given, but the accessors clamp it up to 1 when it
            // is read.
            s_chimeTraderUtilityPrice = instance.SyncedConfig<int>(
                section: "Chimes", key: "HaldorPrice",
                defaultValue: 3000,
                description: "Coin price for utility Chimes (Fertility, Hearth, Comfort, Industry). Also requires the matching boss trophy."
            );
            s_chimeTraderWeatherPrice = instance.SyncedConfig<int>(
                section: "Chimes", key: "HaldorWeatherPrice",
                defaultValue: 500,
                description: "Coin price for weather Chimes (Balmy, Snow, …). Also requires a thematic mob trophy, not a boss head."
            );
        }

        // Convenience functions
        public static float TotalAreaLimit() => s_totalCytenixAreaLimit.Value;
        /// <summary>
        /// No clamp is applied here, so callers see whatever value was configured, including zero
        /// or a negative number.
        /// </summary>
        public static float MaxCytenixRadius() => s_maxSingleCytenixRadius.Value;
        /// <summary>
        /// Seconds to full charge. Example: the default 3600 is twice the 1800 s day/night cycle.
        /// </summary>
        public static int   PowerUpTimeSecs() => s_cytenixPowerUpTime.Value;
        public static bool  PersistChargeOnToggle() => s_persistChargeOnToggle.Value;
        /// <summary>
        /// Range in metres. Example: 250 m leaves at least 218 m between the altar and the edge of
        /// a 32 m ward.
        /// </summary>
        public static float BossAltarExclusionRadius() => s_bossAltarExclusionRadius.Value;

        /// <summary>
        /// This only gates sales. The trophy requirement is enforced elsewhere.
        /// </summary>
        public static bool  ChimeTraderEnabled() => s_chimeTraderEnabled.Value;
        // Both prices are at least one coin.
        public static int   ChimeTraderUtilityPrice() => Mathf.Max(1, s_chimeTraderUtilityPrice.Value);
        /// <summary>
        /// Example: a configured weather price of 0 reads back as 1.
        /// </summary>
        public static int   ChimeTraderWeatherPrice() => Mathf.Max(1, s_chimeTraderWeatherPrice.Value);
        // Back-compat for any code path that still wants a single number; defaults to utility.
        public static int   ChimeTraderPrice() => ChimeTraderUtilityPrice();
    }
}
