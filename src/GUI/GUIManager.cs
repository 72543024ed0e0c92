/*
 * Opens the Skýla config window for a player and a Cytenix, loading assets on every call and
 * initialising the GUI only on the first call.
 */
using UnityEngine;

namespace GalveNor.GUI
{
    internal static class GUIManager
    {
        private static bool s_initialized;

        // The window builds on demand inside CytenixGUI.Show; any failure is logged.
        public static void Show(Player player, Cytenix cytenix)
        {
            Assets.LoadAssets();
            if (!s_initialized)
            {
                // The flag is set before Init runs, so Init is not retried if it throws.
                s_initialized = true;
                CytenixGUI.Init();
            }

            try
            {
                CytenixGUI.Show(player, cytenix);
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[Cytenix] Failed to open Cytenix config UI: {e}");
            }
        }
    }
}
