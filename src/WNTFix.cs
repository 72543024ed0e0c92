/*
 * Provides a static height-map check taking a WearNTear piece.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using GalveNor.GUI;

namespace GalveNor
{
	public class WNTFix
	{
		public static void CheckHeightMap(WearNTear wnt)
		{
		}
	}
}
