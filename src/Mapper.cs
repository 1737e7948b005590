/*
 * Repurposes the game's native item whose spawn prefab carries a MapDevice into a battery-powered
 * shop item with a fixed price, and keeps it registered in the item catalog, the Netcode prefab
 * list and the terminal shop. EnsureCatalog finds and configures that Item and is re-run from
 * several Harmony hooks around network start and ship loading. RegisterShop appends the item to
 * the terminal's buyables and wires a "mapper" keyword to cloned buy and confirm nodes. shopReady
 * and cachedTerminal let a per-frame hook retry registration once the mode is known. Other patches
 * replace the device's Start and use with a local MapperSnapshot still image, and store its charge
 * as a percentage in saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TheFinalQuota
{
    public static class Mapper
    {
        /// <summary>
        /// Written into creditsWorth and into itemCost on both cloned terminal nodes; the log line
        /// in RegisterShop repeats the literal 488.
        /// </summary>
        public const int Price = 488;
        /// <summary>
        /// Keeps the missing-asset error to a single log entry across the many EnsureCatalog calls.
        /// </summary>
        private static bool missingReported;
        /// <summary>
        /// Last terminal seen in Terminal.Start, which DeferredClientShop retries against.
        /// </summary>
        private static Terminal cachedTerminal;
        /// <summary>
        /// Set once RegisterShop finds or builds a complete keyword setup; cleared on each
        /// Terminal.Start so a new terminal is registered again.
        /// </summary>
        private static bool shopReady;
        public static Item NativeItem { get; private set; }

        /// <summary>
        /// Safe to repeat: the asset search runs only until it succeeds, the settings are simply
        /// reapplied, and the prefab and catalog entries are added only when absent; with no round
        /// passed and no StartOfRound.Instance, only the catalog step is skipped.
        /// </summary>
        public static void EnsureCatalog(StartOfRound round = null)
        {
            // Searches every loaded Item asset, including inactive ones, and takes the first whose
            // prefab has a MapDevice component.
            if (NativeItem == null)
                NativeItem = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(
                    item => item.spawnPrefab != null && item.spawnPrefab.GetComponent<MapDevice>() != null);
            if (NativeItem == null)
            {
                if (!missingReported)
                {
                    missingReported = true;
                    Plugin.Log.LogError("TFQ Mapper: native MappingDevice asset is missing; Mapper was not added to the shop.");
                }
                return;
            }
            MapperIcon.Apply(NativeItem);
            NativeItem.itemName = "Mapper";
            NativeItem.creditsWorth = Price;
            NativeItem.highestSalePercentage = 0;
            NativeItem.weight = 1f;
            NativeItem.requiresBattery = true;
            NativeItem.itemIsTrigger = true;
            NativeItem.batteryUsage = MapperPolicy.ScanBatteryUsage;
            NativeItem.automaticallySetUsingPower = false;
            NativeItem.syncUseFunction = false;
            NativeItem.saveItemVariable = true;
            // Gives each fresh spawn a full charge of 1; saved items get their own charge from
            // LoadMapperBattery.
            NativeItem.spawnPrefab.GetComponent<MapDevice>().insertedBattery = new Battery(false, 1f);
            NativeItem.canBeInspected = true;
            NativeItem.toolTips = new[] { "Update map : [LMB]", "Inspect map : [Z]" };
            var network = NetworkManager.Singleton;
            if (network != null && !network.NetworkConfig.Prefabs.Contains(NativeItem.spawnPrefab))
                network.AddNetworkPrefab(NativeItem.spawnPrefab);
            // Falls back to the live StartOfRound when a hook passes none.
            round = round != null ? round : StartOfRound.Instance;
            if (round?.allItemsList?.itemsList != null)
                MapperPolicy.EnsureAppended(round.allItemsList.itemsList, NativeItem);
        }

        public static void EnsureShop(Terminal terminal)
        {
            // Registration happens only while Arena.IsMode is true.
            if (Arena.IsMode)
                RegisterShop(terminal);
        }
        /// <summary>
        /// The shop index is the item's position in buyableItemsList; when the item is absent it is
        /// appended and the sales array grows in step, e.g. with 10 buyables it gets index 10 and
        /// itemSalesPercentages grows to 11 slots. If the keyword setup already matches that index
        /// it returns early; otherwise it rebuilds the nodes from a vanilla buy template.
        /// </summary>
        private static void RegisterShop(Terminal terminal)
        {
            EnsureCatalog();
            if (NativeItem == null || terminal == null || terminal.buyableItemsList == null || terminal.terminalNodes == null) return;
            var itemIndex = Array.IndexOf(terminal.buyableItemsList, NativeItem);
            if (itemIndex < 0)
            {
                itemIndex = terminal.buyableItemsList.Length;
                terminal.itemSalesPercentages = MapperPolicy.InsertItemSale(
                    terminal.itemSalesPercentages, itemIndex);

                terminal.buyableItemsList = terminal.buyableItemsList.Concat(new[] { NativeItem }).ToArray();
            }
            var original = terminal.terminalNodes.allKeywords;
            // First throws if the terminal has no "buy" keyword; the existing mapper keyword and
            // its buy noun are looked up case-insensitively for the check below.
            var buyVerb = original.First(word => word.word == "buy"); var existingKeyword = original.FirstOrDefault(word => string.Equals(word.word, "mapper", StringComparison.OrdinalIgnoreCase)); var existingRequest = existingKeyword == null ? null : buyVerb.compatibleNouns.FirstOrDefault(noun => noun.noun == existingKeyword);
            // Early exit only when there is exactly one "mapper" keyword and one matching buy
            // noun, the keyword defaults to buy with no special result, and the TFQMapperRequest
            // confirmation node targets the current index with a "confirm" option leading to a
            // non-confirmation purchase node for that index; a shifted index forces a rebuild.
            if (original.Count(word => string.Equals(word.word, "mapper", StringComparison.OrdinalIgnoreCase)) == 1 && buyVerb.compatibleNouns.Count(noun => noun.noun != null && string.Equals(noun.noun.word, "mapper", StringComparison.OrdinalIgnoreCase)) == 1 && existingKeyword.defaultVerb == buyVerb && existingKeyword.specialKeywordResult == null && existingRequest?.result is { name: "TFQMapperRequest" } request && request.buyItemIndex == itemIndex && request.isConfirmationNode && request.terminalOptions != null && request.terminalOptions.Any(option => option.noun != null && option.noun.word == "confirm" && option.result != null && option.result.buyItemIndex == itemIndex && !option.result.isConfirmationNode)) { shopReady = true; return; }
            // Drops every existing mapper noun so the rebuild adds exactly one.
            buyVerb.compatibleNouns = buyVerb.compatibleNouns.Where(noun => noun.noun == null || !string.Equals(noun.noun.word, "mapper", StringComparison.OrdinalIgnoreCase)).ToArray();
            // Template is the first buy noun whose result is a confirmation node for a real item
            // index; First throws if none exists.
            var standardBuy = buyVerb.compatibleNouns.First(noun => noun.result != null && noun.result.buyItemIndex >= 0 && noun.result.isConfirmationNode);
            // Clones the template node so the vanilla item's own node stays unchanged.
            var mapperRequest = UnityEngine.Object.Instantiate(standardBuy.result); mapperRequest.name = "TFQMapperRequest"; mapperRequest.buyItemIndex = itemIndex; mapperRequest.itemCost = Price; mapperRequest.isConfirmationNode = true;
            mapperRequest.displayText = "You have requested to order Mapper. Total cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n";
            // Options whose result buys an item get a cloned purchase node retargeted to this
            // index and price; other options keep their original result object.
            mapperRequest.terminalOptions = standardBuy.result.terminalOptions.Select(option => { var result = option.result; if (result != null && result.buyItemIndex >= 0) { result = UnityEngine.Object.Instantiate(result); result.name = "TFQMapperPurchase"; result.buyItemIndex = itemIndex; result.itemCost = Price; result.isConfirmationNode = false; result.displayText = "Ordered [variableAmount] Mapper. Your new balance is [playerCredits].\n\n"; } return new CompatibleNoun(option.noun, result); }).ToArray();
            // An existing keyword object is reused and reset; a new one is created only when none
            // was found.
            var keyword = existingKeyword; if (keyword == null) { keyword = ScriptableObject.CreateInstance<TerminalKeyword>(); keyword.name = "TFQMapperKeyword"; } keyword.word = "mapper"; keyword.defaultVerb = buyVerb; keyword.specialKeywordResult = null;
            buyVerb.compatibleNouns = buyVerb.compatibleNouns.Concat(new[] { new CompatibleNoun(keyword, mapperRequest) }).ToArray();
            // Replaces the first "mapper" entry in place, drops later duplicates, and appends the
            // keyword if there was none.
            terminal.terminalNodes.allKeywords = MapperPolicy.BindMapperKeyword(
                original, keyword, word => word.word);
            shopReady = true; Plugin.Log.LogInfo("TFQ Mapper restored using native prefab; price=488 shopIndex=" + itemIndex);
        }

        /// <summary>
        /// These hooks run EnsureCatalog before hosting, joining, ship Awake and saved-item
        /// loading, so the prefab is network-registered and in allItemsList before saved items are
        /// resolved.
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), "Start")] private static class PreNetworkRegistration { private static void Postfix() => EnsureCatalog(); }
        [HarmonyPatch(typeof(GameNetworkManager), "StartHost")] private static class BeforeHost { private static void Prefix() => EnsureCatalog(); }
        [HarmonyPatch(typeof(GameNetworkManager), "StartClient")] private static class BeforeClient { private static void Prefix() => EnsureCatalog(); }
        [HarmonyPatch(typeof(StartOfRound), "Awake")] private static class BeforeShipLoad { private static void Prefix(StartOfRound __instance) => EnsureCatalog(__instance); }
        [HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")] private static class BeforeSavedItems { private static void Prefix(StartOfRound __instance) => EnsureCatalog(__instance); }
        /// <summary>
        /// Besides Arena mode, a host also registers when the current save file holds "TFQ.Mode" as
        /// true (default false); clients that miss this are handled by DeferredClientShop.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "Start")] private static class ShopRegistration { private static void Prefix(Terminal __instance) { cachedTerminal = __instance; shopReady = false; var creditMode = Arena.IsMode; var manager = GameNetworkManager.Instance; if (!creditMode && NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost && manager != null) creditMode = ES3.Load("TFQ.Mode", manager.currentSaveFileName, false); if (creditMode) RegisterShop(__instance); } }
        /// <summary>
        /// Runs every frame until registration succeeds, but only while Arena mode is on and a
        /// terminal has been seen.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Update")] private static class DeferredClientShop { private static void Postfix() { if (!shopReady && Arena.IsMode && cachedTerminal != null) EnsureShop(cachedTerminal); } }
        /// <summary>
        /// After the game sets sales, this item's slot is reset to 100, the same value
        /// InsertItemSale gives new slots; the bounds check covers a sales array shorter than the
        /// buyables.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "SetItemSales")] private static class FixedMapperPrice { private static void Postfix(Terminal __instance) { var index = NativeItem == null ? -1 : Array.IndexOf(__instance.buyableItemsList, NativeItem); if (index >= 0 && __instance.itemSalesPercentages != null && index < __instance.itemSalesPercentages.Length) __instance.itemSalesPercentages[index] = 100; } }
        /// <summary>
        /// Returning false skips MapDevice.Start entirely; the base GrabbableObject.Start still
        /// runs through the reverse patch, then the snapshot component is attached.
        /// </summary>
        [HarmonyPatch(typeof(MapDevice), "Start")] private static class LocalMapStart { private static bool Prefix(MapDevice __instance) { NativeGrabbableStart.Invoke(__instance); __instance.gameObject.AddComponent<MapperSnapshot>().Initialize(__instance); return false; } }
        /// <summary>
        /// Harmony replaces this body with a copy of the original GrabbableObject.Start, so the
        /// throw is reached only if that patch was not applied; NoInlining keeps callers bound to
        /// the patched method.
        /// </summary>
        [HarmonyPatch] private static class NativeGrabbableStart { [MethodImpl(MethodImplOptions.NoInlining)] [HarmonyReversePatch(HarmonyReversePatchType.Original)] [HarmonyPatch(typeof(GrabbableObject), "Start")] public static void Invoke(GrabbableObject instance) => throw new InvalidOperationException("Harmony reverse patch"); }
        [HarmonyPatch(typeof(MapDevice), "ItemActivate")] private static class LocalMapUse
        {
            /// <summary>
            /// Only a press by the owner while held captures a still and reports the charge rounded
            /// to a percent; every call, releases included, clears isBeingUsed and skips the
            /// original ItemActivate.
            /// </summary>
            private static bool Prefix(MapDevice __instance, bool buttonDown)
            {
                if (buttonDown && __instance.IsOwner && __instance.playerHeldBy != null)
                {
                    __instance.GetComponent<MapperSnapshot>()?.Capture();
                    if (__instance.IsSpawned && __instance.insertedBattery != null)
                        __instance.SyncBatteryServerRpc(MapperPolicy.BatteryPercent(__instance.insertedBattery.charge));
                }
                __instance.isBeingUsed = false; return false;
            }
        }
        [HarmonyPatch(typeof(GrabbableObject), "SyncBatteryClientRpc")] private static class PreserveOwnerBatteryPrecision
        {
            /// <summary>
            /// For a held MapDevice whose owner gets a report below 100, the owner's Battery
            /// instance is kept in __state and put back after the RPC runs, so a charge like 0.7346
            /// is not reduced to what the percent 73 carries.
            /// </summary>
            private static void Prefix(GrabbableObject __instance, int charge, out Battery __state) =>
                __state = __instance is MapDevice && MapperPolicy.PreservePreciseBattery(__instance.IsOwner, __instance.isHeld, charge) ? __instance.insertedBattery : null;
            private static void Postfix(GrabbableObject __instance, Battery __state) { if (__state != null) __instance.insertedBattery = __state; }
        }
        [HarmonyPatch(typeof(GrabbableObject), "GetItemDataToSave")] private static class SaveMapperBattery
        {
            /// <summary>
            /// Saves the charge as a whole percent; a missing battery is saved as 100.
            /// </summary>
            private static bool Prefix(GrabbableObject __instance, ref int __result)
            {
                if (!(__instance is MapDevice)) return true;
                __result = MapperPolicy.BatteryPercent(__instance.insertedBattery?.charge ?? 1f);
                return false;
            }
        }
        [HarmonyPatch(typeof(GrabbableObject), "LoadItemSaveData")] private static class LoadMapperBattery
        {
            /// <summary>
            /// A loaded 0 percent marks the battery empty; other values are clamped to 0..100
            /// first.
            /// </summary>
            private static bool Prefix(GrabbableObject __instance, int saveData)
            {
                if (!(__instance is MapDevice)) return true;
                var charge = MapperPolicy.BatteryCharge(saveData);
                __instance.insertedBattery = new Battery(charge <= 0f, charge);
                return false;
            }
        }
        /// <summary>
        /// Clears equippedUsableItemQE on the holder after each equip of this device.
        /// </summary>
        [HarmonyPatch(typeof(MapDevice), "EquipItem")] private static class LocalMapEquip { private static void Postfix(MapDevice __instance) { if (__instance.playerHeldBy != null) __instance.playerHeldBy.equippedUsableItemQE = false; } }
    }

    /// <summary>
    /// Decodes the embedded PNG once into a point-filtered sprite cached in a static field, then
    /// assigns that sprite to the item; a missing or undecodable resource throws.
    /// </summary>
    internal static class MapperIcon
    {
        private static Sprite icon;

        public static void Apply(Item item)
        {
            if (item == null) return;
            if (icon == null)
            {
                using var resource = typeof(MapperIcon).Assembly.GetManifestResourceStream("TheFinalQuota.MapperIcon.png");
                if (resource == null) throw new InvalidOperationException("Embedded Mapper icon is missing.");
                using var png = new MemoryStream();
                resource.CopyTo(png);
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's own
                // dimensions.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "TFQ Mapper inventory texture",
                    filterMode = FilterMode.Point
                };
                if (!texture.LoadImage(png.ToArray(), false)) throw new InvalidOperationException("Cannot decode Mapper icon.");
                // Covers the whole texture with a centered pivot at 100 pixels per unit.
                icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100);
                icon.name = "TFQ Mapper inventory icon";
            }
            item.itemIcon = icon;
        }
    }
}
