/*
 * Adds chime rows, bought for coins plus one trophy, to a trader's list through Harmony patches on
 * the trader and store UI, and leaves out merchants whose names match an exclusion list.
 * StockHaldor rebuilds the rows each time the trader starts, is interacted with, or its store is
 * shown or refilled; each row is unlocked by its boss global key. Two maps tie each added row to
 * its trophy and its price. When a chime is bought, the prefix on BuySelectedItem checks the
 * trophy and records the pending state, and its postfix removes the trophy only if the chime count
 * went up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace GalveNor
{
    /// <summary>
    /// Haldor sells (stocks) chimes implemented in this mod for a coin + trophy.
    /// Uses existing synced TradeItems (no new RPCs). Offers unlock through boss global keys.
    /// </summary>
    public static class ChimeTrader
    {
        /// <summary>
        /// One sale: the chime to sell, the global key that unlocks it, the trophy prefab taken as
        /// part of the price, and the row's display name.
        /// </summary>
        private sealed class Offer
        {
            public Cytenix.ChimeType Chime;
            public string GlobalKey;
            public string TrophyPrefab;
            public string Label;
            /// <summary>True = weather chime, false = utility chime.</summary>
            public bool Weather;
        }

        /// <summary>
        /// Thirteen offers, each with a different chime type. Their order sets the order of the
        /// rows added to the trader's list. Several offers share an unlock key: defeated_dragon
        /// alone unlocks three.
        /// </summary>
        private static readonly Offer[] s_offers = new[]
        {
            // ---------------- Utility ----------------
            new Offer { Chime = Cytenix.ChimeType.CHIME_FARMING,  GlobalKey = "defeated_gdking", TrophyPrefab = "TrophyTheElder",     Label = "Chime of Fertility", Weather = false },
            new Offer { Chime = Cytenix.ChimeType.CHIME_COMFORT,  GlobalKey = "defeated_bonemass", TrophyPrefab = "TrophyBonemass", Label = "Chime of Comfort",  Weather = false },
            new Offer { Chime = Cytenix.ChimeType.CHIME_COOKING,  GlobalKey = "defeated_goblinking", TrophyPrefab = "TrophyGoblinKing", Label = "Chime of the Hearth", Weather = false },
            new Offer { Chime = Cytenix.ChimeType.CHIME_INDUSTRY, GlobalKey = "defeated_queen", TrophyPrefab = "TrophySeekerQueen", Label = "Chime of Industry", Weather = false },
            new Offer { Chime = Cytenix.ChimeType.CHIME_VIGOUR, GlobalKey = "defeated_eikthyr", TrophyPrefab = "TrophyEikthyr", Label = "Chime of Vigour", Weather = false },
            new Offer { Chime = Cytenix.ChimeType.CHIME_WARMTH, GlobalKey = "defeated_dragon", TrophyPrefab = "TrophyDragonQueen", Label = "Chime of Warmth", Weather = false },
            new Offer { Chime = Cytenix.ChimeType.CHIME_EMBERS, GlobalKey = "defeated_fader", TrophyPrefab = "TrophyFader", Label = "Chime of Embers", Weather = false },

            // ---------------- Weather ----------------
            new Offer { Chime = Cytenix.ChimeType.CHIME_CLEAR,           GlobalKey = "defeated_eikthyr", TrophyPrefab = "TrophyNeck", Label = "Balmy Chime",  Weather = true },
            new Offer { Chime = Cytenix.ChimeType.CHIME_SNOW,         GlobalKey = "defeated_dragon", TrophyPrefab = "TrophyWolf",        Label = "Snow Chime",  Weather = true },
            new Offer { Chime = Cytenix.ChimeType.CHIME_SNOWSTORM,    GlobalKey = "defeated_dragon", TrophyPrefab = "TrophyHatchling", Label = "Blizzard Chime",  Weather = true },
            new Offer { Chime = Cytenix.ChimeType.CHIME_STORM,        GlobalKey = "defeated_goblinking", TrophyPrefab = "TrophyDeathsquito", Label = "Storm Chime",  Weather = true },
            new Offer { Chime = Cytenix.ChimeType.CHIME_MISTLANDS_STORM, GlobalKey = "defeated_queen", TrophyPrefab = "TrophyGjall",    Label = "Tempest Chime", Weather = true },
            new Offer { Chime = Cytenix.ChimeType.CHIME_ASHRAIN,      GlobalKey = "defeated_fader", TrophyPrefab = "TrophyAsksvin", Label = "Chime of Ashes", Weather = true }
        };

        /// <summary>
        /// Records the trophy for each row StockHaldor added. The same keys also mark which list
        /// entries are this class's own rows, so a restock can remove them.
        /// </summary>
        private static readonly Dictionary<Trader.TradeItem, string> s_trophyByTrade = new Dictionary<Trader.TradeItem, string>();
        /// <summary>
        /// Price of each added row as it was when stocked. PriceForTrade reads this first, so the
        /// price charged matches the row built at that time.
        /// </summary>
        private static readonly Dictionary<Trader.TradeItem, int> s_priceByTrade = new Dictionary<Trader.TradeItem, int>();

        /// <summary>
        /// Pending-buy state. TryBeginBuy in the BuySelectedItem prefix fills it, and FinishBuy in
        /// the postfix reads and clears it. Since all of it is static, only one buy can be pending
        /// at a time.
        /// </summary>
        private static string s_pendingTrophyPrefab;
        private static string s_pendingChimeSharedName;
        private static int s_pendingChimeCountBefore;
        private static int s_pendingPrice;
        private static bool s_pendingBuy;

        private static bool Enabled => CytenixConfig.ChimeTraderEnabled();

        private static int PriceFor(Offer offer) =>
            offer.Weather ? CytenixConfig.ChimeTraderWeatherPrice() : CytenixConfig.ChimeTraderUtilityPrice();

        private static string TrophyKind(Offer offer) =>
            offer.Weather ? "mob trophy" : "boss trophy";

        /// <summary>
        /// A null trader counts as excluded. The check joins the trader's m_name and GameObject
        /// name and looks for each listed substring, ignoring case, so matching either name is
        /// enough.
        /// </summary>
        private static bool IsExcludedMerchant(Trader trader)
        {
            if (trader == null) return true;
            string tn = (trader.m_name ?? "") + " " + (trader.gameObject != null ? trader.gameObject.name : "");
            if (tn.IndexOf("Hildir", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (tn.IndexOf("BogWitch", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (tn.IndexOf("Blidh", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Returns null for an empty name, a missing ObjectDB, or a prefab with no ItemDrop
        /// component.
        /// </summary>
        private static ItemDrop FindItemDrop(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || ObjectDB.instance == null) return null;
            GameObject go = ObjectDB.instance.GetItemPrefab(prefabName);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        private static bool TryGetChimeDrop(Cytenix.ChimeType chime, out ItemDrop drop)
        {
            drop = null;
            GameObject go;
            // On a miss, the mod's assets are registered into the current ObjectDB and the lookup
            // is tried once more. It fails only if the chime is still absent after that.
            if (!PerkConfig.s_chimePrefabMap.TryGetValue(chime, out go) || go == null)
            {
                if (ObjectDB.instance != null)
                    Assets.RegisterIntoObjectDB(ObjectDB.instance);
                if (!PerkConfig.s_chimePrefabMap.TryGetValue(chime, out go) || go == null)
                    return false;
            }
            drop = go.GetComponent<ItemDrop>();
            return drop != null;
        }

        private static bool HasGlobalKey(string key)
        {
            // An empty key counts as unlocked. Without a ZoneSystem every key counts as locked.
            // The key is checked first as a raw string, then parsed case-insensitively as a
            // GlobalKeys enum value, so either form unlocks.
            if (string.IsNullOrEmpty(key)) return true;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return false;
            if (zs.GetGlobalKey(key)) return true;
            if (Enum.TryParse(key, true, out GlobalKeys gk) && zs.GetGlobalKey(gk))
                return true;
            return false;
        }

        public static void StockHaldor(Trader trader)
        {
            // When disabled, rows recorded in the map are removed from this trader, and nothing is
            // added.
            if (!Enabled)
            {
                Debug.Log("[Cytenix] Haldor chime sales disabled in config.");
                trader?.m_items?.RemoveAll(ti => ti != null && s_trophyByTrade.ContainsKey(ti));
                return;
            }
            if (trader == null || IsExcludedMerchant(trader)) return;

            Assets.EnsureBalmyInCurrentObjectDB();

            string goName = trader.gameObject.name ?? "?";
            string traderName = trader.m_name ?? "";

            if (trader.m_items == null) trader.m_items = new List<Trader.TradeItem>();

            // Snapshot of the list before removal. The pruning loop below uses it to find which
            // map entries belonged to this trader.
            var before = new List<Trader.TradeItem>(trader.m_items);
            trader.m_items.RemoveAll(ti => ti != null && s_trophyByTrade.ContainsKey(ti));
            // Removes every row whose prefab is a chime drop, including rows not recorded in the
            // map. Together with the removal above, this lets repeated calls replace the rows
            // instead of adding duplicates.
            trader.m_items.RemoveAll(ti =>
            {
                if (ti?.m_prefab == null) return false;
                foreach (var off in s_offers)
                {
                    if (TryGetChimeDrop(off.Chime, out ItemDrop d) && d == ti.m_prefab)
                        return true;
                }
                return false;
            });
            // The loop prunes the map entries of this trader's rows that the removals dropped.
            var remove = new List<Trader.TradeItem>();
            foreach (var kv in s_trophyByTrade)
            {
                if (before.Contains(kv.Key))
                    remove.Add(kv.Key);
            }
            foreach (var r in remove)
            {
                s_trophyByTrade.Remove(r);
                s_priceByTrade.Remove(r);
            }

            int added = 0, missingPrefab = 0, locked = 0;
            // For each offer, a row is added only if the chime prefab exists, the trophy prefab
            // exists and the unlock key is set. A missing trophy is logged but counted in neither
            // missingPrefab nor locked.
            foreach (var offer in s_offers)
            {
                if (!TryGetChimeDrop(offer.Chime, out ItemDrop chime))
                {
                    missingPrefab++;
                    Debug.LogWarning($"[Cytenix] Haldor: chime prefab missing for {offer.Chime} ({offer.Label}).");
                    continue;
                }
                if (FindItemDrop(offer.TrophyPrefab) == null)
                {
                    Debug.LogWarning($"[Cytenix] Haldor: trophy '{offer.TrophyPrefab}' not in ObjectDB — skipping {offer.Label}.");
                    continue;
                }
                if (!HasGlobalKey(offer.GlobalKey))
                {
                    locked++;
                    continue;
                }
                // m_requiredGlobalKey stays empty because the unlock was already checked above.
                // The tooltip names both parts of the price, for example "250 coins +
                // TrophyEikthyr (boss trophy)" when the utility price is 250.
                int price = PriceFor(offer);
                var ti = new Trader.TradeItem
                {
                    m_prefab = chime,
                    m_stack = 1,
                    m_price = price,
                    m_requiredGlobalKey = "",
                    m_name = offer.Label,
                    m_tooltip = $"{price} coins + {offer.TrophyPrefab} ({TrophyKind(offer)})"
                };
                trader.m_items.Add(ti);
                s_trophyByTrade[ti] = offer.TrophyPrefab;
                s_priceByTrade[ti] = price;
                added++;
            }

            // Diagnostic only: the unlock state of each boss key, written like "eikthyr=yes", goes
            // into the log line.
            var bossKeys = new List<string>();
            foreach (string bk in new[]
                     {
                         "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
                         "defeated_goblinking", "defeated_queen", "defeated_fader"
                     })
            {
                bossKeys.Add(bk.Replace("defeated_", "") + "=" + (HasGlobalKey(bk) ? "yes" : "no"));
            }

            var rows = new List<string>();
            // Lists only the rows in the map, as label[prefab]<-trophy, so the log shows exactly
            // what was stocked.
            foreach (var ti in trader.m_items)
            {
                if (s_trophyByTrade.TryGetValue(ti, out string tr))
                {
                    string pname = ti.m_prefab != null ? ti.m_prefab.name : "<null>";
                    rows.Add($"{ti.m_name}[{pname}]<-{tr}");
                }
            }

            string msg = $"Haldor ('{goName}' / '{traderName}'): stocked {added} chime(s), {locked} still locked, missingPrefab={missingPrefab}. " +
                         $"Bosses: " + string.Join(" ", bossKeys) + "\n" +
                         $"  rows ({rows.Count}): {string.Join(" | ", rows)}";
            // Uses the mod's logger when it exists, otherwise Unity's debug log.
            if (Mod.Log != null)
                Mod.Log.LogInfo(msg);
            else
                Debug.Log($"[Cytenix] {msg}");
        }

        /// <summary>
        /// Finds the offer by comparing the row's prefab to each offer's chime ItemDrop. The first
        /// match in s_offers wins. Because this calls TryGetChimeDrop, it may register assets as a
        /// side effect.
        /// </summary>
        private static bool TryGetOffer(Trader.TradeItem item, out Offer offer)
        {
            offer = null;
            if (item?.m_prefab == null) return false;
            foreach (var o in s_offers)
            {
                if (TryGetChimeDrop(o.Chime, out ItemDrop drop) && drop == item.m_prefab)
                {
                    offer = o;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks in the map first, then falls back to the matching offer, so a chime row that
        /// StockHaldor did not record still needs a trophy. Returns false only for rows that are
        /// not chimes.
        /// </summary>
        private static bool TryGetRequiredTrophy(Trader.TradeItem item, out string trophyPrefab)
        {
            trophyPrefab = null;
            if (item == null) return false;
            if (s_trophyByTrade.TryGetValue(item, out trophyPrefab) && !string.IsNullOrEmpty(trophyPrefab))
                return true;
            if (TryGetOffer(item, out Offer offer))
            {
                trophyPrefab = offer.TrophyPrefab;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries the stocked price first, then the offer's configured price. A row with neither
        /// gets the utility price.
        /// </summary>
        private static int PriceForTrade(Trader.TradeItem item)
        {
            if (item != null && s_priceByTrade.TryGetValue(item, out int p))
                return p;
            if (TryGetOffer(item, out Offer offer))
                return PriceFor(offer);
            return CytenixConfig.ChimeTraderUtilityPrice();
        }

        /// <summary>
        /// First searches by the trophy prefab name with GetItem's flag set. If that finds nothing,
        /// it searches by the trophy's shared item name with the flag cleared. Returns null if the
        /// trophy prefab is not in ObjectDB.
        /// </summary>
        private static ItemDrop.ItemData FindTrophyInInventory(Inventory inv, string trophyPrefab)
        {
            if (inv == null || string.IsNullOrEmpty(trophyPrefab)) return null;

            var item = inv.GetItem(trophyPrefab, -1, true);
            if (item != null) return item;

            ItemDrop drop = FindItemDrop(trophyPrefab);
            if (drop == null) return null;
            string shared = drop.m_itemData?.m_shared?.m_name;
            if (string.IsNullOrEmpty(shared)) return null;
            return inv.GetItem(shared, -1, false);
        }

        /// <summary>
        /// After FindTrophyInInventory, it scans every item, matching on the drop prefab name
        /// (ignoring case) or on the shared name. Returns false when there is no local player.
        /// </summary>
        private static bool PlayerHasTrophy(string trophyPrefab)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            var inv = player.GetInventory();

            if (FindTrophyInInventory(inv, trophyPrefab) != null)
                return true;

            ItemDrop drop = FindItemDrop(trophyPrefab);
            string shared = drop?.m_itemData?.m_shared?.m_name;
            foreach (var inst in inv.GetAllItems())
            {
                if (inst == null) continue;
                string dp = inst.m_dropPrefab != null ? inst.m_dropPrefab.name : null;
                if (!string.IsNullOrEmpty(dp) &&
                    dp.Equals(trophyPrefab, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (!string.IsNullOrEmpty(shared) && inst.m_shared != null && inst.m_shared.m_name == shared)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Return value is the Harmony prefix result: true lets the vanilla buy run, false cancels
        /// it. Pending state is cleared first on every call, so a blocked or non-chime buy leaves
        /// FinishBuy with nothing to do.
        /// </summary>
        private static bool TryBeginBuy(StoreGui gui, out string blockMessage)
        {
            blockMessage = null;
            s_pendingBuy = false;
            s_pendingTrophyPrefab = null;
            s_pendingChimeSharedName = null;
            s_pendingChimeCountBefore = 0;
            s_pendingPrice = 0;

            if (!Enabled) return true;
            Assets.EnsureBalmyInCurrentObjectDB();

            // The selected row is a private StoreGui field read by reflection. If it is not a
            // chime row, the buy goes ahead unchanged.
            var selField = AccessTools.Field(typeof(StoreGui), "m_selectedItem");
            Trader.TradeItem item = selField?.GetValue(gui) as Trader.TradeItem;
            if (!TryGetRequiredTrophy(item, out string trophy))
                return true;

            int price = PriceForTrade(item);
            Player player = Player.m_localPlayer;
            // No local player blocks the buy without a message.
            if (player == null) return false;

            if (!PlayerHasTrophy(trophy))
            {
                blockMessage = $"Haldor wants {trophy} as well as {price} coins.";
                return false;
            }

            // Replaces the row's prefab with the ItemDrop that ObjectDB currently holds under the
            // same name. If the name is not found, the buy is blocked and an error is logged.
            if (item.m_prefab != null)
            {
                string name = item.m_prefab.name;
                GameObject go = ObjectDB.instance?.GetItemPrefab(name);
                if (go != null)
                {
                    var fresh = go.GetComponent<ItemDrop>();
                    if (fresh != null) item.m_prefab = fresh;
                }
                else
                {
                    blockMessage = $"Haldor can't find {name} in the item database.";
                    Debug.LogError($"[Cytenix] Buy blocked — ObjectDB missing '{name}'.");
                    return false;
                }
            }

            // The chime count is taken before the vanilla buy runs. FinishBuy compares against it
            // to tell whether the purchase went through.
            string chimeShared = item.m_prefab?.m_itemData?.m_shared?.m_name;
            s_pendingBuy = true;
            s_pendingTrophyPrefab = trophy;
            s_pendingChimeSharedName = chimeShared;
            s_pendingPrice = price;
            s_pendingChimeCountBefore = string.IsNullOrEmpty(chimeShared)
                ? 0
                : player.GetInventory().CountItems(chimeShared);

            return true;
        }

        private static void FinishBuy()
        {
            // Harmony runs this postfix even when the prefix cancelled the buy. The s_pendingBuy
            // flag makes that case return at once.
            if (!s_pendingBuy) return;

            s_pendingBuy = false;
            string trophy = s_pendingTrophyPrefab;
            string chime = s_pendingChimeSharedName;
            int before = s_pendingChimeCountBefore;
            int price = s_pendingPrice;
            s_pendingTrophyPrefab = null;
            s_pendingChimeSharedName = null;
            s_pendingPrice = 0;

            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(trophy)) return;

            var inv = player.GetInventory();
            // If the chime count did not go above the recorded count, the buy is treated as failed
            // and the trophy is kept. With no known chime name the check is skipped and the trophy
            // is taken.
            if (!string.IsNullOrEmpty(chime) && inv.CountItems(chime) <= before)
            {
                Debug.LogWarning("[Cytenix] Buy finished but chime was not added — trophy not consumed.");
                return;
            }

            // Removes one trophy instance. If none is found, it falls back to removing by shared
            // name, and if that is unknown, by prefab name.
            var trophyInst = FindTrophyInInventory(inv, trophy);
            if (trophyInst != null)
                inv.RemoveItem(trophyInst, 1);
            else
            {
                string shared = FindItemDrop(trophy)?.m_itemData?.m_shared?.m_name;
                if (!string.IsNullOrEmpty(shared))
                    inv.RemoveItem(shared, 1);
                else
                    inv.RemoveItem(trophy, 1, -1, true);
            }

            player.Message(MessageHud.MessageType.Center, $"Traded {trophy} + {price} coins.");
        }

        /// <summary>
        /// Runs after vanilla UpdateBuyButton. It only ever disables the button, when the selected
        /// chime's trophy is missing, and never enables it. Reflection errors are ignored.
        /// </summary>
        private static void RestrictBuyButton(StoreGui gui)
        {
            if (!Enabled) return;

            var selField = AccessTools.Field(typeof(StoreGui), "m_selectedItem");
            var buyField = AccessTools.Field(typeof(StoreGui), "m_buyButton");
            Trader.TradeItem item = selField?.GetValue(gui) as Trader.TradeItem;
            if (!TryGetRequiredTrophy(item, out string trophy))
                return;

            if (PlayerHasTrophy(trophy))
                return;

            try
            {
                if (buyField?.GetValue(gui) is Button b)
                    b.interactable = false;
            }
            catch { }
        }

        /// <summary>
        /// Only turns an affordable result into unaffordable, and only for chime rows whose trophy
        /// the player lacks.
        /// </summary>
        private static void CanAffordTrophy(Trader.TradeItem item, ref bool result)
        {
            if (!result || !Enabled) return;
            if (!TryGetRequiredTrophy(item, out string trophy)) return;
            if (!PlayerHasTrophy(trophy))
                result = false;
        }

        /// <summary>
        /// Restocking is hooked at four entry points: trader Start, trader Interact, store Show,
        /// and store FillList. Each catches and logs its own exceptions so a failure cannot break
        /// the vanilla method.
        /// </summary>
        [HarmonyPatch(typeof(Trader), "Start")]
        public class Trader_Start_Patch
        {
            public static void Postfix(Trader __instance)
            {
                try { ChimeTrader.StockHaldor(__instance); }
                catch (Exception e) { Debug.LogError($"[Cytenix] Haldor stock (Start) failed: {e}"); }
            }
        }

        [HarmonyPatch(typeof(Trader), "Interact")]
        public class Trader_Interact_Patch
        {
            public static void Prefix(Trader __instance)
            {
                try { ChimeTrader.StockHaldor(__instance); }
                catch (Exception e) { Debug.LogError($"[Cytenix] Haldor stock (Interact) failed: {e}"); }
            }
        }

        [HarmonyPatch(typeof(StoreGui), "Show")]
        public class StoreGui_Show_Patch
        {
            public static void Prefix(Trader trader)
            {
                try { ChimeTrader.StockHaldor(trader); }
                catch (Exception e) { Debug.LogError($"[Cytenix] Haldor stock (Show) failed: {e}"); }
            }
        }

        [HarmonyPatch(typeof(StoreGui), "FillList")]
        public class StoreGui_FillList_Patch
        {
            /// <summary>
            /// m_trader is private, so the store's current trader is read through this cached
            /// field.
            /// </summary>
            private static readonly FieldInfo f_trader = AccessTools.Field(typeof(StoreGui), "m_trader");

            public static void Prefix(StoreGui __instance)
            {
                try { ChimeTrader.StockHaldor(f_trader?.GetValue(__instance) as Trader); }
                catch (Exception e) { Debug.LogError($"[Cytenix] Haldor stock (FillList) failed: {e}"); }
            }
        }

        [HarmonyPatch(typeof(StoreGui), "CanAfford")]
        public class StoreGui_CanAfford_Patch
        {
            public static void Postfix(Trader.TradeItem item, ref bool __result)
            {
                ChimeTrader.CanAffordTrophy(item, ref __result);
            }
        }

        [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
        public class StoreGui_BuySelectedItem_Patch
        {
            /// <summary>
            /// Shows the block reason to the local player, then returns TryBeginBuy's result to
            /// decide whether the vanilla buy runs.
            /// </summary>
            public static bool Prefix(StoreGui __instance)
            {
                bool ok = ChimeTrader.TryBeginBuy(__instance, out string block);
                if (!ok && !string.IsNullOrEmpty(block) && Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, block);
                return ok;
            }

            public static void Postfix()
            {
                ChimeTrader.FinishBuy();
            }
        }

        [HarmonyPatch(typeof(StoreGui), "UpdateBuyButton")]
        public class StoreGui_UpdateBuyButton_Patch
        {
            public static void Postfix(StoreGui __instance) =>
                ChimeTrader.RestrictBuyButton(__instance);
        }
    }
}
