/*
 * Gates sign interaction behind Cytenix.CheckAccess at the sign's position; a Harmony prefix
 * returning false skips Interact, so a null sign or denied access blocks it.
 */
namespace GalveNor
{
  using HarmonyLib;

  class SignPatch
  {
    [HarmonyPatch(typeof(Sign), "Interact")]
    public static class Sign_Interact_Patch
    {
      public static bool Prefix(Sign __instance, Humanoid character, bool hold, bool alt)
      {
        // Must return false to block original method
        if (__instance != null && Cytenix.CheckAccess(character, __instance.transform.position, Cytenix.ActionType.ACTION_USE_SIGN))
        {
          return true;
        }

        return false;
      }
    }
  }
}
