namespace GalveNor
{
  using HarmonyLib;

  class ShipControlsPatch
  {
    private static bool IsCreator(Ship v, Player p)
    {
      return v != null
        && p != null
        && v.gameObject.GetComponent<Piece>().GetCreator() == p.GetPlayerID();
    }

    [HarmonyPatch(typeof(ShipControlls), "Interact")]
    public static class ShipControlls_Interact_Patch
    {
      /// <summary>
      /// Returning false skips the original Interact. A null instance is blocked, the ship's
      /// creator always passes, and every other player is decided by Cytenix.
      /// </summary>
      public static bool Prefix(ShipControlls __instance, Humanoid character, bool repeat, bool alt)
      {
        if (__instance == null)
        {
          return false;
        }

        // Owner never blocked.
        if (IsCreator(__instance.m_ship, character as Player)) return true;

        // Let Cytenix decide.
        return Cytenix.CanUseShip(__instance.m_ship, character);
      }
    }
  }
}
