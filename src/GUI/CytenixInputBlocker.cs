using HarmonyLib;
using UnityEngine;

namespace GalveNor.GUI
{
    /// <summary>
    /// While the terminal is open, strip in-world actions (movement, attack,
    /// interact, etc.) so a click or keypress on the terminal can't reach the world.
    ///
    /// Toggled solely off CytenixGUI.IsOpen — when closed, the patches fall through
    /// to the original method immediately.
    /// </summary>
    internal static class CytenixInputBlocker
    {
        // Game actions that should be zeroed while Cytenix is open.
        private static readonly string[] BlockedButtons = {
            "Forward", "Backward", "Left", "Right", "Jump", "Run", "Crouch", "Sit",
            "AutoRun", "Attack", "SecondaryAttack", "Block", "Use", "BuildMenu"
        };

        internal static bool ShouldBlockButton(string name)
        {
            // With the terminal closed, nothing is blocked, so every prefix lets the original run.
            // Null or empty names are never blocked.
            if (!CytenixGUI.IsOpen || string.IsNullOrEmpty(name)) return false;
            // Exact, case-sensitive match against action names.
            for (int i = 0; i < BlockedButtons.Length; i++)
                if (name == BlockedButtons[i]) return true;
            return false;
        }
    }

    // Intercepts ZInput button reads. Returning false + skipping the original
    // short-circuits the game without disabling Unity input globally.
    [HarmonyPatch(typeof(ZInput))]
    internal static class CytenixInputBlockerPatch
    {
        /// <summary>
        /// Harmony binds the "name" argument by parameter name, so it must match the patched
        /// method's parameter.
        /// </summary>
        [HarmonyPatch(nameof(ZInput.GetButton))]
        [HarmonyPrefix]
        private static bool GetButton_Prefix(string name, ref bool __result)
        {
            // Returning true runs the original read, and returning false skips it so the caller
            // gets __result.
            if (!CytenixInputBlocker.ShouldBlockButton(name)) return true;
            // A held key reads as released, so movement stops even while the key stays down.
            __result = false;
            return false;
        }

        [HarmonyPatch(nameof(ZInput.GetButtonDown))]
        [HarmonyPrefix]
        private static bool GetButtonDown_Prefix(string name, ref bool __result)
        {
            if (!CytenixInputBlocker.ShouldBlockButton(name)) return true;
            __result = false;
            return false;
        }

        [HarmonyPatch(nameof(ZInput.GetButtonUp))]
        [HarmonyPrefix]
        private static bool GetButtonUp_Prefix(string name, ref bool __result)
        {
            // A release that happens while the terminal is open is also swallowed.
            if (!CytenixInputBlocker.ShouldBlockButton(name)) return true;
            __result = false;
            return false;
        }

        // Blocks camera look while the terminal is open.
        [HarmonyPatch(nameof(ZInput.GetMouseDelta))]
        [HarmonyPrefix]
        private static bool GetMouseDelta_Prefix(ref Vector2 __result)
        {
            // There is no name filter here, so all mouse look is zeroed while the terminal is
            // open.
            if (!CytenixGUI.IsOpen) return true;
            __result = Vector2.zero;
            return false;
        }
    }
}
