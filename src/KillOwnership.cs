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

/// <summary>
/// Joins the game's enemy hits and deaths to Arena's kill credit. Every peer remembers the player
/// whose hit last damaged each enemy, with that player's life at the hit. At death the host
/// snapshots the owner and confirms the death, and the owner reports the killer. Example: player 1
/// on life 2 hits a crawler that then dies, so the owner reports (crawler, 1, 2). A death during an
/// environmental kill, or one the director names environmental, credits nobody.
/// </summary>
internal static class KillCredit
{
    private sealed class Hit { public PlayerControllerB Player; public int Life; }
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<EnemyAI, Hit> LastHits = new();

    /// <summary>
    /// The lasso man's own overrides are skipped by its prefixes, so its declared methods are
    /// hooked beside EnemyAI's.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> Targets(string name)
    {
        yield return AccessTools.Method(typeof(EnemyAI), name);
        yield return AccessTools.DeclaredMethod(typeof(LassoManAI), name);
    }

    [HarmonyPatch]
    private static class Hits
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods() => Targets(nameof(EnemyAI.HitEnemy));
        /// <summary>
        /// Runs first, before a prefix that may kill the enemy inside the same hit.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(EnemyAI __instance, int force, PlayerControllerB playerWhoHit)
        {
            if (Arena.Instance == null || playerWhoHit == null || force <= 0 || __instance.isEnemyDead) return;
            LastHits.AddOrUpdate(__instance, new Hit { Player = playerWhoHit, Life = Arena.Instance.LifeId((int)playerWhoHit.playerClientId) });
        }
    }

    [HarmonyPatch]
    private static class Deaths
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods() => Targets(nameof(EnemyAI.KillEnemy));
        private static void Postfix(EnemyAI __instance)
        {
            var arena = Arena.Instance;
            if (arena == null || !__instance.isEnemyDead) return;
            // The remembered hit is used up here, so one death is reported once.
            bool hit = LastHits.TryGetValue(__instance, out var last);
            LastHits.Remove(__instance);
            if (Director.EnvironmentalKillInProgress || Director.IsEnvironmentalDeath(__instance)) return;
            arena.SnapshotEnemyOwner(__instance);
            if (hit && __instance.IsOwner) arena.NotifyKill(__instance, last.Player, last.Life);
            arena.ConfirmDeath(__instance);
        }
    }
}
