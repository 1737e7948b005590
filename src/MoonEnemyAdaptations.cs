/*
 * In arena mode, two enemy types are adapted to particular moons and the hazard spawns on
 * Assurance are changed. On Artifice, each RadMechAI gets its own cloned, killable EnemyType with
 * 12 HP, extra hit receivers, damage applied by hand, and a full shutdown once it dies. The clones
 * and receiver ids are kept in static collections keyed by instance id, and they are released when
 * the enemy is destroyed. On moons where MoonPolicy.IndoorDog is true, MouthDogAI is shrunk, kept
 * indoors and given a rate-limited bite of its own. On Assurance, the indoor hazard counts are
 * raised for one SpawnMapObjects call, badly placed new hazards are despawned, and the level data
 * is restored afterwards.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace TheFinalQuota
{
    internal static class MoonEnemyAdaptations
    {
        /// <summary>
        /// This is evaluated on every access, so it follows whatever level is current at that
        /// moment.
        /// </summary>
        static bool Artifice => Arena.IsMode && StartOfRound.Instance?.currentLevel != null && MoonPolicy.IsArtifice(StartOfRound.Instance.currentLevel.levelID, StartOfRound.Instance.currentLevel.PlanetName);
        static bool Rend(EnemyAI enemy) => Arena.IsMode && enemy is MouthDogAI && MoonPolicy.IndoorDog(StartOfRound.Instance?.currentLevel?.PlanetName);
        /// <summary>
        /// Each cloned EnemyType is stored under its EnemyAI instance id so that ReleaseMortalType
        /// can destroy it.
        /// </summary>
        static readonly Dictionary<int, EnemyType> MortalTypes = new Dictionary<int, EnemyType>();
        /// <summary>
        /// Holds the realtimeSinceStartup of the last bite for each dog, keyed by the dog's
        /// instance id.
        /// </summary>
        static readonly Dictionary<int, float> DogContact = new Dictionary<int, float>();
        /// <summary>
        /// Holds the instance ids of the EnemyAICollisionDetect components added by MortalOldBird.
        /// </summary>
        static readonly HashSet<int> BodyReceivers = new HashSet<int>();

        [HarmonyPatch(typeof(EnemyAI), "Start")]
        static class MortalOldBird
        {
            /// <summary>
            /// Priority.First runs this ahead of default-priority prefixes, so the mortal type is
            /// in place before anything else reads enemyType.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static void Prefix(EnemyAI __instance)
            {
                if (!Artifice || !(__instance is RadMechAI) || __instance.enemyType == null) return;
                // Cloning the asset lets canDie and canBeDestroyed change for this enemy alone,
                // without touching the shared EnemyType.
                var type = UnityEngine.Object.Instantiate(__instance.enemyType);
                type.canDie = true;
                type.canBeDestroyed = true;
                __instance.enemyType = type;
                // OldBirdDamage subtracts each hit's force from this value.
                __instance.enemyHP = 12;
                MortalTypes[__instance.GetInstanceID()] = type;
                foreach (var collider in __instance.GetComponentsInChildren<Collider>(true))
                {
                    // Only colliders on layer 19 that have no detector yet are given one, so no
                    // collider ends up with two receivers.
                    if (collider.gameObject.layer != 19 || collider.GetComponent<EnemyAICollisionDetect>() != null) continue;
                    var receiver = collider.gameObject.AddComponent<EnemyAICollisionDetect>();
                    receiver.mainScript = __instance;
                    receiver.alwaysAllowHitting = true;
                    receiver.onlyCollideWhenGrounded = true;
                    BodyReceivers.Add(receiver.GetInstanceID());
                }
            }
        }

        [HarmonyPatch(typeof(EnemyAICollisionDetect), "OnTriggerStay")]
        static class BodyReceivesHitsOnly
        {
            /// <summary>
            /// The added receivers skip OnTriggerStay, so they take hits but do not run trigger
            /// contact. Every other detector runs normally.
            /// </summary>
            static bool Prefix(EnemyAICollisionDetect __instance) => !BodyReceivers.Contains(__instance.GetInstanceID());
        }

        [HarmonyPatch]
        static class NoDeadBirdActivity
        {
            /// <summary>
            /// Every RadMechAI method named below is patched with the same prefix.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var name in new[] { "LateUpdate", "OnCollideWithPlayer", "GrabPlayerServerRpc", "GrabPlayerClientRpc", "BeginTorchPlayer", "StartGrabAttempt", "StartGrabAttemptClientRpc", "AttemptGrabIfClose", "ChangeBroadcastClipClientRpc", "AimAndShootCycle", "EnableBlowtorch", "Stomp" })
                    yield return AccessTools.Method(typeof(RadMechAI), name);
            }
            /// <summary>
            /// On Artifice, these methods stop running once the mech is dead; everywhere else they
            /// run unchanged.
            /// </summary>
            static bool Prefix(RadMechAI __instance) => !Artifice || !__instance.isEnemyDead;
        }

        [HarmonyPatch(typeof(EnemyAI), "HitEnemy")]
        static class OldBirdDamage
        {
            static void Postfix(EnemyAI __instance, int force)
            {
                // Dead mechs and hits with zero or negative force are ignored.
                if (!Artifice || !(__instance is RadMechAI) || __instance.isEnemyDead || force <= 0) return;
                __instance.enemyHP -= force;
                // Only the owner kills the enemy. For example, with 12 HP and three hits of force
                // 5, HP goes to 7, then 2, then -3, and the third hit calls
                // KillEnemyOnOwnerClient.
                if (__instance.enemyHP <= 0 && __instance.IsOwner) __instance.KillEnemyOnOwnerClient();
            }
        }

        [HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
        static class StopDeadOldBird
        {
            static void Postfix(EnemyAI __instance)
            {
                // This only acts when KillEnemy has actually marked the mech dead.
                if (!Artifice || !(__instance is RadMechAI mech) || !mech.isEnemyDead) return;
                mech.CancelTorchPlayerAnimation();
                mech.CancelSpecialAnimationWithPlayer();
                mech.StopAllCoroutines();
                mech.isAlerted = false;
                // Disabling the agent and the animator, and stopping sounds and particles, leaves
                // a still, silent body.
                if (mech.agent != null) mech.agent.enabled = false;
                if (mech.creatureAnimator != null) mech.creatureAnimator.enabled = false;
                foreach (var source in mech.GetComponentsInChildren<AudioSource>()) source.Stop();
                foreach (var system in mech.GetComponentsInChildren<ParticleSystem>()) system.Stop();
            }
        }

        [HarmonyPatch(typeof(EnemyAI), "OnDestroy")]
        static class ReleaseMortalType
        {
            static void Postfix(EnemyAI __instance)
            {
                // This runs in every mode, so entries are cleaned up even if arena mode has
                // changed since the enemy spawned.
                var id = __instance.GetInstanceID();
                DogContact.Remove(id);
                foreach (var receiver in __instance.GetComponentsInChildren<EnemyAICollisionDetect>(true)) BodyReceivers.Remove(receiver.GetInstanceID());
                // Only enemies that received a clone have one to destroy.
                if (!MortalTypes.TryGetValue(id, out var type)) return;
                MortalTypes.Remove(id);
                if (type != null) UnityEngine.Object.Destroy(type);
            }
        }

        [HarmonyPatch(typeof(MouthDogAI), "Start")]
        static class FitRendDog
        {
            static void Postfix(MouthDogAI __instance)
            {
                if (!Rend(__instance)) return;
                // The scale is multiplied by 0.55, while the agent size values are set to fixed
                // numbers.
                __instance.transform.localScale *= 0.55f;
                if (__instance.agent != null)
                {
                    __instance.agent.radius = 0.27f;
                    __instance.agent.height = 1.35f;
                    __instance.agent.baseOffset = 0f;
                }
                // The dog is marked as an indoor enemy.
                __instance.SetEnemyOutside(false);
            }
        }

        [HarmonyPatch(typeof(MouthDogAI), "OnCollideWithPlayer")]
        static class RendDogBite
        {
            static bool Prefix(MouthDogAI __instance, Collider other)
            {
                if (!Rend(__instance)) return true;
                // In this mode the original collision handler never runs; a dead or stunned dog
                // does nothing.
                if (__instance.isEnemyDead || __instance.stunNormalizedTimer > 0f) return false;
                var player = other.GetComponent<PlayerControllerB>();
                // Damage is applied only on the client that owns the touched player, and never to
                // a player that Recovery.Protected reports.
                if (player == null || !player.IsOwner || player.isPlayerDead || Recovery.Protected(player)) return false;
                int id = __instance.GetInstanceID();
                // There is a 1.6 second cooldown per dog: after a bite at 10.0, the next one can
                // land at 11.6 at the earliest.
                if (DogContact.TryGetValue(id, out float last) && Time.realtimeSinceStartup - last < 1.6f) return false;
                DogContact[id] = Time.realtimeSinceStartup;
                // The bite deals 40 damage, with a force of length 4 that points from the dog
                // toward the player.
                player.DamagePlayer(40, true, true, CauseOfDeath.Mauling, 0, false, (player.transform.position - __instance.transform.position).normalized * 4f);
                return false;
            }
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnMapObjects")]
        static class AssuranceHazards
        {
            /// <summary>
            /// A null __state means nothing was changed, and Postfix and Finalizer then do nothing.
            /// </summary>
            static void Prefix(RoundManager __instance, out State __state)
            {
                __state = null;
                var level = __instance.currentLevel;
                // Assurance is found by a case-insensitive substring match on PlanetName.
                if (!Arena.IsMode || level == null || level.PlanetName.IndexOf("assurance", StringComparison.OrdinalIgnoreCase) < 0 || level.indoorMapHazards == null) return;
                // The snapshot of existing network objects lets Postfix pick out only the objects
                // spawned by this call.
                __state = new State { Level = level, Original = level.indoorMapHazards, Bonus = __instance.increasedMapHazardSpawnRateIndex,
                    Existing = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<NetworkObject>().Select(obj => obj.GetInstanceID()))};
                var adjusted = new List<IndoorMapHazard>();
                foreach (var hazard in level.indoorMapHazards)
                {
                    var type = hazard.hazardType;
                    // Spike trap types that are not allowed in the mineshaft are replaced by
                    // clones that are allowed; each clone is recorded for destruction.
                    if (type != null && type.prefabToSpawn != null && type.prefabToSpawn.GetComponentInChildren<SpikeRoofTrap>(true) != null && !type.allowInMineshaft)
                    {
                        type = UnityEngine.Object.Instantiate(type);
                        type.allowInMineshaft = true;
                        __state.Clones.Add(type);
                    }
                    // A new array is built, so the original stays intact for Finalizer to put
                    // back.
                    adjusted.Add(new IndoorMapHazard { hazardType = type, numberToSpawn = Curve(hazard.numberToSpawn) });
                }
                level.indoorMapHazards = adjusted.ToArray();
                // The previous value is kept in Bonus, and Finalizer restores it.
                __instance.increasedMapHazardSpawnRateIndex = -1;
            }

            static void Postfix(RoundManager __instance, State __state)
            {
                // Only the server despawns hazards.
                if (__state == null || !__instance.IsServer) return;
                // These are the entrance points of teleports whose isEntranceToBuilding is false.
                var doors = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>()
                    .Where(door => !door.isEntranceToBuilding && door.entrancePoint != null)
                    .Select(door => door.entrancePoint.position).ToArray();
                foreach (var obj in UnityEngine.Object.FindObjectsOfType<NetworkObject>())
                {
                    // Candidates are newly spawned objects that contain a landmine, a turret or a
                    // spike trap.
                    if (__state.Existing.Contains(obj.GetInstanceID()) || !obj.IsSpawned ||
                        (obj.GetComponentInChildren<Landmine>() == null && obj.GetComponentInChildren<Turret>() == null &&
                         obj.GetComponentInChildren<SpikeRoofTrap>(true) == null)) continue;
                    Vector3 position = obj.transform.position;
                    // A hazard counts as well placed when there is navmesh within 1.25 units and
                    // that point is less than 0.8 units above or below it.
                    bool ordinary = UnityEngine.AI.NavMesh.SamplePosition(position, out var sample, 1.25f, UnityEngine.AI.NavMesh.AllAreas) &&
                                    Math.Abs(sample.position.y - position.y) < 0.8f;
                    // Hazards that are badly placed, or within 8 units of one of those doors, are
                    // despawned.
                    if (!ordinary || doors.Any(door => Vector3.Distance(door, position) < 8f)) obj.Despawn(true);
                }
            }

            /// <summary>
            /// Five keys are placed at 0, 0.25, 0.5, 0.75 and 1. Each count is the original value
            /// times 1.6 plus 2, clamped to the range 3 to 16. For example, 5 gives 10, 10 gives 16
            /// after clamping, and 0 or a null curve gives 3.
            /// </summary>
            static AnimationCurve Curve(AnimationCurve native) => new AnimationCurve(Enumerable.Range(0, 5).Select(i => {
                float sample = i / 4f, count = Math.Min(16f, Math.Max(3f, (native?.Evaluate(sample) ?? 0f) * 1.6f + 2f));
                return new Keyframe(sample, count);
            }).ToArray());
            /// <summary>
            /// This runs whether or not SpawnMapObjects threw. It restores the level and the bonus
            /// index and destroys the clones. Returning __exception passes any error on unchanged.
            /// </summary>
            static Exception Finalizer(Exception __exception, State __state)
            {
                if (__state != null)
                {
                    __state.Level.indoorMapHazards = __state.Original;
                    if (RoundManager.Instance != null) RoundManager.Instance.increasedMapHazardSpawnRateIndex = __state.Bonus;
                    foreach (var clone in __state.Clones) if (clone != null) UnityEngine.Object.Destroy(clone);
                }
                return __exception;
            }
            /// <summary>
            /// Carries the saved values from Prefix to Postfix and Finalizer.
            /// </summary>
            sealed class State
            {
                public SelectableLevel Level;
                public IndoorMapHazard[] Original;
                public int Bonus;
                public readonly List<IndoorMapHazardType> Clones = new List<IndoorMapHazardType>();
                public HashSet<int> Existing;
            }
        }
    }
}
