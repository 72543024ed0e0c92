/*
 * Skips the spawn that an attack creates where it hits terrain unless the attacker has
 * terrain-modification access at the hit point.
 */
using HarmonyLib;
using UnityEngine;

namespace GalveNor
{
    internal class TerrainHandling
    {
        [HarmonyPatch(typeof(Attack), nameof(Attack.SpawnOnHitTerrain))]
        public static class Attack_SpawnOnHitTerrain_Patch
        {
            public static bool Prefix(Vector3 hitPoint, Character character)
            {
                return Cytenix.CheckAccess(character, hitPoint, Cytenix.ActionType.ACTION_TERRAIN_MODIFICATION);
            }
        }
    }
}
