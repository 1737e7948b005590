using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace TheFinalQuota;

public sealed class KillOwnership
{
    private readonly Dictionary<ulong, ulong> deaths = new();

    public void Snapshot(ulong target, ulong owner) => deaths[target] = owner;

    /// <summary>
    /// While the target is alive, only its current owner is accepted. After death, only the owner
    /// snapshotted at death is accepted.
    /// </summary>
    public bool Accept(ulong target, ulong sender, bool live, ulong liveOwner)
        => live ? sender == liveOwner : deaths.TryGetValue(target, out ulong owner) && owner == sender;

    public void Clear() => deaths.Clear();
}
