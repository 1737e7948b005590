/*
 * In the arena mode, and only on the server, purchased terminal items are spawned straight into
 * the ship instead of arriving by dropship. Terminal purchases, accepted remote orders, a gated
 * maintenance pass from StartOfRound.Update and the dropship's own Update all call Drain, which
 * hands each queued index to Spawn and then syncs the remaining order count to clients. Spawn
 * places each item at a floor slot chosen by AllocateSupplyPosition. Non-inverse teleporters are
 * refused at purchase, and the dropship only updates for vehicles, deliveries already under way,
 * or a seeded once-per-landing music event.
 */
using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace TheFinalQuota
{
    public static class DirectDelivery
    {
        /// <summary>
        /// Set while Drain runs, so a nested call from any of the patched entry points returns at
        /// once instead of draining the same list twice.
        /// </summary>
        static bool draining;
        /// <summary>
        /// Throttles Tick's maintenance work and is reset whenever a new StartOfRound instance
        /// appears.
        /// </summary>
        static readonly FrameGate maintenance = new FrameGate();
        /// <summary>
        /// Per-round cache: when StartOfRound.Instance changes, Tick clears the terminal, the
        /// dropship and the music flags so nothing from a previous round carries over.
        /// </summary>
        static StartOfRound currentRound;
        static Terminal terminal;
        static ItemDropship dropship;
        static bool previousLanded, musicChosen, musicStarted;
        /// <summary>
        /// musicAt is the real-time moment the music event may fire; nextError limits error logging
        /// to once per five seconds.
        /// </summary>
        static float musicAt, nextError;

        /// <summary>
        /// The patches check this directly or through BlockedUnlockable, so outside the arena mode
        /// the game's own code runs unchanged.
        /// </summary>
        static bool Active { get { return Arena.IsMode && StartOfRound.Instance != null; } }

        /// <summary>
        /// Casts 4 units down from 0.6 above the ship's middle node, or from the first player spawn
        /// when that node is missing, and lifts the hit by verticalOffset; with no hit it returns
        /// the start point unchanged.
        /// </summary>
        public static Vector3 SupplyPosition(float verticalOffset = 0.1f)
        {
            StartOfRound round = StartOfRound.Instance;
            Vector3 above = (round.middleOfShipNode != null ? round.middleOfShipNode.position
                : round.playerSpawnPositions[0].position) + Vector3.up * 0.6f;
            RaycastHit hit;
            if (!Physics.Raycast(above, Vector3.down, out hit, 4f,
                268437760, QueryTriggerInteraction.Ignore))
            {
                return above;
            }
            return hit.point + Vector3.up * verticalOffset;
        }

        /// <summary>
        /// Slot chooser, replaced with a fresh one for each new StartOfRound instance.
        /// </summary>
        static SupplySlots supplySlots = new SupplySlots();
        static StartOfRound supplyRound;
        /// <summary>
        /// Probes twelve slots around the ship centre, finds floor for each and counts loose items
        /// near it, then lets SupplySlots pick an index from those counts; falls back to
        /// SupplyPosition when no slot has floor.
        /// </summary>
        public static Vector3 AllocateSupplyPosition(float verticalOffset = 0.1f)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round != supplyRound) { supplyRound = round; supplySlots = new SupplySlots(); }
            Vector3 center = round.middleOfShipNode != null ? round.middleOfShipNode.position : round.playerSpawnPositions[0].position;
            Vector3[] candidates = new Vector3[12];
            int[] occupied = new int[12];
            GrabbableObject[] objects = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
            bool floorFound = false;
            for (int slot = 0; slot < 12; slot++)
            {
                var offset = SupplySlots.Offset(slot);
                // Slot offsets are ship-local, so TransformVector turns them with the ship, and
                // each ray starts 1.5 above the centre height.
                Vector3 above = center + round.elevatorTransform.TransformVector(new Vector3(offset.Item1, 0f, offset.Item2)) + Vector3.up * 1.5f;
                bool found = false;
                float height = float.MaxValue;
                Vector3 point = default;
                // RaycastAll returns hits in no set order, so the loop keeps the lowest valid hit
                // itself.
                foreach (RaycastHit candidate in Physics.RaycastAll(above, Vector3.down, 4f, 268437760, QueryTriggerInteraction.Ignore))
                {
                    // Only ship geometry counts as floor: hits outside the elevator hierarchy, on
                    // items or on players are ignored, so an item lying in a slot cannot become
                    // its floor.
                    if (candidate.collider == null || !candidate.collider.transform.IsChildOf(round.elevatorTransform)) continue;
                    if (candidate.collider.GetComponentInParent<GrabbableObject>() != null || candidate.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
                    // The hit nudged 0.15 up must lie inside the inner room bounds; hits not lower
                    // than the current best are skipped.
                    if (!round.shipInnerRoomBounds.bounds.Contains(candidate.point + Vector3.up * 0.15f) || candidate.point.y >= height) continue;
                    height = candidate.point.y; point = candidate.point; found = true;
                }
                // A slot with no floor gets int.MaxValue as its count, far above any real item
                // count.
                if (!found) { occupied[slot] = int.MaxValue; continue; }
                floorFound = true;
                // Keeps the item at least 0.03 above the floor even when verticalOffset is smaller
                // or negative.
                candidates[slot] = point + Vector3.up * Mathf.Max(0.03f, verticalOffset);
                foreach (GrabbableObject item in objects)
                {
                    if (item == null || item.isHeld) continue;
                    if (!item.isInShipRoom && !item.isInElevator) continue;
                    Vector3 delta = item.transform.position - point; delta.y = 0f;
                    // Counts loose ship items within 0.55 horizontally (0.3025 is 0.55 squared),
                    // ignoring height so stacked items count too; an item at dx 0.4, dz 0.3 gives
                    // 0.25 and is counted.
                    if (delta.sqrMagnitude < 0.3025f) occupied[slot]++;
                }
            }
            if (!floorFound) return SupplyPosition(verticalOffset);
            return candidates[supplySlots.Take(occupied)];
        }

        /// <summary>
        /// True means the purchase is refused. Outside the mode or for an out-of-range id it is
        /// false; a prefab with a teleporter is refused unless it is the inverse one, otherwise the
        /// name decides.
        /// </summary>
        static bool BlockedUnlockable(int index)
        {
            StartOfRound round = StartOfRound.Instance;
            if (!Active || round.unlockablesList == null || index < 0 || index >= round.unlockablesList.unlockables.Count) return false;
            UnlockableItem unlockable = round.unlockablesList.unlockables[index];
            if (unlockable.prefabObject != null)
            {
                ShipTeleporter teleporter = unlockable.prefabObject.GetComponentInChildren<ShipTeleporter>(true);
                if (teleporter != null) return !teleporter.isInverseTeleporter;
            }
            return DeliveryPolicy.BlocksTeleporter(unlockable.unlockableName);
        }

        [HarmonyPatch(typeof(Terminal), "LoadNewNodeIfAffordable")]
        static class LocalShop
        {
            /// <summary>
            /// Returning false skips the game's purchase and shows the tip; Harmony still runs the
            /// postfix afterwards.
            /// </summary>
            static bool Prefix(Terminal __instance, TerminalNode node)
            {
                if (!Active || node == null || !BlockedUnlockable(node.shipUnlockableID)) return true;
                HUDManager.Instance?.DisplayTip("UNAVAILABLE", "The return teleporter is disabled. The inverse teleporter remains available.", false, false, "LC_Tip1");
                return false;
            }

            /// <summary>
            /// Drains right after the terminal handles a node, so bought items appear without
            /// waiting for the maintenance pass.
            /// </summary>
            static void Postfix(Terminal __instance) => Drain(__instance);
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.BuyShipUnlockableServerRpc))]
        static class AuthoritativeUnlockable
        {
            /// <summary>
            /// Server-side refusal whatever the client's terminal allowed; the server re-broadcasts
            /// its own credit and dropship counts.
            /// </summary>
            static bool Prefix(StartOfRound __instance, int unlockableID)
            {
                if (!BlockedUnlockable(unlockableID)) return true;
                if (__instance.IsServer)
                {
                    Terminal source = UnityEngine.Object.FindObjectOfType<Terminal>();
                    if (source != null) source.SyncGroupCreditsClientRpc(source.groupCredits, source.numberOfItemsInDropship);
                }
                return false;
            }
        }

        /// <summary>
        /// Works only on the server, in the mode, outside another Drain and with orders queued;
        /// DeliveryPolicy.Drain gets the order list and a callback that spawns one item by its
        /// buyable index.
        /// </summary>
        internal static void Drain(Terminal source)
        {
            if (!Active || source == null || !source.IsServer || draining || source.orderedItemsFromTerminal.Count == 0) return;
            draining = true;
            int before = source.orderedItemsFromTerminal.Count;
            try
            {
                DeliveryPolicy.Drain(source.orderedItemsFromTerminal, delegate (int index) { return Spawn(source, index); });
            }
            catch (Exception exception)
            {
                // Errors are caught so the calling game loop keeps running, and logged at most
                // once every five seconds.
                if (Time.realtimeSinceStartup >= nextError)
                {
                    nextError = Time.realtimeSinceStartup + 5f;
                    Plugin.Log.LogError("TFQ direct delivery retained undelivered order: " + exception);
                }
            }
            finally
            {
                draining = false;
                // Whatever is still queued becomes the dropship count and is synced to clients,
                // even after a failure.
                source.numberOfItemsInDropship = source.orderedItemsFromTerminal.Count;
                source.SyncGroupCreditsClientRpc(source.groupCredits, source.numberOfItemsInDropship);
            }
            // With 3 orders queued and 2 left after a failed spawn, 1 item counts as delivered and
            // the game is saved once.
            int delivered = before - source.orderedItemsFromTerminal.Count;
            if (delivered > 0)
            {
                GameNetworkManager.Instance.SaveGame();
                Plugin.Log.LogInfo("TFQ direct delivery: " + delivered + " paid items at ship supply point.");
            }
        }

        /// <summary>
        /// Returns true only after the item is network-spawned; any failure throws into Drain's
        /// handler.
        /// </summary>
        static bool Spawn(Terminal source, int index)
        {
            if (index < 0 || index >= source.buyableItemsList.Length || source.buyableItemsList[index] == null || source.buyableItemsList[index].spawnPrefab == null)
                throw new InvalidOperationException("Invalid paid item index " + index);
            StartOfRound round = StartOfRound.Instance;
            Vector3 position = AllocateSupplyPosition(source.buyableItemsList[index].verticalOffset);
            GameObject instance = null;
            try
            {
                instance = UnityEngine.Object.Instantiate(
                    source.buyableItemsList[index].spawnPrefab,
                    position,
                    Quaternion.identity,
                    round.elevatorTransform);
                GrabbableObject grabbable = instance.GetComponent<GrabbableObject>();
                NetworkObject network = instance.GetComponent<NetworkObject>();
                if (grabbable == null || network == null) throw new InvalidOperationException("Purchased item prefab has no networked grabbable.");
                // Marks the item as already inside the ship with no fall time.
                grabbable.isInElevator = true;
                grabbable.isInShipRoom = true;
                grabbable.fallTime = 0f;
                network.Spawn(false);
                // Re-parents to the ship after the network spawn, keeping the world position.
                network.TrySetParent(round.elevatorTransform, true);
                return true;
            }
            catch
            {
                // Cleans up a half-made item, despawning it if it reached the network and
                // destroying it locally if not, then rethrows.
                if (instance != null)
                {
                    NetworkObject network = instance.GetComponent<NetworkObject>();
                    if (network != null && network.IsSpawned) network.Despawn(true);
                    else UnityEngine.Object.Destroy(instance);
                }
                throw;
            }
        }

        /// <summary>
        /// Server-side maintenance run after each StartOfRound.Update.
        /// </summary>
        static void Tick()
        {
            StartOfRound round = StartOfRound.Instance;
            if (!Active || !round.IsServer) return;
            if (round != currentRound)
            {
                currentRound = round;
                terminal = null; dropship = null;
                musicStarted = musicChosen = previousLanded = false;
                maintenance.Reset();
            }
            if (!maintenance.TryTake(Time.frameCount, Time.realtimeSinceStartupAsDouble, 0.5)) return;
            if (terminal == null) terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (dropship == null) dropship = UnityEngine.Object.FindObjectOfType<ItemDropship>();
            CreditReserve.Ensure(terminal);
            Drain(terminal);
            // Landed means down on a moon, not in orbit and not leaving.
            bool landed = round.shipHasLanded && !round.inShipPhase && !round.shipIsLeaving;
            if (landed && !previousLanded)
            {
                // On each landing, a random source seeded from the map seed gives a 30% chance of
                // the music event and a delay of 60 to 180 seconds; a draw of 0.5 for the delay
                // schedules it 120 seconds after landing.
                System.Random random = new System.Random(round.randomMapSeed ^ 0x544651);
                musicChosen = random.NextDouble() < 0.3;
                musicStarted = false;
                musicAt = Time.realtimeSinceStartup + 60f + (float)random.NextDouble() * 120f;
            }
            previousLanded = landed;
            // Fires only while the dropship is idle and no item or vehicle order is pending.
            if (landed && musicChosen && !musicStarted && Time.realtimeSinceStartup >= musicAt && dropship != null && terminal != null && !dropship.deliveringOrder && terminal.orderedItemsFromTerminal.Count == 0 && terminal.orderedVehicleFromTerminal == -1)
            {
                musicStarted = true; // one random event per landing; no item is fabricated
                // LandShipOnServer is not public, so it is called through reflection.
                AccessTools.Method(typeof(ItemDropship), "LandShipOnServer").Invoke(dropship, null);
                Plugin.Log.LogInfo("TFQ random music dropship event; no delivery.");
            }
        }


        [HarmonyPatch(typeof(StartOfRound), "Update")]
        static class MaintainOrders
        {
            static void Postfix() => Tick();
        }

        [HarmonyPatch(typeof(Terminal), "BuyItemsServerRpc")]
        static class AcceptedRemoteOrder
        {
            static void Postfix(Terminal __instance) => Drain(__instance);
        }

        [HarmonyPatch(typeof(ItemDropship), "Update")]
        static class NoItemCourier
        {
            static bool Prefix(ItemDropship __instance)
            {
                if (!Active || !__instance.IsServer) return true;
                if (terminal == null) terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
                Drain(terminal);
                // Skips the dropship's Update unless it is already delivering or a vehicle is
                // ordered; && binds tighter than ||.
                return __instance.deliveringOrder || terminal != null && terminal.orderedVehicleFromTerminal != -1;
            }
        }
    }
}
