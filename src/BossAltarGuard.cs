using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GalveNor
{
    // Stops the Cytenix from being placed right beside an armed boss altar.
    internal static class BossAltarGuard
    {
        private static readonly List<OfferingBowl> s_altars = new List<OfferingBowl>();

        internal static void Register(OfferingBowl bowl)
        {
            if (bowl == null)
                return;
            // Destroyed altars compare equal to null in Unity and are pruned here and in
            // IsBlocked.
            s_altars.RemoveAll(a => a == null);
            if (!s_altars.Contains(bowl))
                s_altars.Add(bowl);
        }

        /// <summary>
        /// distance is the nearest armed altar within the radius, or float.MaxValue when none is. A
        /// radius of zero or less turns the guard off.
        /// </summary>
        internal static bool IsBlocked(Vector3 position, out float distance)
        {
            distance = float.MaxValue;
            float exclusion = CytenixConfig.BossAltarExclusionRadius();
            if (exclusion <= 0f)
                return false;

            bool blocked = false;
            // The loop runs backwards so RemoveAt does not skip the next element.
            for (int i = s_altars.Count - 1; i >= 0; i--)
            {
                OfferingBowl altar = s_altars[i];
                if (altar == null)
                {
                    s_altars.RemoveAt(i);
                    continue;
                }
                if (altar.m_bossPrefab == null)
                    continue; // not an armed boss altar - the crafting altar also uses this component

                float d = Vector3.Distance(altar.transform.position, position);
                if (d > exclusion)
                    continue;
                blocked = true;
                if (d < distance)
                    distance = d;
            }
            return blocked;
        }

        // True for the actual Cytenix - GetComponent<Cytenix>, falling back to the prefab-name prefix.
        internal static bool IsCytenix(GameObject go)
        {
            if (go == null)
                return false;
            if (go.GetComponent<Cytenix>() != null)
                return true;
            // The name check also catches ghosts or clones that have no Cytenix component, such as
            // "<prefab>(Clone)".
            return go.name.StartsWith(Cytenix.s_prefabName, System.StringComparison.Ordinal);
        }

        [HarmonyPatch(typeof(OfferingBowl), "Awake")]
        public static class OfferingBowl_Awake_Patch
        {
            public static void Postfix(OfferingBowl __instance)
            {
                Register(__instance);
            }
        }

        // The player placement-ghost validity check: a Cytenix ghost inside the exclusion zone is
        // forced invalid. Re-applied every frame the ghost is inside the zone, because the vanilla
        // check resets m_placementStatus.
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        public static class Player_UpdatePlacementGhost_Patch
        {
            private static readonly FieldInfo f_ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
            private static readonly FieldInfo f_status = AccessTools.Field(typeof(Player), "m_placementStatus");
            private static readonly MethodInfo m_setValid =
                AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new System.Type[] { typeof(bool) });

            public static void Postfix(Player __instance)
            {
                if (f_ghost == null || f_status == null)
                    return;
                GameObject ghost = f_ghost.GetValue(__instance) as GameObject;
                if (ghost == null || !IsCytenix(ghost))
                    return;

                if (!IsBlocked(ghost.transform.position, out _))
                    return;

                f_status.SetValue(__instance, Player.PlacementStatus.NoBuildZone);
                // Also invoked so the ghost's look matches the status; if the method is not found,
                // only the status is changed.
                m_setValid?.Invoke(__instance, new object[] { false });
            }
        }

        // Backstop if the ghost slipped through the preview: the actual placement is refused too.
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        public static class Player_TryPlacePiece_Patch
        {
            private static readonly FieldInfo f_ghost = AccessTools.Field(typeof(Player), "m_placementGhost");

            public static bool Prefix(Player __instance, ref bool __result)
            {
                if (f_ghost == null)
                    return true;
                GameObject ghost = f_ghost.GetValue(__instance) as GameObject;
                if (ghost == null || !IsCytenix(ghost))
                    return true;

                float distance;
                if (!IsBlocked(ghost.transform.position, out distance))
                    return true;

                __instance.Message(MessageHud.MessageType.Center,
                    $"Too close to a boss altar ({distance:0}m of {CytenixConfig.BossAltarExclusionRadius():0}m).");
                // Returning false with __result false skips vanilla placement and reports failure
                // to the caller.
                __result = false;
                return false;
            }
        }
    }
}
