using HarmonyLib;
using UnityEngine;

namespace GalveNor
{
    internal class DestructiblePatch
    {
        // Patch for Destructible.RPC_Damage
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        public static class Destructible_Damage_Patch
        {
            /// <summary>
            /// Returning false cancels the damage. Player hits require access, and other damage is
            /// scaled by one minus the strongest nearby chime power.
            /// </summary>
            public static bool Prefix(Destructible __instance, long sender, ref HitData hit)
            {
                // Ensure the instance is valid
                if (__instance == null || hit == null)
                    return false;

                // EXCEPTION: Never interfere with random flying birds
                RandomFlyingBird randomBird = __instance.GetComponent<RandomFlyingBird>();
                if (randomBird != null)
                {
                    return true; // Allow the original method to execute, and skip from furthered checks below.
                }

                // Check if the attacker is a player
                if (hit.GetAttacker() != null && hit.GetAttacker().IsPlayer())
                {
                    // Pass the destructible's position to CheckAccess
                    return Cytenix.CheckAccess(hit.GetAttacker(), __instance.transform.position, Cytenix.ActionType.ACTION_DAMAGE);
                }

                // For non-player damage (e.g., creatures), apply resistance.
                float resistance = 1.0f - Cytenix.FindMaxCytenixPower(__instance.transform.position);  // reverse it so that positive chime = less damage taken, negative chime amplify damage taken.

                // A power of 1 or more gives resistance of 0 or less, which blocks non-player
                // damage completely.
                if (resistance <= 0.0f)
                {
                    return false;
                }

                hit.ApplyModifier(resistance); // Reduce damage by the resistance
                return true; // Allow the original method to process the damage
            }
        }
    }
}
