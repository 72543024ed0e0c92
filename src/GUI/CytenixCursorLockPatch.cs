using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace GalveNor.GUI
{
    // Keeps the cursor released while the Skýla panel is open. Two layers:
    //   1. Postfix on the game camera's late update (resolved at patch time; skipped if
    //      the camera type or method can't be found).
    //   2. Postfix on ZInput.InternalUpdate.
    [HarmonyPatch]
    internal static class CytenixCursorEnforcerLatePatch
    {
        private static MethodBase s_target;

        /// <summary>
        /// Returning false makes Harmony skip this patch class, which avoids an error when the
        /// camera type or method is missing.
        /// </summary>
        static bool Prepare()
        {
            Type cameraType = AccessTools.TypeByName("GameCamera");
            if (cameraType == null)
                return false;

            // Prefers LateUpdate so the cursor is released after the camera has locked it in that
            // frame.
            MethodInfo method = AccessTools.Method(cameraType, "LateUpdate")
                             ?? AccessTools.Method(cameraType, "Update");
            s_target = method;
            return s_target != null;
        }

        static MethodBase TargetMethod() => s_target;

        static void Postfix()
        {
            if (!CytenixGUI.IsOpen)
                return;

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    /// <summary>
    /// Runs after input processing each frame, in case the game re-locks the cursor after the
    /// camera pass.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), "InternalUpdate")]
    internal static class CytenixCursorLockPatch
    {
        static void Postfix()
        {
            if (!CytenixGUI.IsOpen)
                return;

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
