using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalveNor
{
    /// <summary>
    /// Client-side view of the local player's own Cytenix and area budget, filled from server data
    /// and kept current by add/remove calls.
    /// </summary>
    public class LocalManager
    {
        static ISet<ZDOID> s_localPlayerCytenixSet               = new HashSet<ZDOID>();
        static float s_localPlayerCytenixAreaLimit               = 0f;
        /// <summary>
        /// Set once server data arrives; nothing shown reads it yet.
        /// </summary>
        static bool s_hasReceivedInfo                          = false;

        public static void RegisterRPC()
        {
            ZRoutedRpc.instance.Register<float, ZPackage>("ReceiveServerCytenixData", RPC_ReceiveServerCytenixData);
        }

        /// <summary>
        /// Debug dump of owned Cytenix; assumes every id resolves to a ZDO, unlike GetUsedArea.
        /// </summary>
        static void OutputLocalState()
        {
            Debug.Log("==================================");
            Debug.Log("Dumping out local Cytenix info:");
            float totalArea = 0.0f;
            foreach (var cytenixId in s_localPlayerCytenixSet)
            {
                var radius = ZDOMan.instance.GetZDO(cytenixId).GetFloat("CytenixRadius", 0f);
                Debug.Log($"ZDOID {cytenixId}, Radius: {radius}");
                totalArea += (float)Math.PI * radius * radius;
            }
            Debug.Log($"Total area used: {totalArea}");
            Debug.Log("==================================");
        }

        /// <summary>
        /// Package layout is an int count followed by that many ZDOIDs; duplicate ids collapse in
        /// the set.
        /// </summary>
        static ISet<ZDOID> Decode(ZPackage zp)
        {
            ISet<ZDOID> ids = new HashSet<ZDOID>();
            int nIds = zp.ReadInt();
            for (int i = 0; i < nIds; ++i)
            {
                ZDOID id = zp.ReadZDOID();
                ids.Add(id);
            }

            return ids;
        }

        static float GetLocalPlayerAreaLimit()
        {
            return s_localPlayerCytenixAreaLimit;
        }

        /// <summary>
        /// A NaN limit keeps the previous limit but still replaces the owned set, so the server can
        /// resend ids without changing the cap.
        /// </summary>
        static void RPC_ReceiveServerCytenixData(long sender, float maxWardedArea, ZPackage zp)
        {
            if(!float.IsNaN(maxWardedArea))
            {
                s_localPlayerCytenixAreaLimit = maxWardedArea;
            }
            s_localPlayerCytenixSet = Decode(zp);
            s_hasReceivedInfo = true;
        }

        /// <summary>
        /// Sum of circle areas of owned Cytenix. Ids whose ZDO is not loaded count as radius 0, so
        /// the total can undercount distant ones.
        /// </summary>
        static float GetUsedArea()
        {
            var totalArea = 0.0f;
            foreach (var cytenixId in s_localPlayerCytenixSet)
            {
                var cytenixObj = ZDOMan.instance.GetZDO(cytenixId);
                var radius = cytenixObj?.GetFloat("CytenixRadius", 0f) ?? 0f;
                totalArea += (float)Math.PI * radius * radius;
            }
            return totalArea;
        }

        /// <summary>
        /// Clamped at zero so an over-limit player gets no area rather than a negative value, which
        /// would break the square root later.
        /// </summary>
        public static float GetRemainingArea()
        {
            return Math.Max(GetLocalPlayerAreaLimit() - GetUsedArea(), 0.0f);
        }

        /// <summary>
        /// Gap between this Cytenix's centre and the edge of the nearest foreign Cytenix; 9999 stands
        /// for "none nearby". Overlap clamps to 0.
        /// </summary>
        static float DistanceToNearestBlockingCytenix(Cytenix cytenix)
        {
            float nearestDistance = 9999;
            foreach (var otherCytenix in Cytenix.s_localCytenixList)
            {
                if (otherCytenix.GetOwner() == cytenix.GetOwner())
                {
                    //only cytenix owned by others block cytenix placement
                    continue;
                }

                var dist = Vector3.Distance(otherCytenix.transform.position, cytenix.transform.position)
                    - otherCytenix.GetRadius();
                nearestDistance = Math.Min(nearestDistance, dist);
            }
            return Math.Max(nearestDistance, 0f);
        }

        /// <summary>
        /// Same as above for no-build locations. Scans every Location in the scene on each call, so
        /// it is costly to run often.
        /// </summary>
        static float DistanceToNearestNoBuildZone(Cytenix cytenix)
        {
            float nearestDistance = 9999;
            var locations = UnityEngine.Object.FindObjectsOfType<Location>();
            foreach (var location in locations)
            {
                if (!location.m_noBuild || location.m_exteriorRadius <= 0)
                {
                    continue;
                }

                var dist = Vector3.Distance(location.transform.position, cytenix.transform.position)
                    - location.m_exteriorRadius;
                nearestDistance = Math.Min(nearestDistance, dist);
            }
            return Math.Max(nearestDistance, 0f);
        }

        /// <summary>
        /// Largest radius allowed: the smallest of foreign-Cytenix gap, config maximum, no-build gap
        /// and the area budget. Example: 100 remaining plus own radius 5 (≈78.5) gives
        /// sqrt(178.5/π) ≈ 7.5.
        /// </summary>
        public static float GetMaxRadiusForCytenix(Cytenix cytenix)
        {
            var availableArea = GetRemainingArea();
            //count its own area as available
            var cytenixRadius = cytenix.GetRadius();
            var cytenixArea = (double)Mathf.PI * cytenixRadius * cytenixRadius;

            var availableAreaWithOwn = (float)(availableArea + cytenixArea);
            return Math.Min(
                DistanceToNearestBlockingCytenix(cytenix),
                Math.Min(
                    CytenixConfig.MaxCytenixRadius(),
                    Math.Min(
                        DistanceToNearestNoBuildZone(cytenix),
                        (float)Math.Sqrt(availableAreaWithOwn / (double)Mathf.PI))));
        }

        /// <summary>
        /// Only Cytenix created by the local player count toward the local budget; others are
        /// ignored.
        /// </summary>
        static void Local_RegisterCytenix(ZDO cytenixZDO)
        {
            if (Player.m_localPlayer == null || cytenixZDO.GetLong("creator") != Player.m_localPlayer.GetPlayerID())
            {
                return;
            }

            s_localPlayerCytenixSet.Add(cytenixZDO.m_uid);
        }

        static void Local_UnregisterCytenix(ZDO cytenixZDO)
        {
            if (Player.m_localPlayer == null || cytenixZDO.GetLong("creator") != Player.m_localPlayer.GetPlayerID())
            {
                return;
            }

            s_localPlayerCytenixSet.Remove(cytenixZDO.m_uid);
        }

        /// <summary>
        /// Local set updates first so the remaining area is right before the server replies.
        /// </summary>
        public static void RemoveCytenix(ZDO cytenixZDO)
        {
            Local_UnregisterCytenix(cytenixZDO);
            ZRoutedRpc.instance.InvokeRoutedRPC("UnregisterCytenix", cytenixZDO.m_uid);
        }

        public static void AddCytenix(ZDO cytenixZDO)
        {
            Local_RegisterCytenix(cytenixZDO);
            ZRoutedRpc.instance.InvokeRoutedRPC("RegisterCytenix", cytenixZDO.m_uid);
        }

        public static void RequestInfo(long playerID)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC("RequestInfo", playerID);
        }
    }

}
