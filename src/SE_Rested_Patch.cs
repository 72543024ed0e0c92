/*
 * Adds the configured comfort boost to the game's computed comfort level wherever
 * Cytenix.ChimeApplies accepts the position for the comfort chime type.
 */
namespace GalveNor
{
  using HarmonyLib;
  using UnityEngine;

  class SE_Rested_Patch
  {
    [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", typeof(bool), typeof(Vector3))]
    public static class SE_Rested_CalculateComfortLevel_Patch
    {
      public static void Postfix(bool inShelter, Vector3 position, ref int __result)
      {
        if (!Cytenix.ChimeApplies(position, Cytenix.ChimeType.CHIME_COMFORT))
        {
          return;
        }
        __result += PerkConfig.Comfort.c_comfortBoost;
      }
    }
  }
}
