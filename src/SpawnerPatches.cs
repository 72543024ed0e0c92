/*
 * Suppresses creature spawning near fully charged Skýla: single creature spawners, spawn areas and
 * the world spawn system each skip their spawn step when the strongest Skýla power at their
 * position reaches 0.99.
 */
using HarmonyLib;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using UnityEngine;

namespace GalveNor
{
    internal class SpawnerPatches
    {
        [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
        public static class CreatureSpawner_Spawn_Patch
        {
            public static bool Prefix(CreatureSpawner __instance)
            {
                if (__instance == null)
                    return false;

                float cytenixPower = Cytenix.FindMaxCytenixPower(__instance.transform.position);

                // Power below 0.99 lets the game spawn as usual, and at 0.99 or more the original
                // method does not run, so a ward that is still charging does not block spawns.
                return cytenixPower < 0.99f;
            }
        }

        [HarmonyPatch(typeof(SpawnArea), nameof(SpawnArea.SpawnOne))]
        public static class SpawnArea_SpawnOne_Patch
        {
            public static bool Prefix(SpawnArea __instance)
            {
                if (__instance == null)
                    return false;

                float cytenixPower = Cytenix.FindMaxCytenixPower(__instance.transform.position);

                return cytenixPower < 0.99f;
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawning))]
        public static class SpawnSystem_UpdateSpawning_Patch
        {
            public static bool Prefix(SpawnSystem __instance)
            {
                if (__instance == null)
                    return false;

                float cytenixPower = Cytenix.FindMaxCytenixPower(__instance.transform.position);

                // The check uses the spawn system's own position, not where each creature would
                // appear.
                return cytenixPower < 0.99f;
            }
        }
    }
}
