/*
 * Lets a player standing near an exit door inside the facility send the item they hold to the
 * ship. The local player's hover-tip postfix shows a prompt and, when T is pressed, asks the host.
 * The host checks again against the nearest matching door, blocks the item for two seconds, picks
 * a ship position and broadcasts an approval. Each receiver stores that approval for ten seconds,
 * and only the holder discards the item at that position with the ship flags forced on. The drop
 * patch then places the item there if the approval still matches, and a change of the arena's run
 * id clears all of this state.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TheFinalQuota;

internal static class DoorDelivery
{
    /// <summary>
    /// Message body serialized with JsonUtility, which writes public fields. Player is an index
    /// into allPlayerScripts, Door is an entranceId, Item is a network object id, and Position is
    /// set only by the host.
    /// </summary>
    [Serializable] private sealed class Transfer { public int Player, Door; public ulong Item; public Vector3 Position; }
    /// <summary>
    /// Cached door list, rescanned by Refresh at most once every two seconds.
    /// </summary>
    private static EntranceTeleport[] doors = Array.Empty<EntranceTeleport>();
    /// <summary>
    /// Host side: maps an item id to the realtime until which further requests for that item are
    /// ignored.
    /// </summary>
    private static readonly Dictionary<ulong, float> pending = new();
    /// <summary>
    /// Approvals keyed by item id. They are used up by SnapApprovedDrop, and their expiry times are
    /// kept in approvalTimes.
    /// </summary>
    private static readonly Dictionary<ulong, Transfer> approved = new();
    private static readonly Dictionary<ulong, float> approvalTimes = new();
    /// <summary>
    /// Run id seen last; when Arena reports a different one, every cache below is cleared.
    /// </summary>
    private static int run = -1;
    private static float nextRefresh, nextRequest;
    private const string Prompt = "Send held item to ship : [T]";

    /// <summary>
    /// Returns early without touching the cache when there is no arena. Otherwise it rescans the
    /// scene for doors, at most once every two seconds.
    /// </summary>
    private static void Refresh()
    {
        if (Arena.Instance == null) return;
        if (run != Arena.Instance.RunId)
        {
            run = Arena.Instance.RunId;
            pending.Clear();
            approved.Clear();
            approvalTimes.Clear();
            doors = Array.Empty<EntranceTeleport>();
            // Zeroing the timer makes the rescan below happen during this same call, so a new run
            // never uses doors from the old scene.
            nextRefresh = 0;
        }
        if (Time.realtimeSinceStartup < nextRefresh) return;
        nextRefresh = Time.realtimeSinceStartup + 2f;
        doors = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
    }

    /// <summary>
    /// Returns the closest active, exit-side door (not isEntranceToBuilding) that has an entrance
    /// point, optionally only the one with a given entranceId, or null.
    /// </summary>
    private static EntranceTeleport Nearest(PlayerControllerB player, int? doorId = null)
    {
        Refresh();
        EntranceTeleport best = null;
        // The starting bound is just above 3, so a door at exactly 3 units is still found, which
        // matches the policy's 3-unit limit. With doors at 2.5 and 1.2, best ends at the 1.2 one.
        float distance = 3.001f;
        foreach (var door in doors)
        {
            if (door == null || door.isEntranceToBuilding || !door.gameObject.activeInHierarchy || door.entrancePoint == null) continue;
            if (doorId.HasValue && door.entranceId != doorId.Value) continue;
            float d = Vector3.Distance(player.transform.position, door.entrancePoint.position);
            if (d < distance) { best = door; distance = d; }
        }
        return best;
    }

    /// <summary>
    /// Turns player, door and item state into flags for DoorTransferPolicy. A missing door or
    /// entrance point gives an infinite distance, which the policy rejects.
    /// </summary>
    private static bool Eligible(PlayerControllerB player, EntranceTeleport door, GrabbableObject item)
    {
        return player != null && DoorTransferPolicy.Allowed(
            Arena.IsMode,
            !player.isPlayerDead && player.isPlayerControlled && !player.isGrabbingObjectAnimation && !player.inSpecialInteractAnimation,
            player.isInsideFactory,
            door != null && !door.isEntranceToBuilding,
            item != null && item.NetworkObject != null && item.NetworkObject.IsSpawned,
            item != null && player.isHoldingObject && item.isHeld && player.currentlyHeldObjectServer == item && item.playerHeldBy == player,
            door != null && door.entrancePoint != null ? Vector3.Distance(player.transform.position, door.entrancePoint.position) : float.PositiveInfinity);
    }

    /// <summary>
    /// Host handler for a client's request. Nothing happens outside the mode, on a non-host, during
    /// the ship phase or while the ship is leaving.
    /// </summary>
    public static void Request(ulong sender, string json)
    {
        if (!Arena.IsMode || Arena.Instance == null || !Arena.Instance.IsHost) return;
        var transfer = JsonUtility.FromJson<Transfer>(json);
        var round = StartOfRound.Instance;
        if (transfer == null || round == null || round.inShipPhase || round.shipIsLeaving || transfer.Player < 0 || transfer.Player >= round.allPlayerScripts.Length) return;
        var player = round.allPlayerScripts[transfer.Player];
        // The request is dropped unless the sender's client id equals the named player's
        // actualClientId and the item id is a spawned network object.
        if (player == null || player.actualClientId != sender || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(transfer.Item, out var networkObject)) return;
        var item = networkObject.GetComponent<GrabbableObject>();
        // The door id comes from the request, but the distance is measured again from the host's
        // own positions.
        var door = Nearest(player, transfer.Door);
        // A second request for the same item within two seconds is ignored. After that window a
        // new request is accepted.
        if (!Eligible(player, door, item) || (pending.TryGetValue(transfer.Item, out float expires) && Time.realtimeSinceStartup < expires)) return;
        pending[transfer.Item] = Time.realtimeSinceStartup + 2f;
        // The host overwrites any client-sent Position with a freshly allocated supply spot.
        transfer.Position = DirectDelivery.AllocateSupplyPosition(item.itemProperties.verticalOffset);
        Arena.Instance.Broadcast("door-transfer-approved", JsonUtility.ToJson(transfer));
    }

    /// <summary>
    /// Runs on each peer that receives the approval broadcast. The approval is stored before the
    /// local-player check, so the drop patch on this peer can find it whoever holds the item.
    /// </summary>
    public static void Receive(string json)
    {
        var transfer = JsonUtility.FromJson<Transfer>(json);
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (transfer != null)
        {
            approved[transfer.Item] = transfer;
            approvalTimes[transfer.Item] = Time.realtimeSinceStartup + 10f;
        }
        // Only the owning local player whose client id equals transfer.Player goes on to drop the
        // item.
        if (transfer == null || local == null || (long)local.playerClientId != transfer.Player || !local.IsOwner) return;
        var item = local.currentlyHeldObjectServer;
        // The item must still be the one held, and it must sit in an inventory slot or in the
        // item-only slot.
        if (item == null || item.NetworkObjectId != transfer.Item || !local.isHoldingObject || !item.isHeld || item.playerHeldBy != local || local.isPlayerDead || local.isGrabbingObjectAnimation ||
            (Array.IndexOf(local.ItemSlots, item) < 0 && local.ItemOnlySlot != item)) return;
        bool previousElevator = local.isInElevator, previousShip = local.isInHangarShipRoom;
        try
        {
            // Both flags are forced true only for this discard, so the drop counts as inside the
            // ship. The finally block restores them even if the discard throws.
            local.isInElevator = local.isInHangarShipRoom = true;
            item.transform.position = transfer.Position;
            local.DiscardHeldObject(true, null, transfer.Position);
        }
        finally
        {
            local.isInElevator = previousElevator; local.isInHangarShipRoom = previousShip;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SetObjectAsNoLongerHeld")]
    private static class SnapApprovedDrop
    {
        /// <summary>
        /// Uses up any approval for the dropped item, removing it even when stale or mismatched.
        /// The item is placed only when the approval is fresh, the player matches, both ship flags
        /// are set, and the target lies within 0.05 units of the approved position in
        /// elevator-local space. A target 0.1 units off leaves the drop as it is.
        /// </summary>
        private static void Prefix(PlayerControllerB __instance, GrabbableObject dropObject, bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, out bool __state)
        {
            __state = false;
            if (!Arena.IsMode || dropObject == null || dropObject.NetworkObject == null) return;
            ulong item = dropObject.NetworkObjectId;
            if (!approved.TryGetValue(item, out var transfer)) return;
            approved.Remove(item);
            bool fresh = approvalTimes.TryGetValue(item, out float expires) && Time.realtimeSinceStartup <= expires;
            if (!fresh || transfer.Player != (int)__instance.playerClientId || !droppedInElevator || !droppedInShipRoom ||
                Vector3.Distance(StartOfRound.Instance.elevatorTransform.InverseTransformPoint(transfer.Position), targetFloorPosition) > 0.05f) return;
            approvalTimes.Remove(item);
            dropObject.isInFactory = false;
            // Tells the Postfix that this drop was placed.
            __state = true;
            dropObject.transform.position = transfer.Position;
        }

        private static void Postfix(GrabbableObject dropObject, bool __state)
        {
            // Runs after the original method, so a placed drop ends with fallTime 1 whatever the
            // method set.
            if (__state) dropObject.fallTime = 1f;
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger")]
    private static class DoorPrompt
    {
        /// <summary>
        /// Acts only for the local player outside chat, terminal and special menus, and not in the
        /// ship phase. The Contains check stops the prompt from being appended again when the tip
        /// text persists.
        /// </summary>
        private static void Postfix(PlayerControllerB __instance)
        {
            var local = GameNetworkManager.Instance?.localPlayerController;
            if (!Arena.IsMode || local == null || local != __instance || local.isTypingChat || local.inTerminalMenu || local.inSpecialMenu || StartOfRound.Instance.inShipPhase) return;
            var door = Nearest(local);
            if (!Eligible(local, door, local.currentlyHeldObjectServer)) return;
            if (local.cursorTip != null && !local.cursorTip.text.Contains(Prompt))
                local.cursorTip.text += (local.cursorTip.text.Length > 0 ? "\n" : "") + Prompt;
            // T sends at most one request every half second. The host makes the real decision.
            if (Keyboard.current?.tKey.wasPressedThisFrame == true && Time.realtimeSinceStartup >= nextRequest)
            {
                nextRequest = Time.realtimeSinceStartup + .5f;
                Arena.Instance.NotifyHost("door-transfer-request", JsonUtility.ToJson(new Transfer {
                    Player = (int)local.playerClientId, Door = door.entranceId, Item = local.currentlyHeldObjectServer.NetworkObjectId }));
            }
        }
    }
}
