using System;
using Unity.Netcode;
using UnityEngine;

namespace TheFinalQuota;

internal static class StarterInventory
{
    [Serializable] private sealed class Entry { public ulong Item; public int Slot; }
    [Serializable] private sealed class Packet { public int Player; public Entry[] Items; }

    /// <summary>
    /// The client owning the named player puts each spawned item into its slot and then selects
    /// slot 0. Example: items 41 in slot 0 and 42 in slot 1 fill the first two slots. Items not
    /// spawned here are skipped.
    /// </summary>
    public static void Receive(string json)
    {
        Packet packet;
        try { packet = JsonUtility.FromJson<Packet>(json); }
        catch (Exception error) { Plugin.Log.LogWarning("Invalid starter inventory: " + error.Message); return; }
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (packet?.Items == null || local == null || !local.IsOwner || (int)local.playerClientId != packet.Player ||
            NetworkManager.Singleton == null) return;
        foreach (var entry in packet.Items)
            if (entry != null && NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(entry.Item, out var item) && item != null)
                Recovery.EquipItem(local, item.GetComponentInChildren<GrabbableObject>(), entry.Slot);
        Recovery.SelectInventorySlot(local, 0);
    }
}
