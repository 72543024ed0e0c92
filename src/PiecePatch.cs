/*
 * Postfix hooks that tie a Cytenix component to its piece. When a piece drops its build resources,
 * an attached Cytenix drops its own too. When a creator is set on a networked piece, the Cytenix
 * gets that creator's id through OnPlaced. Pieces without a Cytenix are left alone by both hooks.
 */
using HarmonyLib;

namespace GalveNor
{
    class PiecePatch
    {
        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        public static class Piece_DropResources_Patch
        {
            /// <summary>
            /// Runs after the piece drops its cost, so Cytenix-held items drop as well when it is
            /// destroyed.
            /// </summary>
            public static void Postfix(Piece __instance)
            {
                if (!__instance.TryGetComponent<Cytenix>(out var cytenix))
                {
                    return;
                }

                cytenix.DropResources();
            }
        }

        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        public static class Piece_SetCreator_Patch
        {
            public static void Postfix(Piece __instance, long uid)
            {
                var nview = __instance.GetComponent<ZNetView>();
                // Pieces without a valid network view return here, before the Cytenix is looked up
                // or OnPlaced is reached.
                if (nview == null || !nview.IsValid())
                {
                    return;
                }

                var cytenix = __instance.gameObject.GetComponent<Cytenix>();
                if (cytenix == null)
                {
                    return;
                }

                cytenix.OnPlaced(uid);
            }
        }
    }
}
