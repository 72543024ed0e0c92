using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;
using GalveNor;
using static GalveNor.Cytenix;

namespace GalveNor
{
  // What the newly made utility chimes actually do when carried into a Skýla aura.
  // Each is a harmony patch on one vanilla method, gated on the target being inside a
  // Cytenix running that chime type (Cytenix.ChimeApplies). With no chime in any Cytenix, none of these
  // do anything.
  public static class ChimeEffects
  {
    /// <summary>
    /// m_character is private on SEMan and read by reflection; if the field is missing, every
    /// lookup gives null and no one is covered.
    /// </summary>
    private static Character OwnerOf(SEMan seman)
    {
      if (seman == null || s_semanCharacter == null)
        return null;
      return s_semanCharacter.GetValue(seman) as Character;
    }

    // Only players are ever covered.
    private static bool PlayerCoveredBy(SEMan seman, ChimeType chime)
    {
      Character owner = OwnerOf(seman);
      if (owner == null || !(owner is Player))
        return false;
      return Cytenix.ChimeApplies(owner.transform.position, chime);
    }

    // ---- Vigour: cheaper stamina ------------------------------------------------------
    // Inside a Vigour Skýla the player spends 25% less stamina on everything.
    //
    // Hooks Character.UseStamina and scales the cost itself.
    public const float VigourStaminaMultiplier = 0.75f;

    [HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
    public static class Character_UseStamina_Patch
    {
      public static void Prefix(Character __instance, ref float stamina)
      {
        // Negative values are stamina *gains*; only costs are discounted.
        if (stamina <= 0f || __instance == null)
          return;
        if (!(__instance is Player))
          return;
        if (!Cytenix.ChimeApplies(__instance.transform.position, ChimeType.CHIME_VIGOUR))
          return;
        stamina *= VigourStaminaMultiplier;
      }
    }

    // ---- Warmth: cold immunity --------------------------------------------------------
    // Inside a Warmth Skýla Cold/Freezing cannot be applied.
    //
    // This acts ONLY at the application point: we refuse to *add* the Cold/Freezing status
    // effect. Cold still plays out if it was already applied before the player stepped into
    // the pocket.
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    public static class SEMan_AddStatusEffect_Patch
    {
      // Only Cold and Freezing are blocked; every other effect, and any target that is not a
      // player, goes to vanilla unchanged.
      public static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
      {
        if (nameHash != s_coldHash && nameHash != s_freezingHash)
          return true;
        if (!PlayerCoveredBy(__instance, ChimeType.CHIME_WARMTH))
          return true;
        // Hand back null - callers null-check.
        __result = null;
        return false;
      }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    public static class SEMan_AddStatusEffectObj_Patch
    {
      public static bool Prefix(SEMan __instance, StatusEffect statusEffect, ref StatusEffect __result)
      {
        if (statusEffect == null)
          return true;
        int hash = statusEffect.NameHash();
        if (hash != s_coldHash && hash != s_freezingHash)
          return true;
        if (!PlayerCoveredBy(__instance, ChimeType.CHIME_WARMTH))
          return true;
        __result = null;
        return false;
      }
    }

    /// <summary>
    /// Static initialisers run before any patch body, so these are ready even though they are
    /// declared below the patches.
    /// </summary>
    private static readonly int s_coldHash = "Cold".GetStableHashCode();
    private static readonly int s_freezingHash = "Freezing".GetStableHashCode();
    private static readonly FieldInfo s_semanCharacter = AccessTools.Field(typeof(SEMan), "m_character");

    // ---- Embers: fire that doesn't die ------------------------------------------------
    // Inside an Embers Skýla every fire runs on infinite fuel.
    //
    // We drive the component's own m_infiniteFuel switch rather than pinning the fuel to "full".
    //
    // We only *raise* the switch and lower it again when we were the one who raised it, so a fire
    // that was already infinite independently stays that way after a chime comes off.
    private static readonly HashSet<int> s_emberFires = new HashSet<int>();

    [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
    public static class Fireplace_UpdateFireplace_Patch
    {
      public static void Prefix(Fireplace __instance)
      {
        if (__instance == null)
          return;
        // Keyed by Unity instance ID, so entries for destroyed fires stay in the set; IDs are not
        // reused within a session.
        int id = __instance.GetInstanceID();
        bool ours = s_emberFires.Contains(id);
        bool covered = Cytenix.ChimeApplies(__instance.transform.position, ChimeType.CHIME_EMBERS);
        if (covered)
        {
          if (!__instance.m_infiniteFuel)
          {
            __instance.m_infiniteFuel = true;
            s_emberFires.Add(id);
          }
          return;
        }
        // Only fires this patch switched on are switched off, when they leave coverage.
        if (ours)
        {
          __instance.m_infiniteFuel = false;
          s_emberFires.Remove(id);
        }
      }
    }
  }
}
