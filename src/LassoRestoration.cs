/*
 * Replaces the lasso enemy's own behaviour while an arena run is active, using Harmony prefixes
 * that skip its native Update, DoAIInterval, collision, chase RPC, hit and kill code, and that let
 * the native code run otherwise. On the server, the AI interval picks and keeps a target, and the
 * per-frame step feeds contact, engagement and delta time into a combat state machine. Each
 * nonzero action that machine returns is broadcast as a numbered JSON packet. Receive applies
 * packets in sequence order to drive the pull animation window, and only the named victim's own
 * client applies the damage. Per-enemy state lives in a weak table and is rebuilt whenever the run
 * id changes.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace TheFinalQuota {
    [HarmonyPatch]
    public static class LassoRestoration {
        /// <summary>
        /// Length in seconds of one pull. Data scales the BeginPulling clip to fit it, Receive
        /// opens an attack window of this length on action 1, and the walk playback clamp reuses it
        /// as its upper bound.
        /// </summary>
        const float AttackDuration = 1.4f;
        /// <summary>
        /// Every prefix checks this first and returns true when it is false, so the native code
        /// runs outside the arena mode.
        /// </summary>
        static bool Active => Arena.IsMode && Arena.Instance != null;
        public static bool Matches(EnemyAI enemy) => enemy is LassoManAI;
        /// <summary>
        /// Returns the first loaded enemy type whose prefab has a LassoManAI, a NetworkObject and
        /// an Animator (an inactive child counts), or null if none matches.
        /// </summary>
        public static EnemyType FindType() => Resources.FindObjectsOfTypeAll<EnemyType>()
            .FirstOrDefault(type => type != null && type.enemyPrefab != null &&
                type.enemyPrefab.GetComponent<LassoManAI>() != null &&
                type.enemyPrefab.GetComponent<NetworkObject>() != null &&
                type.enemyPrefab.GetComponentInChildren<Animator>(true) != null);
        /// <summary>
        /// Weak keys let an entry go away with its AI object without any explicit cleanup.
        /// </summary>
        static readonly ConditionalWeakTable<LassoManAI, State> States = new();
        sealed class State {
            public readonly LassoCombat Combat = new();
            /// <summary>
            /// Sequence counts packets this peer sent, and AppliedSequence is the highest packet
            /// applied here. Run -1 marks state not yet bound to a run. Victim and VictimLife are
            /// captured when the combat step returns action 1.
            /// </summary>
            public int Sequence, AppliedSequence, Run = -1, Victim = -1;
            public int VictimLife;
            public float LastSeen, AttackUntil;
            public Vector3 PreviousPosition;
            public int Animation;
            /// <summary>
            /// Stays 1 unless a BeginPulling clip is found.
            /// </summary>
            public float PullingSpeed = 1;
            public bool Initialized;
        }
        /// <summary>
        /// Discards state from another run, so sequence numbers and timers never carry over.
        /// Initialization waits for an animator, turns off root motion so clips don't move the
        /// transform, and sets PullingSpeed so the clip spans AttackDuration: a 2.8 s clip gives
        /// speed 2.
        /// </summary>
        static State Data(LassoManAI ai) {
            var data = States.GetValue(ai, _ => new State());
            if (data.Run != Arena.Instance.RunId) {
                States.Remove(ai);
                data = States.GetValue(ai, _ => new State());
                data.Run = Arena.Instance.RunId;
            }
            if (!data.Initialized && ai.creatureAnimator != null) {
                data.Initialized = true;
                data.PreviousPosition = ai.transform.position;
                ai.creatureAnimator.applyRootMotion = false;
                foreach (var clip in ai.creatureAnimator.runtimeAnimatorController.animationClips)
                    if (clip.name == "BeginPulling") data.PullingSpeed = clip.length / AttackDuration;
            }
            return data;
        }
        /// <summary>
        /// Tests null first, so a missing target simply yields false. Inside/outside must match the
        /// enemy's side, and players held in an enemy animation, in the ship room or protected by
        /// Recovery are excluded.
        /// </summary>
        static bool Targetable(LassoManAI ai, PlayerControllerB player) => player != null &&
            player.isPlayerControlled && !player.isPlayerDead && player.isInsideFactory != ai.isOutside &&
            !player.isInHangarShipRoom && player.inAnimationWithEnemy == null &&
            !Recovery.Protected(player);
        static bool Visible(LassoManAI ai, PlayerControllerB player) {
            // Falls back to 1.6 m and 1.5 m above the feet when the eye or camera is missing. Any
            // mask collider between the points blocks sight, while triggers are ignored.
            Vector3 origin = ai.eye != null ? ai.eye.position : ai.transform.position + Vector3.up * 1.6f;
            Vector3 target = player.gameplayCamera != null
                ? player.gameplayCamera.transform.position : player.transform.position + Vector3.up * 1.5f;
            return !Physics.Linecast(origin, target,
                StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore);
        }
        static bool Contact(LassoManAI ai, PlayerControllerB player, float range) =>
            Targetable(ai, player) &&
            Vector3.Distance(ai.transform.position, player.transform.position) <= range &&
            Visible(ai, player);
        // Server-owned target selection. A seen player stays targeted for four seconds after
        // losing sight; otherwise the AI resumes its native player search.
        internal static void Interval(LassoManAI ai) {
            // Only the server selects targets, and nothing happens outside a running arena or once
            // the enemy is dead.
            if (!ai.IsServer || !Arena.Instance.Running || ai.isEnemyDead) return;
            var data = Data(ai);
            var target = ai.targetPlayer;
            bool visibleTarget = Targetable(ai, target) && Visible(ai, target);
            if (visibleTarget) data.LastSeen = Time.realtimeSinceStartup;
            // The target is dropped when untargetable, beyond 40 m, or unseen for over 4 s. For
            // example, a player last seen at t=10 and hidden since is kept until t=14.
            if (!Targetable(ai, target) || Vector3.Distance(ai.transform.position, target.transform.position) > 40 ||
                (!visibleTarget && Time.realtimeSinceStartup - data.LastSeen > 4)) target = null;
            if (target == null) {
                // Keeps the nearest visible candidate within 23 m. range shrinks to each accepted
                // distance, so later players must be closer. Within 3 m facing is ignored; beyond
                // that, only players inside 55° of forward qualify.
                float range = 23;
                foreach (var player in StartOfRound.Instance.allPlayerScripts) {
                    if (!Targetable(ai, player)) continue;
                    Vector3 offset = player.transform.position - ai.transform.position;
                    float distance = offset.magnitude;
                    if (distance < range && (distance <= 3 || Vector3.Angle(ai.transform.forward, offset) <= 55) &&
                        Visible(ai, player)) {
                        range = distance;
                        target = player;
                    }
                }
                // Resetting LastSeen gives a newly found target the full four-second grace.
                if (target != null) data.LastSeen = Time.realtimeSinceStartup;
            }
            ai.targetPlayer = target;
            // Index 1 is the chase state with faster door opening; 0 is roaming with slower doors.
            ai.currentBehaviourStateIndex = target == null ? 0 : 1;
            ai.openDoorSpeedMultiplier = target == null ? .6f : 1.5f;
            if (target != null) {
                // A running search is stopped before chasing. Without a target, a search from the
                // current position starts only if none is in progress.
                if (ai.searchForPlayers.inProgress) ai.StopSearch(ai.searchForPlayers, true);
                ai.SetMovingTowardsTargetPlayer(target);
                return;
            }
            ai.movingTowardsTargetPlayer = false;
            if (!ai.searchForPlayers.inProgress) ai.StartSearch(ai.transform.position, ai.searchForPlayers);
        }
        internal static void Frame(LassoManAI ai) {
            var data = Data(ai);
            if (ai.IsServer) {
                // The fight may only progress while the run is running, the enemy is alive, the
                // vent emergence is finished and no stun is active.
                bool engaged = Arena.Instance.Running && !ai.isEnemyDead && ai.ventAnimationFinished &&
                    ai.stunNormalizedTimer <= 0 && ai.stunnedIndefinitely <= 0;
                var target = ai.targetPlayer;
                // While a pull is in progress the contact range widens from 1.7 m to 2.3 m
                // so the victim stays locked.
                int contact = Contact(ai, target, data.Combat.Pulling ? 2.3f : 1.7f) ? (int)target.playerClientId : -1;
                // A player in contact whose life id differs from the one captured at pull start is
                // treated as a new life, so the pull is not engaged on it.
                if (data.Combat.Pulling && contact >= 0 && Arena.Instance.LifeId(contact) != data.VictimLife)
                    engaged = false;
                // Receive handles the nonzero results: 1 opens the attack window, 2 applies damage
                // and 3 closes the window; 0 means nothing to send.
                int action = data.Combat.Step(Time.deltaTime, contact, engaged);
                // The victim is recorded only here, so later damage and end packets name the same
                // player and life even if contact changes.
                if (action == 1) {
                    data.Victim = contact;
                    data.VictimLife = Arena.Instance.LifeId(contact);
                }
                // Receivers look the enemy up by network id, so nothing is sent unless it is
                // spawned. The pre-increment makes the first sequence 1, above a fresh
                // AppliedSequence of 0.
                if (action != 0 && ai.NetworkObject != null && ai.NetworkObject.IsSpawned) {
                    var packet = new Packet { run = Arena.Instance.RunId, sequence = ++data.Sequence,
                        enemy = ai.NetworkObjectId, action = action, player = data.Victim, life = data.VictimLife };
                    Arena.Instance.Broadcast("lasso-combat", JsonUtility.ToJson(packet));
                }
                // The agent halts when not engaged, while pulling or before AttackUntil, and
                // otherwise moves at 5 when roaming or 6 when chasing.
                if (ai.agent != null && ai.agent.enabled && ai.agent.isOnNavMesh)
                    ai.agent.speed = engaged && !data.Combat.Pulling && Time.realtimeSinceStartup >= data.AttackUntil
                        ? (target == null ? 5 : 6) : 0;
            }
            // Runs on server and clients alike, driven by locally observed movement and the attack
            // window.
            Animate(ai, data);
        }
        static void Animate(LassoManAI ai, State state) {
            var animator = ai.creatureAnimator;
            if (animator == null || !state.Initialized) return;
            if (ai.isEnemyDead) {
                animator.enabled = false;
                return;
            }
            // Speed comes from displacement since the last frame, and the .001 floor prevents
            // division by zero. Stun forces idle. Walking needs more than .12 m/s, and its
            // playback is speed/5 clamped to .65–1.4, so 4 m/s plays at .8.
            float speed = (ai.transform.position - state.PreviousPosition).magnitude / Mathf.Max(.001f, Time.deltaTime);
            state.PreviousPosition = ai.transform.position;
            bool stunned = ai.stunNormalizedTimer > 0 || ai.stunnedIndefinitely > 0;
            int desired = Time.realtimeSinceStartup < state.AttackUntil && !stunned ? 2 :
                speed > .12f && !stunned ? 1 : 0;
            animator.enabled = true;
            animator.speed = desired == 2 ? state.PullingSpeed :
                desired == 1 ? Mathf.Clamp(speed / 5, .65f, AttackDuration) : 1;
            // Crossfading only on a change keeps the current clip from restarting every frame.
            if (state.Animation == desired) return;
            state.Animation = desired;
            string clip = desired == 2 ? "Base Layer.BeginPulling" :
                desired == 1 ? "Base Layer.LassoManWalk" : "Base Layer.LassoManIdle";
            animator.CrossFadeInFixedTime(Animator.StringToHash(clip), .1f, 0);
        }
        [Serializable]
        sealed class Packet {
            /// <summary>
            /// run lets receivers drop packets from other runs, and life pins damage to one life of
            /// the victim.
            /// </summary>
            public int run, sequence, action, player, life;
            public ulong enemy;
        }
        public static void Receive(string kind, string json) {
            if (kind != "lasso-combat" || !Active || NetworkManager.Singleton == null) return;
            var packet = JsonUtility.FromJson<Packet>(json);
            // Rejects packets from another run, actions outside 1–3, and enemies not spawned on
            // this peer.
            if (packet == null || packet.run != Arena.Instance.RunId || packet.action < 1 || packet.action > 3 ||
                !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(packet.enemy, out var network)) return;
            var ai = network.GetComponent<LassoManAI>();
            if (ai == null) return;
            var state = Data(ai);
            // Drops stale or duplicate packets; because state resets per run, this ordering
            // restarts with each run.
            if (packet.sequence <= state.AppliedSequence) return;
            state.AppliedSequence = packet.sequence;
            if (packet.action == 1) state.AttackUntil = Time.realtimeSinceStartup + AttackDuration;
            else if (packet.action == 3) state.AttackUntil = 0;
            // Only action 2 continues, and only on the client whose local player is the named
            // victim, alive, on the same life and not protected.
            if (packet.action != 2 || ai.isEnemyDead || !Arena.Instance.Running) return;
            var local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null || (int)local.playerClientId != packet.player || local.isPlayerDead ||
                Arena.Instance.LifeId(packet.player) != packet.life || Recovery.Protected(local)) return;
            local.DamagePlayer(40, true, true, CauseOfDeath.Strangulation);
        }
        /// <summary>
        /// Harmony reverse patches copy the base EnemyAI methods into these empty stubs, so the
        /// prefixes can call the base logic without LassoManAI's overrides. NoInlining keeps the
        /// stubs callable as real methods.
        /// </summary>
        [HarmonyReversePatch, HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.Update)), MethodImpl(MethodImplOptions.NoInlining)]
        internal static void BaseUpdate(EnemyAI instance) { }
        [HarmonyReversePatch, HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.DoAIInterval)), MethodImpl(MethodImplOptions.NoInlining)]
        internal static void BaseInterval(EnemyAI instance) { }
        [HarmonyReversePatch, HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.HitEnemy)), MethodImpl(MethodImplOptions.NoInlining)]
        internal static void BaseHit(EnemyAI instance, int force, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID) { }
        [HarmonyReversePatch, HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.KillEnemy)), MethodImpl(MethodImplOptions.NoInlining)]
        internal static void BaseKill(EnemyAI instance, bool destroy) { }
        [HarmonyPatch(typeof(LassoManAI), nameof(LassoManAI.Update)), HarmonyPrefix]
        static bool Update(LassoManAI __instance) {
            if (!Active) return true;
            // Runs the base EnemyAI update and then the custom frame; returning false skips
            // LassoManAI.Update.
            BaseUpdate(__instance);
            Frame(__instance);
            return false;
        }
        [HarmonyPatch(typeof(LassoManAI), nameof(LassoManAI.DoAIInterval)), HarmonyPrefix]
        static bool DoInterval(LassoManAI __instance) {
            if (!Active) return true;
            // Target selection runs before the base interval, so the base logic sees this tick's
            // target.
            Interval(__instance);
            BaseInterval(__instance);
            return false;
        }
        [HarmonyPatch(typeof(LassoManAI), "OnCollideWithPlayer"), HarmonyPrefix]
        static bool Collision() => !Active;
        [HarmonyPatch(typeof(LassoManAI), "BeginChasingPlayerServerRpc"), HarmonyPrefix]
        static bool NativeChase() => !Active;
        [HarmonyPatch(typeof(LassoManAI), nameof(EnemyAI.HitEnemy)), HarmonyPrefix]
        static bool Hit(LassoManAI __instance, int force, PlayerControllerB playerWhoHit,
            bool playHitSFX, int hitID) {
            if (!Active) return true;
            BaseHit(__instance, force, playerWhoHit, playHitSFX, hitID);
            // The base hit runs on every peer, but only the server lowers HP, and a force of zero
            // or less does nothing. Reaching 0 HP or below kills via KillEnemyOnOwnerClient.
            if (!__instance.IsServer || __instance.isEnemyDead || force <= 0) return false;
            __instance.enemyHP -= force;
            if (__instance.enemyHP <= 0) __instance.KillEnemyOnOwnerClient();
            return false;
        }
        [HarmonyPatch(typeof(LassoManAI), nameof(EnemyAI.KillEnemy)), HarmonyPrefix]
        static bool Kill(LassoManAI __instance, bool destroy) {
            if (!Active) return true;
            var animator = __instance.creatureAnimator;
            // The base kill runs with no animator visible, and the finally restores it even if
            // that call throws. The animator is then disabled, matching how Animate treats dead
            // enemies.
            __instance.creatureAnimator = null;
            try { BaseKill(__instance, destroy); }
            finally { __instance.creatureAnimator = animator; }
            if (animator != null) animator.enabled = false;
            return false;
        }
    }
}
