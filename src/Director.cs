/*
 * Runs an arena-mode enemy director as Harmony patches on the game's round, enemy and network
 * classes. During floor generation the level's interior flows are narrowed to one, and the native
 * spawn paths are switched off. Every spawn that still reaches SpawnEnemyGameObject is admitted
 * only while the director's spawn flag or the bloom standby flag is set, or for a butler-bee
 * hatch. Tick first waits for every peer to confirm the same flow, seed and navmesh. The host then
 * clears the map, builds species catalogs and declares readiness. After that it rolls weighted
 * indoor and outdoor spawns under count and threat caps. Peers exchange JSON "director-" messages
 * through Arena, handled in Receive, to share run state, jester explosions and remains props; all
 * state is static and is cleared by Reset at each preparation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace TheFinalQuota;

// One host-owned indoor/outdoor enemy director. Indoor enemies are spawned by the host after
// every peer has confirmed the generated interior. Clients receive only synchronized enemy
// spawns, removals, and effects already derived by the host.
public static class Director
{
    /// <summary>
    /// Prefix narrows the level's interior flow list before GenerateNewFloor runs, and the
    /// Finalizer puts the saved array back whether generation succeeded or threw, so the level
    /// asset keeps its configured flows for later rounds.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
    private static class MansionGeneration
    {
        /// <summary>
        /// Carries the level and its saved flow array from Prefix to Finalizer through Harmony's
        /// __state argument.
        /// </summary>
        private sealed class GenerationState
        {
            public SelectableLevel Level;
            public IntWithRarity[] Original;
        }

        /// <summary>
        /// Returning true lets native generation run; false skips it, which happens only after Fail
        /// has recorded that no usable flow exists. __state stays null on every path that does not
        /// replace the flow list, so the Finalizer then restores nothing.
        /// </summary>
        private static bool Prefix(RoundManager __instance, out GenerationState __state)
        {
            __state = null;
            // Outside the mode, with no arena, or on a level that spawns no enemies or scrap,
            // generation runs untouched and no preparation starts.
            if (!Arena.IsMode || Arena.Instance == null || !__instance.currentLevel.spawnEnemiesAndScrap) return true;
            // This runs on every peer that generates the floor. Each one resets its state and
            // records the run id, seed and flow index it expects to confirm later.
            BeginPreparation(__instance);

            if (mansionId < 0)
            {
                Fail("Requested vanilla interior flow not found.");
                return false;
            }

            __state = new GenerationState
            {
                Level = __instance.currentLevel,
                Original = __instance.currentLevel.dungeonFlowTypes,
            };
            // The requested flow is forced only around native generation, so the
            // existing host->client networked dungeon-generation message uses the same mansion.
            __instance.currentLevel.dungeonFlowTypes = new[] { new IntWithRarity(mansionId, 100, null) };
            Plugin.Log.LogInfo($"Preparing TFQ interior (flow {mansionId}, seed {seed}, run {runId}) on this peer.");
            return true;
        }

        /// <summary>
        /// Returning the exception unchanged lets Harmony rethrow it as usual. Fail also marks
        /// preparation as failed, and on the host it broadcasts the failure and ends the run.
        /// </summary>
        private static Exception Finalizer(Exception __exception, GenerationState __state)
        {
            if (__state != null) __state.Level.dungeonFlowTypes = __state.Original;
            if (__exception != null && Arena.IsMode)
                Fail($"TFQ interior generation failed: {__exception.Message}");
            return __exception;
        }
    }

    /// <summary>
    /// Order matters. Reset wipes the previous run first, the host makes sure a round id exists
    /// before RunId is read, and only then is the preparing state broadcast with this run's flow
    /// and seed. preparationStarted also starts the 90-second timeout that Tick checks.
    /// </summary>
    private static void BeginPreparation(RoundManager round)
    {
        Reset();
        if (Arena.Instance.IsHost) Arena.Instance.EnsureRoundId();
        runId = Arena.Instance.RunId;
        seed = StartOfRound.Instance.randomMapSeed;
        mansionId = FindMansion(round);
        preparationStarted = Time.realtimeSinceStartup;
        preparing = true;
        if (Arena.Instance.IsHost) Send("director-preparing", StateMessage());
    }

    /// <summary>
    /// Company always uses flow index 0, and other moons ask MoonPolicy for one. The result is -1
    /// when the index is past the end of the round's flow table or its entry has no flow, which the
    /// generation prefix treats as a failure.
    /// </summary>
    private static int FindMansion(RoundManager round)
    {
        var flowIndex = Company ? 0 : MoonPolicy.Interior(round.currentLevel.PlanetName);
        return flowIndex < round.dungeonFlowTypes.Length
            && round.dungeonFlowTypes[flowIndex].dungeonFlow != null
            ? flowIndex
            : -1;
    }

    /// <summary>
    /// One prefix covers eight RoundManager methods: the native indoor, outside, daytime, weed,
    /// nest and vent spawning entry points. In the mode none of them run, so the director is the
    /// only source of new enemies.
    /// </summary>
    [HarmonyPatch]
    private static class SuppressNativeIndoorSpawning
    {
        private static IEnumerable<System.Reflection.MethodBase>
            TargetMethods()
        {
            yield return AccessTools.Method(typeof(RoundManager), nameof(RoundManager.BeginEnemySpawning));
            yield return AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnEnemiesOutside));
            yield return AccessTools.Method(
                typeof(RoundManager),
                nameof(RoundManager.SpawnDaytimeEnemiesOutside));
            yield return AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnWeedEnemies));
            yield return AccessTools.Method(
                typeof(RoundManager),
                nameof(RoundManager.SpawnNestObjectForOutsideEnemy));
            yield return AccessTools.Method(
                typeof(RoundManager),
                nameof(RoundManager.PlotOutEnemiesForNextHour));
            yield return AccessTools.Method(
                typeof(RoundManager),
                nameof(RoundManager.SpawnInsideEnemiesFromVentsIfReady));
            yield return AccessTools.Method(
                typeof(RoundManager),
                nameof(RoundManager.SpawnEnemyFromVent));
        }

        /// <summary>
        /// __originalMethod tells the shared prefix which target was hit. BeginEnemySpawning is the
        /// only target that leaves a trace: isSpawningEnemies is set to true before the method is
        /// skipped.
        /// </summary>
        private static bool Prefix(RoundManager __instance, System.Reflection.MethodBase __originalMethod)
        {
            if (!Arena.IsMode) return true;
            // Do not let original validation/counters execute. The queued-vent reset
            // below prevents a later call from consuming a suppressed spawn.
            ClearVentQueue(__instance);
            if (__originalMethod.Name == nameof(RoundManager.BeginEnemySpawning))
                __instance.isSpawningEnemies = true;
            return false;
        }
    }

    /// <summary>
    /// Empties the planned spawn-time list, rewinds its index to zero and marks every vent
    /// unoccupied. A later vent call therefore finds nothing queued to consume.
    /// </summary>
    private static void ClearVentQueue(RoundManager round)
    {
        round.enemySpawnTimes.Clear();
        round.currentEnemySpawnIndex = 0;
        if (round.allEnemyVents != null)
            foreach (var vent in round.allEnemyVents)
                if (vent != null) vent.occupied = false;
    }

    /// <summary>
    /// Last gate on every enemy spawn in the mode. A null enemyType falls back to the level's
    /// Enemies entry at enemyNumber; an out-of-range number leaves type null, which Excluded
    /// rejects. A spawn passes only when the type is neither excluded nor a ghost, one of three
    /// sources admits it (the director flag, the bloom standby flag, or a butler hatch), and on
    /// Company the position is indoors. A refusal returns a default reference, which TrySpawn and
    /// TrySpawnOutside treat as a failed spawn.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnEnemyGameObject))]
    private static class GuardEveryInternalSpawn
    {
        private static bool Prefix(
            RoundManager __instance,
            Vector3 spawnPosition,
            int enemyNumber,
            EnemyType enemyType,
            ref NetworkObjectReference __result)
        {
            if (!Arena.IsMode) return true;
            var type = enemyType;
            if (type == null && enemyNumber >= 0 && enemyNumber < __instance.currentLevel.Enemies.Count)
                type = __instance.currentLevel.Enemies[enemyNumber].enemyType;

            if (!Excluded(type) && !IsGhost(type) &&
                (directorSpawning || nativeBloomSpawning || LegitimateButlerBees(type, spawnPosition))
                && (!Company || IsCompanyIndoorPosition(spawnPosition))) return true;
            __result = default;
            return false;
        }
    }

    /// <summary>
    /// Guards the lower-level NetworkObject spawn on Company, catching enemies that never go
    /// through SpawnEnemyGameObject. An enemy object is destroyed before it spawns unless its class
    /// is allowed, one of the two spawn flags is set, and it stands indoors. Objects without an
    /// EnemyAI pass untouched.
    /// </summary>
    [HarmonyPatch(typeof(NetworkObject), "SpawnInternal")]
    private static class GuardCompanyDirectNetworkSpawns
    {
        private static bool Prefix(NetworkObject __instance)
        {
            if (!Company) return true;
            // The EnemyAI may sit on a child of the network object (inactive children included) or
            // on one of its parents, so both directions are searched.
            var enemy = __instance.GetComponentInChildren<EnemyAI>(true) ?? __instance.GetComponentInParent<EnemyAI>();
            if (enemy == null) return true;
            var allowed = CompanyPolicy.AllowedEnemy(enemy.GetType().Name)
                && (directorSpawning || nativeBloomSpawning)
                && IsCompanyIndoorPosition(enemy.transform.position);
            if (allowed) return true;
            RemoveCompanyEnemy(enemy);
            UnityEngine.Object.Destroy(enemy.gameObject);
            return false;
        }
    }

    // Outdoor types relocated indoors get a cloned, indoor-only type before Start caches outside
    // pathing. The completed instance is then validated against the interior.
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.Start))]
    private static class CompanyIndoorHabitat
    {
        /// <summary>
        /// Priority.First runs this prefix ahead of the other EnemyAI.Start prefixes, including
        /// StartWithoutPreplacedNest. That patch then sees the clone, whose nest flag is already
        /// false, and leaves it alone.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(EnemyAI __instance)
        {
            // The habitat applies on Company to every enemy, and elsewhere only to bush wolves,
            // and to dogs on moons where MoonPolicy.IndoorDog holds. The same condition is
            // repeated in the Postfix and in KeepCompanyEnemiesInside.
            if (!Arena.IsMode || __instance.enemyType == null || (!Company && !(__instance is BushWolfEnemy)
                && (!(__instance is MouthDogAI) || !MoonPolicy.IndoorDog(Moon)))) return;
            var original = __instance.enemyType;
            // A type that is already indoor-only keeps its shared asset and gets no clone.
            if (!original.isOutsideEnemy && !original.isDaytimeEnemy && !original.requireNestObjectsToSpawn)
                return;

            // Cloning gives this one instance indoor flags without touching the shared EnemyType
            // that other spawns of the species use. The clone is keyed by instance id so
            // ReleaseCompanyHabitat can destroy it together with the enemy.
            var clone = UnityEngine.Object.Instantiate(original);
            clone.isOutsideEnemy = clone.isDaytimeEnemy = clone.requireNestObjectsToSpawn = false;
            clone.spawnFromWeeds = false;
            CompanyHabitatTypes[__instance.GetInstanceID()] = clone;
            __instance.enemyType = clone;
        }

        /// <summary>
        /// After Start, an enemy of a class Company does not allow, or one standing away from the
        /// interior nodes, is retired. A survivor is marked inside; that call passes outside=false,
        /// so KeepCompanyEnemiesInside lets it through.
        /// </summary>
        private static void Postfix(EnemyAI __instance)
        {
            if (!Arena.IsMode || (!Company && !(__instance is BushWolfEnemy)
                && (!(__instance is MouthDogAI) || !MoonPolicy.IndoorDog(Moon)))) return;
            if ((Company && !CompanyPolicy.AllowedEnemy(__instance.GetType().Name))
                || !IsCompanyIndoorPosition(__instance.transform.position))
            {
                RemoveCompanyEnemy(__instance);
                return;
            }
            __instance.SetEnemyOutside(false);
        }
    }

    /// <summary>
    /// A missing key means the enemy kept its shared type and there is nothing to destroy.
    /// Otherwise the clone is dropped from the map and destroyed, so clones do not build up over a
    /// run.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.OnDestroy))]
    private static class ReleaseCompanyHabitat
    {
        private static void Postfix(EnemyAI __instance)
        {
            var key = __instance.GetInstanceID();
            if (!CompanyHabitatTypes.TryGetValue(key, out var clone)) return;
            CompanyHabitatTypes.Remove(key);
            if (clone != null) UnityEngine.Object.Destroy(clone);
        }
    }

    // Relocated indoor enemies must never switch to outside; such an enemy is retired instead.
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetEnemyOutside))]
    private static class KeepCompanyEnemiesInside
    {
        /// <summary>
        /// Any request to put a habitat enemy outside, including one from its own AI, retires the
        /// enemy instead. Calls with outside=false always pass.
        /// </summary>
        private static bool Prefix(EnemyAI __instance, bool outside)
        {
            if (!Arena.IsMode || !outside || (!Company && !(__instance is BushWolfEnemy)
                && (!(__instance is MouthDogAI) || !MoonPolicy.IndoorDog(Moon)))) return true;
            RemoveCompanyEnemy(__instance);
            return false;
        }
    }

    // The bush wolf needs an indoor weed patch at its spawn position.
    [HarmonyPatch(typeof(BushWolfEnemy), nameof(BushWolfEnemy.Start))]
    private static class CompanyBushHabitat
    {
        /// <summary>
        /// The indoor weed patch is built before the wolf's own Start runs. PrepareCompanyMold
        /// returns true at once when a patch already exists, so later wolves reuse the first patch.
        /// </summary>
        private static bool Prefix(BushWolfEnemy __instance)
        {
            if (!Arena.IsMode || PrepareCompanyMold(__instance.transform.position)) return true;
            // Never leave Start incomplete with an unmanaged fox.
            RemoveCompanyEnemy(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(MoldSpreadManager), nameof(MoldSpreadManager.GetBiggestWeedPatch))]
    private static class KeepIndoorFoxPatch
    {
        /// <summary>
        /// Replaces both positions that GetBiggestWeedPatch computed with the prepared patch
        /// center, so the wolf's hiding and attack points stay indoors. During the call inside
        /// BuildCompanyMold the flag is still false, which is why that method assigns the two
        /// positions itself.
        /// </summary>
        private static void Postfix(MoldSpreadManager __instance)
        {
            if (!Arena.IsMode || !companyMoldPrepared) return;
            __instance.mostHiddenPosition = __instance.aggressivePosition = companyMoldCenter;
        }
    }

    [HarmonyPatch(typeof(MoldSpreadManager), nameof(MoldSpreadManager.GenerateMold))]
    private static class NoCompanyExteriorMold
    {
        /// <summary>
        /// On Company native mold generation never runs, so the only weed patch is the one
        /// BuildCompanyMold plants.
        /// </summary>
        private static bool Prefix() => !Company;
    }

    // Never roll the native weed-enemy pool for Company.
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnRandomWeedEnemy))]
    private static class NoCompanyExteriorWeedEnemies
    {
        /// <summary>
        /// Sets the result to false, reporting that no weed enemy was spawned, and skips the
        /// method.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!Company) return true;
            __result = false;
            return false;
        }
    }

    // Cure every infected player who is outside the facility, and hold burst meters just below
    // bursting while no bloom can be admitted.
    [HarmonyPatch(typeof(CadaverGrowthAI), "ProgressPlayerInfections")]
    private static class CompanyExteriorCure
    {
        /// <summary>
        /// Players are matched to infection entries by array index, stopping at the shorter array.
        /// After the cures, if shared admission would refuse one more indoor enemy, each remaining
        /// infection's meter is clamped. For example, a meter at 1.2 becomes 0.99, while one at 0.5
        /// is left as it is.
        /// </summary>
        private static void Prefix(CadaverGrowthAI __instance)
        {
            if (!Arena.IsMode || __instance.playerInfections == null) return;
            var players = StartOfRound.Instance.allPlayerScripts;
            for (var i = 0; i < __instance.playerInfections.Length && i < players.Length; i++)
                if (__instance.playerInfections[i].infected && players[i] != null && !players[i].isInsideFactory)
                    __instance.CurePlayer(i);
            if (CanActivateCompanyBloom()) return;
            foreach (var infection in __instance.playerInfections)
                if (infection.infected) infection.burstMeter = Math.Min(infection.burstMeter, .99f);
        }
    }

    [HarmonyPatch(typeof(CadaverBloomAI), nameof(CadaverBloomAI.BurstForth))]
    private static class CompanyIndoorBloom
    {
        private static bool Prefix(CadaverBloomAI __instance, PlayerControllerB player,
            Vector3 burstPosition)
        {
            if (!Arena.IsMode) return true;
            // Bursts happen only for a player inside the facility at an indoor position.
            if (player == null || !player.isInsideFactory ||
                !IsCompanyIndoorPosition(burstPosition)) return false;
            // An instance that has already burst passes without a new admission check. A fresh
            // burst must fit within the shared indoor count cap and the danger cap.
            if (__instance.hasBurst || CanActivateCompanyBloom()) return true;
            return false;
        }
    }

    // If the host later leaves the facility, the native enemy does not teleport to the ship.
    [HarmonyPatch(typeof(CadaverBloomAI), "ShipTeleportEnemy")]
    private static class NoCompanyBloomShipTeleport
    {
        /// <summary>
        /// Ship teleporting of the bloom is skipped on every moon in the mode, not only on Company.
        /// </summary>
        private static bool Prefix() => !Arena.IsMode;
    }

    // The Company desk never attacks in this mode; guard every native entry, including the RPCs.
    [HarmonyPatch]
    private static class PeacefulCompanyCounter
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var name in new[] {
                nameof(DepositItemsDesk.Attack), nameof(DepositItemsDesk.AttackPlayersServerRpc),
                nameof(DepositItemsDesk.AttackPlayersClientRpc),
                nameof(DepositItemsDesk.CheckAnimationGrabPlayerServerRpc),
                nameof(DepositItemsDesk.ConfirmAnimationGrabPlayerClientRpc) })
                yield return AccessTools.Method(typeof(DepositItemsDesk), name);
        }

        /// <summary>
        /// The desk methods run normally on other moons; only on Company are all five skipped.
        /// </summary>
        private static bool Prefix() => !Company;
    }

    [HarmonyPatch(typeof(CadaverGrowthAI), nameof(CadaverGrowthAI.CreateBloomEnemyOnStandby))]
    private static class CompanyBloomStandby
    {
        /// <summary>
        /// In the mode the native standby method never runs; this prefix always returns false and
        /// may spawn in its place. It spawns only on the server, after the director is Ready, when
        /// bloomEnemies has at least one empty slot, a bloom type is set, and the growth stands
        /// indoors.
        /// </summary>
        private static bool Prefix(CadaverGrowthAI __instance)
        {
            if (!Arena.IsMode) return true;
            if (!__instance.IsServer || !Director.Ready || __instance.bloomEnemies == null ||
                !__instance.bloomEnemies.Any(enemy => enemy == null) ||
                __instance.bloomEnemyType == null || !IsCompanyIndoorPosition(__instance.transform.position))
                return false;

            // Spawn at most one living bloom per native bloom slot.
            var activeNativeBlooms = RoundManager.Instance.SpawnedEnemies.OfType<CadaverBloomAI>().Count(enemy => enemy != null && !enemy.isEnemyDead);
            // Counts living blooms across the whole round, not just this growth's, against this
            // growth's slot count. For example, with two slots and two living blooms anywhere,
            // nothing spawns.
            if (activeNativeBlooms >= __instance.bloomEnemies.Length) return false;

            try
            {
                // The flag admits this spawn through GuardEveryInternalSpawn and, on Company,
                // through the network spawn guard. The finally clears it even if the spawn throws.
                nativeBloomSpawning = true;
                RoundManager.Instance.SpawnEnemyGameObject(
                    __instance.transform.position, 0f, -1, __instance.bloomEnemyType);
            }
            finally { nativeBloomSpawning = false; }
            return false;
        }
    }

    // Bound tile capacity and growth interval. On vegetation moons the owner pre-grows its tiles
    // and the host broadcasts up to two infested remains positions.
    [HarmonyPatch(typeof(CadaverGrowthAI), nameof(CadaverGrowthAI.Start))]
    private static class BoundedCompanyGrowth
    {
        /// <summary>
        /// Sets a cap of 16 tiles and a 6-second growth interval on every moon in the mode, before
        /// Start reads them.
        /// </summary>
        private static void Prefix(CadaverGrowthAI __instance)
        {
            if (Arena.IsMode) { __instance.TileCapacity = 16; __instance.GrowthInterval = 6f; }
        }

        /// <summary>
        /// On vegetation moons the owner runs eight growth passes at a chance of 100, and each pass
        /// goes through the tile bounds patched below. The finally restores the saved chance on
        /// every path, including the early return on non-hosts.
        /// </summary>
        private static void Postfix(CadaverGrowthAI __instance)
        {
            if (!Arena.IsMode || !MoonPolicy.Vegetation(Moon) ||
                !__instance.IsOwner || __instance.GrowthTiles.Count == 0) return;
            var vanilla = __instance.GrowthChancePerInterval;
            try
            {
                __instance.GrowthChancePerInterval = 100f;
                for (var i = 0; i < 8; i++) __instance.GrowInTiles();
                // Only the host announces remains. Receive builds a prop at each announced
                // position on every peer that is also on a vegetation moon. SelectMany walks tiles
                // in order, so the props go at the first plant positions of the earliest tiles.
                if (!Arena.Instance.IsHost) return;
                foreach (var position in __instance.GrowthTiles.SelectMany(tile => tile.plantPositions).Take(2))
                    Send("director-corpse", new Message { runId = Arena.Instance.RunId, position = position });
            }
            finally { __instance.GrowthChancePerInterval = vanilla; }
        }
    }

    [HarmonyPatch(typeof(CadaverGrowthAI), nameof(CadaverGrowthAI.GrowInTiles))]
    private static class BoundedCompanyPlantTiles
    {
        /// <summary>
        /// Prefix and Postfix work as a pair: tiles frozen here are listed in __state and unfrozen
        /// after the call, so each call lets at most one tile spread. For example, with tiles A (7
        /// plants), B (7) and C (3), only A may spread; afterwards B and C are free again. Once the
        /// tile count reaches six, every tile stays frozen for good.
        /// </summary>
        private static void Prefix(CadaverGrowthAI __instance, out List<TileWithGrowth> __state)
        {
            __state = null;
            if (!Arena.IsMode) return;
            // At six tiles every tile stops spreading for good.
            if (__instance.GrowthTiles.Count >= 6)
            {
                foreach (var tile in __instance.GrowthTiles) tile.cannotSpread = true;
                return;
            }
            // Otherwise only the first full tile (seven plants) may spread during this call.
            var spreading = __instance.GrowthTiles.FirstOrDefault(
                tile => !tile.cannotSpread && !tile.eradicated && tile.plantsInTile >= 7);
            if (spreading == null) return;
            // Tiles that were already frozen before the call are left out of __state, so the
            // Postfix never unfreezes them.
            __state = __instance.GrowthTiles.Where(tile => tile != spreading && !tile.cannotSpread).ToList();
            foreach (var tile in __state) tile.cannotSpread = true;
        }

        private static void Postfix(CadaverGrowthAI __instance,
            List<TileWithGrowth> __state)
        {
            if (__state == null) return;
            if (__instance.GrowthTiles.Count >= 6)
            {
                foreach (var tile in __instance.GrowthTiles) tile.cannotSpread = true;
                return;
            }
            foreach (var tile in __state) tile.cannotSpread = false;
        }
    }

    [HarmonyPatch(typeof(CadaverGrowthAI), nameof(CadaverGrowthAI.InfectPlayer))]
    private static class CompanyIndoorInfection
    {
        /// <summary>
        /// In the mode, infection goes ahead only for a non-null player inside the facility.
        /// Outside the mode the method always runs.
        /// </summary>
        private static bool Prefix(PlayerControllerB playerScript)
            => !Arena.IsMode || (playerScript != null && playerScript.isInsideFactory);
    }

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.Start))]
    private static class StartWithoutPreplacedNest
    {
        /// <summary>
        /// For an outdoor type that needs nest objects, the shared type's flag is cleared only
        /// while Start runs; __state records that it was cleared. Because the flag lives on the
        /// shared asset, it is false for every instance of that type during this Start. The
        /// Finalizer restores it even when Start throws.
        /// </summary>
        private static void Prefix(EnemyAI __instance, out bool __state)
        {
            __state = false;
            var type = __instance.enemyType;
            if (!Arena.IsMode || type == null || !type.isOutsideEnemy || !type.requireNestObjectsToSpawn) return;

            __state = true;
            type.requireNestObjectsToSpawn = false;
        }

        private static Exception Finalizer(EnemyAI __instance, bool __state, Exception __exception)
        {
            if (__state && __instance.enemyType != null)
                __instance.enemyType.requireNestObjectsToSpawn = true;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.Start))]
    private static class RemoveUnexpectedGhost
    {
        /// <summary>
        /// Host-side backstop after Start: a ghost or excluded type that got past the spawn guards
        /// is despawned if its network object is spawned.
        /// </summary>
        private static void Postfix(EnemyAI __instance)
        {
            if (Arena.IsMode && Arena.Instance.IsHost &&
                (IsGhost(__instance.enemyType) || Excluded(__instance.enemyType)) &&
                __instance.NetworkObject != null && __instance.NetworkObject.IsSpawned)
                RoundManager.Instance.DespawnEnemyOnServer(__instance.NetworkObject);
        }
    }

    /// <summary>
    /// In the mode a dead jester skips Update entirely. At behaviour index 1 its far audio stops
    /// looping, and once its pop-up timer has run out and it is not stunned, an explosion is
    /// requested while Update still runs. Any frame at index 2 requests an explosion and skips
    /// Update.
    /// </summary>
    [HarmonyPatch(typeof(JesterAI), "Update")]
    private static class JesterWindup
    {
        private static bool Prefix(JesterAI __instance)
        {
            if (!Arena.IsMode) return true;
            if (__instance.isEnemyDead) return false;
            if (__instance.currentBehaviourStateIndex == 1 && __instance.farAudio != null)
                __instance.farAudio.loop = false;
            if (__instance.currentBehaviourStateIndex == 2)
            {
                RequestExplosion(__instance);
                return false;
            }
            if (__instance.currentBehaviourStateIndex == 1 && __instance.popUpTimer <= 0f &&
                __instance.stunNormalizedTimer <= 0f)
                RequestExplosion(__instance);
            return true;
        }
    }

    [HarmonyPatch]
    private static class NoJesterChase
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.SwitchToBehaviourState));
            yield return AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.SwitchToBehaviourStateOnLocalClient));
            yield return AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.SwitchToBehaviourServerRpc));
            yield return AccessTools.Method(typeof(EnemyAI), nameof(EnemyAI.SwitchToBehaviourClientRpc));
        }

        /// <summary>
        /// Every switch of a jester to behaviour index 2, whether local, by server RPC or by client
        /// RPC, is dropped and turned into an explosion request. This way the explosion replaces
        /// that state.
        /// </summary>
        private static bool Prefix(EnemyAI __instance, int stateIndex)
        {
            if (Arena.IsMode && stateIndex == 2 && __instance is JesterAI jester)
            {
                RequestExplosion(jester);
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch]
    private static class NoJesterGrab
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(JesterAI), nameof(JesterAI.OnCollideWithPlayer));
            yield return AccessTools.Method(typeof(JesterAI), nameof(JesterAI.KillPlayerServerRpc));
            yield return AccessTools.Method(typeof(JesterAI), nameof(JesterAI.KillPlayerClientRpc));
        }
        /// <summary>
        /// Skips the jester's player collision and both kill RPCs throughout the mode, so its only
        /// harm is the blast in Explode.
        /// </summary>
        private static bool Prefix() => !Arena.IsMode;
    }

    /// <summary>
    /// On the host, nothing happens while the pop-up timer still runs or the far audio is already
    /// playing the pop theme; otherwise the jester explodes at once. A client sends a request only
    /// for a jester it owns. RequestedJesters limits that to one request per jester per run, and
    /// the host re-checks ownership, behaviour index 1 and the timer in Receive before calling back
    /// in here.
    /// </summary>
    private static void RequestExplosion(JesterAI jester)
    {
        if (jester.NetworkObject == null || !jester.NetworkObject.IsSpawned) return;
        var id = jester.NetworkObjectId;
        if (Arena.Instance.IsHost)
        {
            if (jester.popUpTimer > 0f ||
                (jester.farAudio != null && jester.farAudio.isPlaying &&
                    jester.farAudio.clip == jester.popGoesTheWeaselTheme)) return;
            Explode(jester);
            return;
        }

        // HashSet.Add returns false for an id already requested, which ends the call.
        if (!jester.IsOwner || !RequestedJesters.Add(id)) return;
        Arena.Instance.NotifyHost("director-jester-pop", JsonUtility.ToJson(new Message
        {
            runId = Arena.Instance.RunId,
            enemyId = id,
            clientId = NetworkManager.Singleton.LocalClientId,
        }));
    }

    /// <summary>
    /// ExplodedJesters stops the same jester from exploding twice, including one already marked
    /// when another blast killed it. Both the blast center and each target are raised 0.8 units. A
    /// player takes DirectorBalance.ExplosionDamage for that distance and is skipped when the value
    /// is zero or below, or when geometry blocks the line.
    /// </summary>
    private static void Explode(JesterAI jester)
    {
        if (!Arena.Instance.IsHost || !ExplodedJesters.Add(jester.NetworkObjectId)) return;
        var center = jester.transform.position + Vector3.up * .8f;
        var ids = new List<int>();
        var damages = new List<int>();
        // Damage every unprotected player in range with a clear line from the blast.
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead ||
                Recovery.Protected(player)) continue;
            var target = player.transform.position + Vector3.up * .8f;
            var damage = DirectorBalance.ExplosionDamage(Vector3.Distance(center, target));
            if (damage <= 0 || Physics.Linecast(
                center, target, StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                QueryTriggerInteraction.Ignore)) continue;
            // playerIds and damages are parallel arrays: damages[i] belongs to playerIds[i].
            ids.Add((int)player.playerClientId);
            damages.Add(damage);
        }
        // Any other living, spawned enemy within 8 units of the center and in clear line of sight
        // is listed, whatever its type, so each peer can kill it in ApplyExplosion.
        var nearbyEnvironmentalEnemies = RoundManager.Instance.SpawnedEnemies
            .Where(enemy => enemy != null && enemy != jester && !enemy.isEnemyDead &&
                enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned &&
                Vector3.Distance(center, enemy.transform.position + Vector3.up * .8f) <= 8f &&
                !Physics.Linecast(center, enemy.transform.position + Vector3.up * .8f,
                    StartOfRound.Instance.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore))
            .Select(enemy => enemy.NetworkObjectId)
            .ToArray();
        // The jester is recorded as an environmental death, marked dead and stopped at once on the
        // host. It is broadcast, and its network object is despawned after DespawnEnemy's default
        // 0.25-second delay.
        EnvironmentalDeaths.Add(jester.NetworkObjectId);
        jester.isEnemyDead = true;
        if (jester.agent != null && jester.agent.enabled) jester.agent.speed = 0f;
        Send("director-explosion", new Message
        {
            runId = Arena.Instance.RunId,
            enemyId = jester.NetworkObjectId,
            position = center,
            playerIds = ids.ToArray(),
            damages = damages.ToArray(),
            environmentalEnemies = nearbyEnvironmentalEnemies,
        });
        Arena.Instance.StartCoroutine(DespawnEnemy(jester.NetworkObject));
    }

    /// <summary>
    /// Waits in real time, so the game's time scale does not stretch the delay. The object may have
    /// gone in the meantime, so it is checked again before the despawn.
    /// </summary>
    private static IEnumerator DespawnEnemy(NetworkObject obj, float delay = .25f)
    {
        yield return new WaitForSecondsRealtime(delay);
        if (obj != null && obj.IsSpawned && RoundManager.Instance != null)
            RoundManager.Instance.DespawnEnemyOnServer(obj);
    }

    /// <summary>
    /// Runs on every peer that receives an explosion. AppliedExplosions makes it act only once per
    /// jester id.
    /// </summary>
    private static void ApplyExplosion(Message message)
    {
        if (!AppliedExplosions.Add(message.enemyId)) return;
        foreach (var id in message.environmentalEnemies ?? Array.Empty<ulong>())
        {
            // The id is recorded before the lookup. An enemy that was already handled, or is not
            // spawned on this peer, is skipped and never killed twice by later blasts.
            if (!EnvironmentalDeaths.Add(id) || NetworkManager.Singleton == null ||
                !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var networkObject))
                continue;
            var nearby = networkObject.GetComponent<EnemyAI>();
            if (nearby == null || nearby.isEnemyDead) continue;
            try
            {
                // EnvironmentalKillInProgress is public and true only while this kill runs; the
                // outer finally clears it even if KillEnemy throws.
                EnvironmentalKillInProgress = true;
                if (nearby is JesterAI) ExplodedJesters.Add(id);
                // Kill through a temporary killable copy of the type and restore the shared
                // type afterwards.
                var exactType = nearby.enemyType;
                // KillEnemy runs against a temporary copy with canDie set, so even a species whose
                // type cannot die is killed. The shared type goes back in the inner finally and
                // the copy is destroyed. Only the host schedules the despawn, with a per-class
                // delay from MoonPolicy.
                var deathType = UnityEngine.Object.Instantiate(exactType);
                deathType.canDie = true;
                nearby.enemyType = deathType;
                try
                {
                    nearby.KillEnemy(false);
                    nearby.isEnemyDead = true;
                }
                finally
                {
                    nearby.enemyType = exactType;
                    UnityEngine.Object.Destroy(deathType);
                }
                if (Arena.Instance.IsHost)
                    Arena.Instance.StartCoroutine(DespawnEnemy(networkObject,
                        MoonPolicy.EnvironmentalDespawnDelay(nearby.GetType().Name)));
            }
            finally { EnvironmentalKillInProgress = false; }
        }
        // The exploding jester is marked dead and both of its audio sources are stopped on each
        // peer where it still exists.
        if (TryJester(message.enemyId, out var jester))
        {
            jester.isEnemyDead = true;
            if (jester.farAudio != null) jester.farAudio.Stop();
            if (jester.creatureVoice != null) jester.creatureVoice.Stop();
        }

        // Each peer spawns its own copy of the native explosion prefab at the broadcast center,
        // pointed by a -90° X rotation, and destroys it after 8 seconds.
        var start = StartOfRound.Instance;
        if (start.explosionPrefab != null)
        {
            var explosion = UnityEngine.Object.Instantiate(
                start.explosionPrefab, message.position, Quaternion.Euler(-90f, 0f, 0));
            explosion.SetActive(true);
            UnityEngine.Object.Destroy(explosion, 8f);
        }

        // Damage is applied only by the peer that owns the local player, and nothing happens to a
        // dead or protected player. The push is 25 units away from the center. An entry of 200 or
        // more kills with the Blast cause; a smaller one, say 60, deals 60 damage with the push.
        // The loop stops at the first match or at the end of the shorter array.
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (local == null || !local.IsOwner || local.isPlayerDead || Recovery.Protected(local)) return;
        for (var index = 0; index < message.playerIds.Length && index < message.damages.Length; index++)
        {
            if (message.playerIds[index] != (int)local.playerClientId) continue;
            var push = (local.transform.position - message.position).normalized * 25f;
            if (message.damages[index] >= 200)
                local.KillPlayer(push, true, CauseOfDeath.Blast);
            else
                local.DamagePlayer(message.damages[index], true, true, CauseOfDeath.Blast, 0, false, push);
            return;
        }
    }

    /// <summary>
    /// Never on Company, and only for types whose prefab has ButlerBeesEnemyAI. A spawn is admitted
    /// when a dead butler lies within 1 unit of the spawn position and has not hatched before. Add
    /// records the hatch, so a second bee spawn at the same body is refused.
    /// </summary>
    private static bool LegitimateButlerBees(EnemyType type, Vector3 position)
    {
        if (Company || type?.enemyPrefab?.GetComponent<ButlerBeesEnemyAI>() == null) return false;
        // Bees are allowed once per dead butler whose body lies at the spawn position.
        var maid = RoundManager.Instance.SpawnedEnemies.OfType<ButlerEnemyAI>()
            .FirstOrDefault(b => b != null && b.isEnemyDead && b.NetworkObject != null
                && !HatchedButlers.Contains(b.NetworkObjectId)
                && Vector3.Distance(b.transform.position, position) < 1f);
        return maid != null && HatchedButlers.Add(maid.NetworkObjectId);
    }

    /// <summary>
    /// Copies the first entry of playerRagdolls and does nothing when that list is missing, empty
    /// or starts with null. The 85° pitch lays the body down. The yaw comes from the seed and the x
    /// coordinate, so peers with the same seed get the same rotation, while props at different x
    /// values face different ways. The flowers come from the first CadaverGrowthAI found, if any.
    /// </summary>
    private static void CreateInfestedCorpse(Vector3 position)
    {
        var start = StartOfRound.Instance;
        if (start?.playerRagdolls == null || start.playerRagdolls.Count == 0 ||
            start.playerRagdolls[0] == null) return;
        // A purely visual remains prop with its flowers and no behaviours, physics or colliders.
        var corpse = UnityEngine.Object.Instantiate(start.playerRagdolls[0],
            position + Vector3.up * .25f, Quaternion.Euler(85f, (seed % 360 + position.x * 17f) % 360f, 0f),
            RoundManager.Instance.mapPropsContainer.transform);
        corpse.name = "TFQ native infested remains";
        foreach (var behaviour in corpse.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
        foreach (var body in corpse.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
        foreach (var col in corpse.GetComponentsInChildren<Collider>(true)) col.enabled = false;
        var cadaver = UnityEngine.Object.FindObjectOfType<CadaverGrowthAI>();
        if (cadaver?.backFlowersPrefab != null)
            UnityEngine.Object.Instantiate(cadaver.backFlowersPrefab, position + Vector3.up * .4f,
                Quaternion.identity, corpse.transform);
    }

    /// <summary>
    /// Serialises with JsonUtility and broadcasts through Arena; the kind string picks the branch
    /// in Receive.
    /// </summary>
    private static void Send(string kind, Message message) =>
        Arena.Instance.Broadcast(kind, JsonUtility.ToJson(message));

    /// <summary>
    /// Returns the director to an unprepared state by clearing its flags, sets, catalogs, counters
    /// and mold data. Run id, flow and seed are not touched here; BeginPreparation assigns them
    /// right after. Habitat clones are left to ReleaseCompanyHabitat.
    /// </summary>
    public static void Reset()
    {
        Ready = false;
        vegetationPrepared = artificeRunStarted = false;
        EnvironmentalKillInProgress = false;
        EnvironmentalDeaths.Clear();
        HatchedButlers.Clear();
        Threat = 0;
        sawRunning = localConfirmed = hostReady = directorSpawning = failed = preparing = false;
        firstNutcracker = 0;
        outdoorStarted = cleanedInitial = hasNutcracker = false;
        outdoorOpening = 0;
        nextOutside = 0;
        SeenKinds.Clear();
        OutsideCatalog.Clear();
        ConfirmedPeers.Clear();
        WarnedJesters.Clear();
        ExplodedJesters.Clear();
        AppliedExplosions.Clear();
        RequestedJesters.Clear();
        IndoorEntrances.Clear();
        Catalog.Clear();
        nativeBloomSpawning = false;
        companyMoldPrepared = false;
        hasCompanyJester = false;
        companyMoldCenter = default;
    }

    /// <summary>
    /// Advances the director by one step per call. Until Ready, it enforces the timeout, waits for
    /// generation and a baked navmesh, and confirms local geometry. On the host it also cleans the
    /// map, builds catalogs, re-broadcasts preparation every 2 seconds, and declares ready once all
    /// connected clients have acknowledged. After Ready, the host runs the Company cleanup and the
    /// outdoor and indoor directors at most once per second.
    /// </summary>
    public static void Tick()
    {
        var arena = Arena.Instance;
        var round = RoundManager.Instance;
        // Fail sets failed, so after a failure every call returns here until Reset clears it.
        if (!Arena.IsMode || arena == null || round == null || !preparing || failed) return;
        var now = Time.realtimeSinceStartup;

        // Every peer confirms its own geometry/navmesh; only the host spawns.
        if (StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving) return;
        // For example, preparation begun at 100 seconds of real time fails on the first tick after
        // 190 seconds if the peer is still not Ready.
        if (!Ready && now - preparationStarted > PreparationTimeout)
        { Fail("Interior preparation or peer confirmation timed out."); return; }
        if (!round.dungeonCompletedGenerating || !round.bakedNavMesh || round.dungeonIsGenerating) return;

        // A client becomes Ready only when it has both confirmed its own geometry and received
        // director-ready. Receive covers the case where the ready message arrives first.
        if (!arena.IsHost)
        {
            ConfirmLocalGeometry();
            if (hostReady && localConfirmed) Ready = true;
            return;
        }
        if (!round.dungeonFinishedGeneratingForAllPlayers || StartOfRound.Instance.newGameIsLoading) return;

        if (!Ready)
        {
            // cleanedInitial makes this block run once per preparation. Entrances are gathered
            // here because TrySafePosition fails while IndoorEntrances is empty.
            if (!cleanedInitial)
            {
                // Start from an empty map: despawn everything native generation produced.
                foreach (var enemy in round.SpawnedEnemies.ToArray())
                    if (enemy != null && enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned)
                        round.DespawnEnemyOnServer(enemy.NetworkObject);
                cleanedInitial = true;
                BuildCatalog();
                RefreshEntrances();
                round.GetOutsideAINodes(true);
            }
            ConfirmLocalGeometry();
            if (now >= nextBroadcast)
            {
                nextBroadcast = now + 2;
                Send("director-preparing", StateMessage());
            }
            var manager = NetworkManager.Singleton;
            // The host's own id is added by ConfirmLocalGeometry; every other connected id must
            // have arrived as a director-ack.
            if (localConfirmed && manager != null &&
                manager.ConnectedClientsIds.All(id => ConfirmedPeers.Contains(id)))
            {
                Ready = hostReady = true;
                nextCheck = 0; nextSpawn = 0;
                Send("director-ready", StateMessage());
                // On vegetation moons one growth is spawned the moment the host is ready. If that
                // spawn fails, vegetationPrepared stays false and the indoor loop retries it
                // first.
                if (MoonPolicy.Vegetation(Moon))
                    if (Catalog.TryGetValue("CadaverGrowthAI", out var cadaver)
                        && TrySpawn(cadaver, out _))
                    { vegetationPrepared = true; SeenKinds.Add("CadaverGrowthAI"); }
                Plugin.Log.LogInfo($"TFQ interior ready with no roaming starting monsters; flow={mansionId} indoor species={Catalog.Count} outdoor species={OutsideCatalog.Count}");
            }
            return;
        }

        // After Ready, the rest of the method runs at most once per second of real time.
        if (now < nextCheck) return;
        nextCheck = now + 1;
        if (Company) EnforceCompanyPopulation();

        // Artifice runs only the outdoor director, once the ship has landed and the run is going.
        if (Artifice)
        {
            if (!artificeRunStarted && StartOfRound.Instance.shipHasLanded)
            {
                arena.BeginOutdoorRun();
                // The flag turns true once BeginOutdoorRun has left the arena running or with an
                // entry; otherwise the start is tried again next second.
                artificeRunStarted = arena.Running || arena.HadEntry;
            }
            if (!(artificeRunStarted && arena.Running)) return;
        }
        // TickOutside runs on every moon but returns at once on Company. Artifice stops after it
        // because it has no indoor director.
        TickOutside(now);
        if (Artifice) return;
        if (!arena.Running) return;
        // The indoor clock starts on the first tick with the arena running. Setting nextSpawn to 2
        // puts the first indoor roll two seconds later.
        if (!sawRunning)
        {
            sawRunning = true;
            indoorStartedAt = now;
            nextSpawn = 2;
        }

        var alive = CurrentEnemies();
        Threat = alive.Sum(EnemyCost);
        var elapsed = now - indoorStartedAt;
        if (elapsed >= nextSpawn)
        {
            // The next roll comes after 40% of the balance interval, but never sooner than 6
            // seconds. For example, an interval of 20 gives 8 seconds and an interval of 10 gives
            // 6. It is scheduled before the cap check, so a full map still waits out the delay.
            nextSpawn = elapsed + Math.Max(6, DirectorBalance.Interval(elapsed) * .4f);
            if (alive.Count < WorldPolicy.IndoorCap(elapsed))
            {
                // Priority order: first the vegetation growth once per run, then one nutcracker
                // per run off Company, then the weighted roll. A failed priority spawn is retried
                // after 2 seconds instead of the full delay.
                if (MoonPolicy.Vegetation(Moon) && !vegetationPrepared &&
                    Catalog.TryGetValue("CadaverGrowthAI", out var cadaver))
                {
                    if (TrySpawn(cadaver, out _)) { vegetationPrepared = true; SeenKinds.Add("CadaverGrowthAI"); }
                    else nextSpawn = elapsed + 2;
                }
                else if (!Company && !hasNutcracker && Catalog.TryGetValue("Nutcracker", out var nutcracker))
                {
                    if (TrySpawn(nutcracker, out var first)) { hasNutcracker = true; firstNutcracker = first.NetworkObjectId; SeenKinds.Add("Nutcracker"); }
                    else nextSpawn = elapsed + 2;
                }
                else
                {
                    // A species is eligible while its living count is under its limit (from the
                    // Company balance table or MoonPolicy) and its cost keeps Threat within the
                    // danger cap. The pick is a roulette wheel: with weights 2, 1 and 3 the total
                    // is 6, and a roll of 2.5 leaves 0.5 after the first and -0.5 after the
                    // second, so the second wins. With no eligible species nothing is spawned.
                    var available = Catalog.Where(pair =>
                        alive.Count(enemy => Kind(enemy) == pair.Key) <
                            (Company ? DirectorBalance.CompanyLimit(pair.Key) : MoonPolicy.Limit(Moon, pair.Key))
                        && Threat + DirectorBalance.Cost(pair.Key) <= DirectorBalance.DangerCap(elapsed))
                        .ToList();
                    var total = available.Sum(pair => IndoorWeight(pair.Key, pair.Value));
                    var roll = UnityEngine.Random.value * total;
                    foreach (var pair in available)
                    {
                        roll -= IndoorWeight(pair.Key, pair.Value);
                        if (roll <= 0)
                        {
                            if (TrySpawn(pair.Value, out _)) SeenKinds.Add(pair.Key);
                            break;
                        }
                    }
                }
            }
        }
        // Sent only while the arena is running and off Artifice. Clients take Threat and the
        // indoor elapsed time from it.
        Send("director-status", StateMessage());
    }

    // Company weights come from the balance table; elsewhere the level's native rarity is used,
    // doubled for a species not yet seen this run.
    private static float IndoorWeight(string kind, EnemyType type)
    {
        // On Company both the balance weight and the moon preference are used; the preference is
        // looked up by "Abunga" or by the prefab's class name.
        if (Company)
            return DirectorBalance.CompanyWeight(kind, SeenKinds.Contains(kind)) * MoonPolicy.Preference(Moon,
                kind == "Abunga" ? "Abunga" : type.enemyPrefab.GetComponent<EnemyAI>().GetType().Name);
        // Elsewhere the highest rarity among the level's entries of this type is used, or 0 when
        // there is none. The factor is 1 plus NativeWeight/5, capped at 3. For example, a
        // NativeWeight of 4 gives 1.8, and anything of 10 or more gives 3; an unseen species then
        // counts double.
        var rarity = RoundManager.Instance.currentLevel.Enemies
            .Where(entry => entry.enemyType == type).Select(entry => entry.rarity).DefaultIfEmpty(0).Max();
        return (1f + Math.Min(2f, WorldPolicy.NativeWeight(rarity) / 5f)) * MoonPolicy.Preference(Moon,
                kind == "Abunga" ? "Abunga" : type.enemyPrefab.GetComponent<EnemyAI>().GetType().Name)
            * (SeenKinds.Contains(kind) ? 1f : 2f);
    }

    /// <summary>
    /// Confirms once this peer has finished the expected flow, with the same seed and a baked
    /// navmesh. localConfirmed latches the result, so the host adds itself once and a client sends
    /// its director-ack only once per preparation.
    /// </summary>
    private static bool ConfirmLocalGeometry()
    {
        if (localConfirmed || NetworkManager.Singleton == null) return localConfirmed;
        var round = RoundManager.Instance;
        if (round == null || !round.dungeonCompletedGenerating || !round.bakedNavMesh ||
            round.currentDungeonType != mansionId || StartOfRound.Instance.randomMapSeed != seed) return false;
        localConfirmed = true;
        var clientId = NetworkManager.Singleton.LocalClientId;
        if (Arena.Instance.IsHost) ConfirmedPeers.Add(clientId);
        else Arena.Instance.NotifyHost("director-ack", JsonUtility.ToJson(new Message { runId = runId, clientId = clientId }));
        return true;
    }

    /// <summary>
    /// Non-Artifice moons start the outdoor clock the first time WorldPolicy reports noon and skip
    /// every tick before it. After each check the next one is scheduled by
    /// WorldPolicy.OutdoorInterval, and nothing spawns while the outdoor cap is reached.
    /// </summary>
    private static void TickOutside(float now)
    {
        // Company has no outdoor director.
        if (Company) return;
        var time = TimeOfDay.Instance;
        if (!Artifice && (time == null || !WorldPolicy.Noon(time.currentDayTime, time.lengthOfHours))) return;
        if (!outdoorStarted)
        {
            outdoorStarted = true;
            outdoorStartedAt = now;
            nextOutside = now;
            Plugin.Log.LogInfo("TFQ noon outside assault started.");
        }
        if (now < nextOutside) return;
        var elapsed = now - outdoorStartedAt;
        nextOutside = now + WorldPolicy.OutdoorInterval(elapsed);
        // Counts living, network-spawned enemies whose type is flagged outside or daytime.
        var alive = RoundManager.Instance.SpawnedEnemies.Where(enemy =>
            enemy != null && !enemy.isEnemyDead && enemy.enemyType != null &&
            (enemy.enemyType.isOutsideEnemy || enemy.enemyType.isDaytimeEnemy) &&
            enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned).ToList();
        if (alive.Count >= WorldPolicy.OutdoorCap(elapsed)) return;

        // A fixed opening sequence, then weighted rolls within per-species limits.
        var opening = Artifice
            ? new[] { "RadMechAI", "RadMechAI", "RadMechAI" }
            : new[] { "MouthDogAI", "ForestGiantAI", "MouthDogAI", "ForestGiantAI", "SandWormAI", "RadMechAI" };
        EnemyType type = null;
        if (outdoorOpening < opening.Length)
        {
            OutsideCatalog.TryGetValue(opening[outdoorOpening], out type);
            // A species missing from OutsideCatalog is skipped by moving the opening index on,
            // which uses up this tick without a spawn.
            if (type == null) { outdoorOpening++; return; }
        }
        else
        {
            var available = OutsideCatalog.Where(pair => alive.Count(enemy => Kind(enemy) == pair.Key) < OutsideLimit(pair.Key)).ToList();
            var roll = UnityEngine.Random.value * available.Sum(pair => OutsideWeight(pair.Key, pair.Value));
            foreach (var pair in available)
            {
                roll -= OutsideWeight(pair.Key, pair.Value);
                if (roll > 0) continue;
                type = pair.Value;
                break;
            }
        }
        // A failed spawn leaves outdoorOpening unchanged, so the same opening species is tried
        // again on the next tick. After the opening ends, the increment no longer affects the
        // choice.
        if (type != null && TrySpawnOutside(type)) outdoorOpening++;
    }

    /// <summary>
    /// The Artifice test comes first, so RadMechAI may reach 4 there but only 1 elsewhere.
    /// </summary>
    private static int OutsideLimit(string kind) => Artifice && kind == "RadMechAI" ? 4
        : kind == "MouthDogAI" ? 4
        : kind == "ForestGiantAI" ? 3 : kind is "SandWormAI" or "RadMechAI" ? 1 : 2;

    /// <summary>
    /// Takes the highest rarity of this type across the level's outside and daytime lists, 0 when
    /// absent, and passes it through WorldPolicy.NativeWeight.
    /// </summary>
    private static float OutsideWeight(string kind, EnemyType type)
    {
        var level = RoundManager.Instance.currentLevel;
        return WorldPolicy.NativeWeight((level.OutsideEnemies.Concat(level.DaytimeEnemies)
            .Where(entry => entry.enemyType == type).Select(entry => entry.rarity).DefaultIfEmpty(0).Max()));
    }

    /// <summary>
    /// Picks water, dry or general outside nodes from the type's water setting, then makes up to 24
    /// random attempts. A node is rejected when it is within 22 units of the ship's landing
    /// position, within 18 units of a living player outdoors, or has no navmesh point within 6
    /// units under the enemy's own agent filter.
    /// </summary>
    private static bool TrySpawnOutside(EnemyType type)
    {
        if (Company) return false;
        var round = RoundManager.Instance;
        var nodes = type.WaterType == EnemyWaterType.Water ? round.outsideAIWaterNodes
            : type.WaterType == EnemyWaterType.Dry ? round.outsideAIDryNodes : round.outsideAINodes;
        if (nodes == null || nodes.Length == 0) return false;
        var navigator = type.enemyPrefab.GetComponentInChildren<NavMeshAgent>();
        // Sample with the enemy's own agent type and area mask.
        var filter = new NavMeshQueryFilter
        {
            agentTypeID = navigator == null ? 0 : navigator.agentTypeID,
            areaMask = navigator == null ? NavMesh.AllAreas : navigator.areaMask,
        };
        for (var attempt = 0; attempt < 24; attempt++)
        {
            var node = nodes[UnityEngine.Random.Range(0, nodes.Length)];
            if (node == null) continue;
            var candidate = node.transform.position;
            if (Vector3.Distance(candidate, StartOfRound.Instance.shipLandingPosition.transform.position) < 22f) continue;
            var crowded = StartOfRound.Instance.allPlayerScripts.Any(player =>
                player != null && player.isPlayerControlled && !player.isPlayerDead && !player.isInsideFactory &&
                Vector3.Distance(candidate, player.transform.position) < 18f);
            if (crowded || !NavMesh.SamplePosition(candidate, out var hit, 6f, filter)) continue;
            try
            {
                directorSpawning = true;
                var reference = round.SpawnEnemyGameObject(hit.position, UnityEngine.Random.Range(0f, 360f), -1, type);
                // The first attempt that reaches the spawn decides the result. A refused or
                // throwing spawn returns false without trying further nodes, and a success adds to
                // the native power and spawn counters.
                if (!reference.TryGet(out var spawned) || spawned == null) return false;
                if (type.isDaytimeEnemy) round.currentDaytimeEnemyPower += type.PowerLevel;
                else round.currentOutsideEnemyPower += type.PowerLevel;
                type.numberSpawned++;
                type.hasSpawnedAtLeastOne = true;
                Plugin.Log.LogInfo($"TFQ outside spawn: {type.enemyName}");
                return true;
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning($"Outside spawn deferred: {exception.Message}");
                return false;
            }
            finally { directorSpawning = false; }
        }
        return false;
    }

    /// <summary>
    /// Only the first failure acts. Every peer shows the tip, and only the host broadcasts the
    /// failure and ends the run.
    /// </summary>
    private static void Fail(string reason)
    {
        if (failed) return; failed = true; Ready = false;
        Plugin.Log.LogError(reason);
        if (HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip("THE FINAL QUOTA", "Complex preparation failed. Departure unlocked.", true, false, "LC_Tip1");
        if (Arena.Instance.IsHost) { Send("director-failed", StateMessage()); Arena.Instance.EndRun(); }
    }

    /// <summary>
    /// elapsed stays 0 until the indoor clock has started; enemyId and hasEnemy carry the first
    /// nutcracker.
    /// </summary>
    private static Message StateMessage() => new()
    {
        runId = runId, mansionId = mansionId, seed = seed, threat = Threat,
        elapsed = sawRunning ? Math.Max(0, Time.realtimeSinceStartup - indoorStartedAt) : 0,
        enemyId = firstNutcracker, hasEnemy = hasNutcracker,
    };

    /// <summary>
    /// Drops kinds without the "director-" prefix, unparsable JSON and messages from another run
    /// id.
    /// </summary>
    public static void Receive(string kind, string json)
    {
        if (!Arena.IsMode || Arena.Instance == null || !kind.StartsWith("director-", StringComparison.Ordinal)) return;
        Message message;
        try { message = JsonUtility.FromJson<Message>(json); }
        catch (Exception exception) { Plugin.Log.LogWarning($"Ignored invalid director packet: {exception.Message}"); return; }
        if (message == null || message.runId != Arena.Instance.RunId) return;

        if (kind == "director-preparing")
        {
            if (!preparing) { preparationStarted = Time.realtimeSinceStartup; preparing = true; runId = message.runId; }
            firstNutcracker = message.enemyId; hasNutcracker = message.hasEnemy; mansionId = message.mansionId; seed = message.seed;
        }
        else if (kind == "director-ack" && Arena.Instance.IsHost && NetworkManager.Singleton.ConnectedClientsIds.Contains(message.clientId))
            ConfirmedPeers.Add(message.clientId);
        else if (kind == "director-ready")
        {
            // Ready becomes true here only if this peer has confirmed its own geometry; otherwise
            // Tick sets it once confirmation succeeds.
            hostReady = true; ConfirmLocalGeometry(); Ready = localConfirmed; Threat = message.threat;
        }
        else if (kind == "director-status")
        {
            Threat = message.threat;
            // A client rebuilds the host's indoor start from the elapsed value. For example,
            // elapsed 30 received at local time 500 gives an indoor start of 470.
            if (!Arena.Instance.IsHost && Arena.Instance.Running)
            { sawRunning = true; indoorStartedAt = Time.realtimeSinceStartup - message.elapsed; }
        }
        else if (kind == "director-failed")
        {
            failed = true; Ready = false;
        }
        else if (kind == "director-warning")
        {
            if (TryJester(message.enemyId, out var jester) && jester.creatureSFX != null && jester.popUpSFX != null)
                jester.creatureSFX.PlayOneShot(jester.popUpSFX, .65f);
        }
        else if (kind == "director-jester-pop" && Arena.Instance.IsHost &&
            TryJester(message.enemyId, out var requestedJester) &&
            requestedJester.OwnerClientId == message.clientId &&
            requestedJester.currentBehaviourStateIndex == 1 && requestedJester.popUpTimer <= 0)
            RequestExplosion(requestedJester);
        else if (kind == "director-explosion")
            ApplyExplosion(message);
        else if (kind == "director-corpse" && MoonPolicy.Vegetation(Moon))
            CreateInfestedCorpse(message.position);
    }

    /// <summary>
    /// Looks the id up among spawned network objects; false when it is missing or carries no
    /// JesterAI.
    /// </summary>
    private static bool TryJester(ulong id, out JesterAI jester)
    {
        jester = null;
        if (NetworkManager.Singleton == null ||
            !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj))
            return false;
        jester = obj.GetComponent<JesterAI>();
        return jester != null;
    }

    /// <summary>
    /// Scans every loaded EnemyType plus the lasso type, without duplicates. A later type with the
    /// same kind overwrites an earlier one, so each catalog holds one type per kind. Company puts
    /// every remaining kind except the bloom indoors, and Artifice catalogs only RadMechAI
    /// outdoors.
    /// </summary>
    private static void BuildCatalog()
    {
        foreach (var type in Resources.FindObjectsOfTypeAll<EnemyType>()
            .Concat(new[] { LassoRestoration.FindType() }).Where(type => type != null).Distinct())
        {
            // Habitat clones and other runtime clones are never catalog exemplars.
            if (CompanyHabitatTypes.Values.Contains(type)) continue;
            // Runtime copies are recognised by Unity's "(Clone)" name suffix.
            if (type.name.EndsWith("(Clone)", StringComparison.Ordinal)) continue;
            if (type.enemyPrefab == null || Excluded(type)) continue;
            if (IsGhost(type)) continue;
            var enemy = type.enemyPrefab.GetComponent<EnemyAI>();
            if (enemy == null) continue;
            var kind = Kind(enemy);
            if (type.enemyPrefab.GetComponentInChildren<NetworkObject>() == null) continue;
            if (Company)
            {
                if (kind != nameof(CadaverBloomAI)) Catalog[kind] = type;
                continue;
            }
            if (Artifice)
            {
                if (kind == "RadMechAI") OutsideCatalog[kind] = type;
                continue;
            }
            if (kind == nameof(CadaverBloomAI)) continue;
            // && binds tighter than ||, so bees are always skipped and bush wolves are skipped
            // unless the moon name contains "vow".
            if (kind == nameof(ButlerBeesEnemyAI) || kind == nameof(BushWolfEnemy) &&
                !Moon.ToLowerInvariant().Contains("vow")) continue;
            if (kind == nameof(CadaverGrowthAI) && !MoonPolicy.Vegetation(Moon)) continue;
            // By the same precedence, bush wolves always go indoors, dogs go indoors only on
            // IndoorDog moons, and other types are split by their outside or daytime flags.
            if (kind == nameof(BushWolfEnemy) || kind == nameof(MouthDogAI) && MoonPolicy.IndoorDog(Moon)) Catalog[kind] = type;
            else if (type.isOutsideEnemy || type.isDaytimeEnemy) OutsideCatalog[kind] = type;
            else Catalog[kind] = type;
        }
    }

    /// <summary>
    /// Counts living, network-spawned enemies that are inside and whose type is neither outside nor
    /// daytime. Whether a bloom counts, burst or not, is decided by
    /// DirectorBalance.CompanyCountsActive.
    /// </summary>
    private static List<EnemyAI> CurrentEnemies()
    {
        return RoundManager.Instance.SpawnedEnemies.Where(enemy =>
            enemy != null && !enemy.isEnemyDead && !enemy.isOutside && enemy.enemyType != null &&
            !enemy.enemyType.isOutsideEnemy && !enemy.enemyType.isDaytimeEnemy &&
            DirectorBalance.CompanyCountsActive(enemy is CadaverBloomAI, enemy is CadaverBloomAI bloom && bloom.hasBurst) &&
            enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned).ToList();
    }

    /// <summary>
    /// Uses the same living count, threat sum, indoor cap and danger cap as Tick's roll, with
    /// elapsed at 0 until the indoor clock starts. False until Ready and while the arena is not
    /// running.
    /// </summary>
    private static bool CanActivateCompanyBloom()
    {
        // Use the ordinary shared admission instead of bypassing a cap.
        var alive = CurrentEnemies();
        var elapsed = sawRunning ? Math.Max(0, Time.realtimeSinceStartup - indoorStartedAt) : 0;
        return Ready && Arena.Instance.Running && DirectorBalance.CompanyBloomAdmission(
            alive.Count, alive.Sum(EnemyCost), WorldPolicy.IndoorCap(elapsed),
            DirectorBalance.DangerCap(elapsed));
    }

    /// <summary>
    /// Uses the balance cost for the kind. An empty kind falls back to the type's power level
    /// rounded up, with a minimum of 1; for example, 2.5 gives 3.
    /// </summary>
    private static int EnemyCost(EnemyAI enemy)
    {
        var kind = Kind(enemy);
        return kind.Length == 0 ? Math.Max(1, (int)Math.Ceiling(enemy.enemyType.PowerLevel)) : DirectorBalance.Cost(kind);
    }

    /// <summary>
    /// Checks for an inside AI node within 5 units vertically and 25 units overall; for example, a
    /// point 20 away and 3 higher passes, while one 6 higher fails. False when no nodes exist. Used
    /// on every moon, not only Company.
    /// </summary>
    private static bool IsCompanyIndoorPosition(Vector3 position)
    {
        // Within reach of an interior AI node at a similar height.
        var nodes = RoundManager.Instance?.insideAINodes;
        return nodes != null && nodes.Any(node => node != null &&
            Math.Abs(node.transform.position.y - position.y) < 5f &&
            Vector3.Distance(node.transform.position, position) < 25f);
    }

    /// <summary>
    /// Stops the enemy at once on the calling peer by marking it dead and disabling its script,
    /// agent and colliders; only the server despawns it.
    /// </summary>
    private static void RemoveCompanyEnemy(EnemyAI enemy)
    {
        if (enemy == null) return;
        enemy.isEnemyDead = true;
        enemy.enabled = false;
        if (enemy.agent != null && enemy.agent.enabled) enemy.agent.enabled = false;
        foreach (var collider in enemy.GetComponentsInChildren<Collider>()) collider.enabled = false;
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer &&
            enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned)
            RoundManager.Instance.DespawnEnemyOnServer(enemy.NetworkObject);
    }

    /// <summary>
    /// Retires any enemy of a class Company does not allow, any enemy flagged outside, and any
    /// enemy away from the interior nodes.
    /// </summary>
    private static void EnforceCompanyPopulation()
    {
        foreach (var enemy in RoundManager.Instance.SpawnedEnemies.ToArray())
            if (enemy != null && (!CompanyPolicy.AllowedEnemy(enemy.GetType().Name) || enemy.isOutside ||
                !IsCompanyIndoorPosition(enemy.transform.position))) RemoveCompanyEnemy(enemy);
    }

    /// <summary>
    /// An exception while building counts as a failed patch, so the wolf is retired or the spawn is
    /// refused.
    /// </summary>
    private static bool PrepareCompanyMold(Vector3 center)
    {
        try { return BuildCompanyMold(center); }
        catch (Exception exception)
        { Plugin.Log.LogWarning($"Company bush habitat deferred: {exception.Message}"); return false; }
    }

    // Plant one indoor weed patch on a reachable 5x5 grid around the center and make it the
    // biggest patch for the bush wolf.
    private static bool BuildCompanyMold(Vector3 center)
    {
        // Returns true at once once a patch exists, so a run has at most one patch and later
        // wolves share its center.
        if (companyMoldPrepared) return true;
        var mold = UnityEngine.Object.FindObjectOfType<MoldSpreadManager>();
        if (mold == null || mold.moldPrefab == null || mold.moldContainer == null ||
            mold.grassInstancer == null || !IsCompanyIndoorPosition(center)) return false;
        var points = new List<Vector3>();
        var path = new NavMeshPath();
        // Tests 25 grid points spaced 1.8 apart, reaching 3.6 from the center. Each point needs
        // navmesh within 1.5 units, a height within 2 of the center, an indoor position, a gap of
        // at least 0.8 from accepted points, and a complete path from the center.
        for (var x = -2; x <= 2; x++) for (var z = -2; z <= 2; z++)
        {
            if (!NavMesh.SamplePosition(center + new Vector3(x * 1.8f, 0, z * 1.8f),
                out var hit, 1.5f, NavMesh.AllAreas) ||
                Math.Abs(hit.position.y - center.y) > 2f || !IsCompanyIndoorPosition(hit.position) ||
                points.Any(point => Vector3.Distance(point, hit.position) < .8f) ||
                !NavMesh.CalculatePath(center, hit.position, NavMesh.AllAreas, path) ||
                path.status != NavMeshPathStatus.PathComplete) continue;
            points.Add(hit.position);
        }

        // Fewer than four usable points means no patch; a patch reports its point count as the
        // day's generated amount.
        if (points.Count < 4) return false;
        foreach (var point in points)
            UnityEngine.Object.Instantiate(mold.moldPrefab, point, Quaternion.identity, mold.moldContainer);
        mold.grassInstancer.BatchChildren();
        mold.generatedAmountThisDay = points.Count;
        mold.GetBiggestWeedPatch(false);
        mold.aggressivePosition = mold.mostHiddenPosition = center;
        companyMoldCenter = center; companyMoldPrepared = true;
        Plugin.Log.LogInfo($"TFQ Company indoor bush habitat: {points.Count} plants at {center}");
        return true;
    }

    // Interior-side entrance points; Company falls back to its interior anchor.
    private static void RefreshEntrances()
    {
        // Only exit-side teleports count, since their entrance points lie inside the building; the
        // Company anchor is used only when none exist.
        IndoorEntrances.Clear();
        foreach (var teleport in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            if (!teleport.isEntranceToBuilding && teleport.entrancePoint != null)
                IndoorEntrances.Add(teleport.entrancePoint.position);
        if (Company && IndoorEntrances.Count == 0 && CompanyExpedition.TryGetInteriorAnchor(out var anchor))
            IndoorEntrances.Add(anchor);
    }

    // Pick an interior point reachable from an entrance, clear of geometry, away from entrances
    // and players, and out of sight of every player inside.
    private static bool TrySafePosition(EnemyType type, out Vector3 position)
    {
        // Makes up to 64 attempts, each from a random inside node shifted up to 3 units. For a
        // wolf with a prepared patch, every attempt starts from the patch center. Fails at once
        // without nodes or entrances.
        position = default;
        var nodes = RoundManager.Instance.insideAINodes;
        if (nodes == null || nodes.Length == 0 || IndoorEntrances.Count == 0) return false;
        var navigator = type.enemyPrefab.GetComponentInChildren<NavMeshAgent>();
        var mask = navigator == null ? NavMesh.AllAreas : navigator.areaMask;
        var filter = new NavMeshQueryFilter
        {
            agentTypeID = navigator == null ? 0 : navigator.agentTypeID,
            areaMask = mask,
        };
        var path = new NavMeshPath();
        var rooms = StartOfRound.Instance.collidersAndRoomMaskAndDefault;

        // A candidate must sample navmesh within 2 units, stay indoors on Company, lie 12 units or
        // more from every entrance, and leave a capsule 0.3 units wide, from 0.4 to 1.5 units up,
        // clear of geometry.
        for (var attempt = 0; attempt < 64; attempt++)
        {
            var node = nodes[UnityEngine.Random.Range(0, nodes.Length)];
            if (node == null) continue;
            var offset = UnityEngine.Random.insideUnitCircle * 3f;
            var candidateSource = companyMoldPrepared && type.enemyPrefab.GetComponent<BushWolfEnemy>() != null
                ? companyMoldCenter : node.transform.position + new Vector3(offset.x, 0, offset.y);
            if (!NavMesh.SamplePosition(candidateSource, out var spot, 2f, filter)) continue;
            var candidate = spot.position;
            if (Company && !IsCompanyIndoorPosition(candidate)) continue;
            // The candidate is accepted only if a complete path leads to it from at least one
            // entrance's navmesh point.
            if (IndoorEntrances.Any(entrance => Vector3.Distance(entrance, candidate) < 12f)) continue;
            if (Physics.CheckCapsule(candidate + Vector3.up * .4f,
                candidate + Vector3.up * 1.5f, .3f, rooms, QueryTriggerInteraction.Ignore))
                continue;

            var connectsToEntrance = false;
            foreach (var entrance in IndoorEntrances)
            {
                if (!NavMesh.SamplePosition(entrance, out var anchor, 4f, filter) ||
                    !NavMesh.CalculatePath(anchor.position, candidate, filter, path) ||
                    path.status != NavMeshPathStatus.PathComplete) continue;
                connectsToEntrance = true;
                break;
            }
            if (!connectsToEntrance) continue;

            var clearFromPlayers = true;
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                if (Vector3.Distance(player.transform.position, candidate) < 12f) { clearFromPlayers = false; break; }
                var eye = player.gameplayCamera != null
                    ? player.gameplayCamera.transform.position : player.transform.position + Vector3.up * 1.5f;
                // Every living player must be 12 units or more away. A player inside also needs
                // geometry between their eye and a point 1 unit above the candidate.
                if (player.isInsideFactory && !Physics.Linecast(
                    eye, candidate + Vector3.up, rooms, QueryTriggerInteraction.Ignore)) { clearFromPlayers = false; break; }
            }
            if (!clearFromPlayers) continue;
            position = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Obtains a spawn point, spawns through the native method while directorSpawning admits it,
    /// and counts the spawn in the native power and spawn totals. Any refusal or exception returns
    /// false, leaving obj null or unusable.
    /// </summary>
    private static bool TrySpawn(EnemyType type, out NetworkObject obj)
    {
        obj = null;
        if (Excluded(type) || IsGhost(type) || !TrySafePosition(type, out var position)) return false;
        // A bush wolf needs its indoor patch at the chosen point before spawning; its Start patch
        // checks again.
        if (type.enemyPrefab.GetComponent<BushWolfEnemy>() != null && !PrepareCompanyMold(position)) return false;
        try
        {
            // Native spawn path, admitted by the spawn guard while directorSpawning is set.
            directorSpawning = true;
            if (!RoundManager.Instance.SpawnEnemyGameObject(
                    position, UnityEngine.Random.Range(0f, 360f), -1, type).TryGet(out obj) ||
                obj == null || !obj.IsSpawned) return false;
            if (obj.GetComponent<EnemyAI>() == null)
            {
                RoundManager.Instance.DespawnEnemyOnServer(obj);
                return false;
            }
            // A spawned object without an EnemyAI is despawned and not counted; only real enemies
            // raise currentEnemyPower.
            RoundManager.Instance.currentEnemyPower += type.PowerLevel;
            type.numberSpawned++;
            type.hasSpawnedAtLeastOne = true;
            return true;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"Director spawn deferred: {exception.Message}");
            return false;
        }
        finally { directorSpawning = false; }
    }

    /// <summary>
    /// Short keys name several classes in the catalogs and balance tables; any other class uses its
    /// type name, and null gives "". The Abunga check comes first because that species shares
    /// TestEnemy with other prefabs.
    /// </summary>
    private static string Kind(EnemyAI enemy)
    {
        if (NativeAbunga(enemy)) return "Abunga";
        return enemy is NutcrackerEnemyAI ? "Nutcracker" :
            enemy is HoarderBugAI ? "Hoarder" : enemy is SandSpiderAI ? "Spider" :
            enemy is CrawlerAI ? "Crawler" : enemy is FlowermanAI ? "Bracken" :
            enemy is JesterAI ? "Jester" : enemy != null ? enemy.GetType().Name : "";
    }

    /// <summary>
    /// A type counts as a ghost when its prefab class is DressGirlAI or its enemyName contains
    /// "Girl" in any case. A null type or prefab is never a ghost.
    /// </summary>
    private static bool IsGhost(EnemyType type) =>
        type?.enemyPrefab != null && (type.enemyPrefab.GetComponent<EnemyAI>()?.GetType().Name ==
            "DressGirlAI" || (type.enemyName ?? "").IndexOf("Girl", StringComparison.OrdinalIgnoreCase) >= 0);
    // Only the red-pill test enemy wearing the obunga material counts as the Abunga species.
    private static bool NativeAbunga(EnemyAI ai) => ai is TestEnemy && ai.enemyType != null &&
        ai.enemyType.name == "RedPillEnemyType" && ai.GetComponentsInChildren<Renderer>(true)
            .Any(renderer => renderer.sharedMaterials.Any(material => material != null &&
                material.name.StartsWith("obunga", StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A missing prefab or EnemyAI is always excluded. Abunga is allowed on Company and on moons
    /// whose name contains "offense". Every other class must pass MoonPolicy, WorldPolicy and, on
    /// Company, CompanyPolicy.
    /// </summary>
    private static bool Excluded(EnemyType type)
    {
        if (type?.enemyPrefab == null) return true;
        var ai = type.enemyPrefab.GetComponent<EnemyAI>();
        if (ai == null) return true;
        if (NativeAbunga(ai)) return !Company && !Moon.ToLowerInvariant().Contains("offense");
        return !MoonPolicy.Supported(ai.GetType().Name) || WorldPolicy.Excluded(ai.GetType().Name) ||
            Company && !CompanyPolicy.AllowedEnemy(ai.GetType().Name);
    }

    /// <summary>
    /// True for jesters that exploded on the host and for enemies killed by a blast on this peer.
    /// </summary>
    public static bool IsEnvironmentalDeath(EnemyAI enemy) =>
        enemy != null && enemy.NetworkObject != null && EnvironmentalDeaths.Contains(enemy.NetworkObjectId);

    public static bool Ready { get; private set; }
    public static bool EnvironmentalKillInProgress { get; private set; }
    public static int Threat { get; private set; }
    public static bool PreparationFailed => failed;

    /// <summary>
    /// One JSON shape is used for every message kind. Fields a kind does not need keep their
    /// defaults, and the arrays start empty so a message built without them serialises empty
    /// arrays.
    /// </summary>
    [Serializable]
    private sealed class Message
    {
        public int runId, mansionId, seed, threat;
        public float elapsed;
        public ulong enemyId, clientId;
        public bool hasEnemy;
        public Vector3 position;
        public int[] playerIds = Array.Empty<int>();
        public int[] damages = Array.Empty<int>();
        public ulong[] environmentalEnemies = Array.Empty<ulong>();
    }
    private static string Moon => RoundManager.Instance?.currentLevel?.PlanetName ?? "";
    /// <summary>
    /// Decided by MoonPolicy from the current level id and planet name; false with no level.
    /// </summary>
    private static bool Artifice => RoundManager.Instance?.currentLevel != null &&
        MoonPolicy.IsArtifice(RoundManager.Instance.currentLevel.levelID, Moon);
    /// <summary>
    /// False outside the mode, so every Company branch is inert there.
    /// </summary>
    private static bool Company => Arena.IsMode && RoundManager.Instance != null &&
        RoundManager.Instance.currentLevel != null &&
        CompanyPolicy.IsCompany(RoundManager.Instance.currentLevel.levelID, RoundManager.Instance.currentLevel.PlanetName);
    /// <summary>
    /// Ids of enemies that died by explosion; read through IsEnvironmentalDeath.
    /// </summary>
    private static readonly HashSet<ulong> EnvironmentalDeaths = new();
    private static readonly Dictionary<string, EnemyType> Catalog = new();
    private static readonly Dictionary<string, EnemyType> OutsideCatalog = new();
    private static readonly HashSet<string> SeenKinds = new();
    private static readonly HashSet<ulong> ConfirmedPeers = new(), WarnedJesters = new(), ExplodedJesters = new(),
        AppliedExplosions = new(), RequestedJesters = new();
    private static readonly List<Vector3> IndoorEntrances = new();
    /// <summary>
    /// Habitat clones keyed by the enemy's Unity instance id; entries are removed when the enemy is
    /// destroyed.
    /// </summary>
    private static readonly Dictionary<int, EnemyType> CompanyHabitatTypes = new();
    private static readonly HashSet<ulong> HatchedButlers = new();
    private static bool artificeRunStarted, vegetationPrepared;
    /// <summary>
    /// Seconds of real time between the start of preparation and Fail.
    /// </summary>
    private const float PreparationTimeout = 90f;
    private static bool preparing, failed, directorSpawning, hostReady, localConfirmed, sawRunning;
    private static int runId, mansionId;
    private static float preparationStarted, nextCheck, nextSpawn, nextBroadcast;
    private static ulong firstNutcracker;
    private static bool hasNutcracker, cleanedInitial;
    private static bool outdoorStarted;
    private static float outdoorStartedAt, nextOutside, indoorStartedAt;
    private static int outdoorOpening, seed;
    private static bool hasCompanyJester;
    private static bool companyMoldPrepared;
    private static bool nativeBloomSpawning;
    private static Vector3 companyMoldCenter;
}
