/*
 * Handles reviving players partway through an arena run, plus the guards that protect them
 * afterwards and restrict doors and teleporters. The host calls Revive, which skips any
 * run/player/life key it has already issued, spawns a shovel owned by the revived player's client
 * and broadcasts a "revive" JSON packet. Receive checks the packet against the current run and
 * life, starts a five-second shield and runs ApplyWhenPresent. That coroutine resets the player
 * controller through Restore, removes the ragdoll, recounts living players and equips the shovel
 * once it exists. The Harmony patches below read Protected, DoorAllowed and BlockInverse, and they
 * record local entries so Active can stay true for a short time before the arena reports Running.
 * All of this state is static and lasts for the life of the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TheFinalQuota;

internal static class Recovery
{
    /// <summary>
    /// Keys of the form "run:player:life" that the host has already issued; nothing clears them.
    /// Because the key holds RunId and LifeId, the same player can still be revived in a later life
    /// or run.
    /// </summary>
    private static readonly HashSet<string> Issued = new();
    /// <summary>
    /// The same key on the receiving side, so a duplicated broadcast is applied once per peer.
    /// </summary>
    private static readonly HashSet<string> Applied = new();
    /// <summary>
    /// Maps player client id to the realtime second at which that player's shield ends. It is
    /// cleared whenever a packet from a new run arrives.
    /// </summary>
    private static readonly Dictionary<int, float> Shields = new();
    /// <summary>
    /// Resolved once by reflection; if it is null, EquipItem returns false and SelectInventorySlot
    /// does nothing.
    /// </summary>
    private static readonly MethodInfo SwitchSlot = AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot");
    /// <summary>
    /// shieldRun is the run that Shields belongs to (-1 until the first packet). localEntryRun is
    /// the run in which the local player last entered through a door or the inverse teleporter.
    /// </summary>
    private static int shieldRun = -1, localEntryRun = -1;
    private static float localEntryAt;
    private static bool awaitingEntryState;
    private static float lastTip;

    /// <summary>
    /// True while the arena is running. Before that, it is also true for 10 seconds after a local
    /// entry in the same run, outside ship phase. Example: entry at t=100 before Running gives
    /// Active true until t=110. The first time Running is seen, awaitingEntryState is cleared, so
    /// the grace window does not reopen after the run stops.
    /// </summary>
    private static bool Active
    {
        get
        {
            if (!Arena.IsMode || Arena.Instance == null) return false;
            if (Arena.Instance.Running) { awaitingEntryState = false; return true; }
            return awaitingEntryState && localEntryRun == Arena.Instance.RunId && StartOfRound.Instance != null &&
                !StartOfRound.Instance.inShipPhase && Time.realtimeSinceStartup - localEntryAt < 10f;
        }
    }

    /// <summary>
    /// True in arena mode on the moon MoonPolicy.IsArtifice accepts. Revivals then count as
    /// outside, and every door is refused.
    /// </summary>
    private static bool Outdoor => Arena.IsMode && StartOfRound.Instance != null &&
        MoonPolicy.IsArtifice(StartOfRound.Instance.currentLevel.levelID, StartOfRound.Instance.currentLevel.PlanetName);

    /// <summary>
    /// During a round in arena mode, the inverse teleporter is blocked on the outdoor moon, and
    /// elsewhere until Director reports Ready.
    /// </summary>
    private static bool BlockInverse => Arena.IsMode && StartOfRound.Instance != null &&
        !StartOfRound.Instance.inShipPhase && (Outdoor || !Director.Ready);

    private static PlayerControllerB Local =>
        GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    /// <summary>
    /// Bounds-checked lookup, so player ids taken from RPCs or packets give null instead of
    /// throwing.
    /// </summary>
    private static PlayerControllerB Player(int id)
    {
        var start = StartOfRound.Instance;
        if (start == null || start.allPlayerScripts == null || id < 0 || id >= start.allPlayerScripts.Length) return null;
        return start.allPlayerScripts[id];
    }

    /// <summary>
    /// A player counts when registered with the arena as Entered, when inside the factory, or when
    /// it is the local player and has entered in the current run.
    /// </summary>
    private static bool Participant(PlayerControllerB player)
    {
        if (!Active || player == null) return false;
        if (Arena.Instance.Players.TryGetValue((int)player.playerClientId, out var runner) && runner.Entered) return true;
        return player.isInsideFactory || player == Local && localEntryRun == Arena.Instance.RunId;
    }

    public static bool Protected(PlayerControllerB player)
    {
        // A shield recorded in an earlier run never counts, even if its deadline has not passed
        // yet.
        if (!Active || player == null || shieldRun != Arena.Instance.RunId) return false;
        return Shields.TryGetValue((int)player.playerClientId, out var until) && Time.realtimeSinceStartup < until;
    }

    /// <summary>
    /// Host only. The dedupe key runs before any work, so a repeated call for the same life spawns
    /// no second shovel. If the shovel spawn fails, the error is logged and the packet still goes
    /// out with HasShovel false.
    /// </summary>
    public static void Revive(int playerId, Vector3 position, int lifeId)
    {
        if (!Active || !Arena.Instance.IsHost || Player(playerId) == null) return;
        var issue = Arena.Instance.RunId + ":" + playerId + ":" + lifeId;
        if (!Issued.Add(issue)) return;
        // The position is snapped by IndoorPoint, and Outside records the host's view of Outdoor,
        // so every peer restores the player the same way.
        var packet = new Revival { RunId = Arena.Instance.RunId, PlayerId = playerId, LifeId = lifeId,
            Position = IndoorPoint(position), Outside = Outdoor };
        try
        {
            var shovel = Arena.Instance.SpawnItem("shovel", packet.Position + Vector3.up * .3f);
            var network = shovel != null ? shovel.GetComponent<NetworkObject>() : null;
            if (network != null && network.IsSpawned)
            {
                // Ownership goes to the revived player's client. ShovelId lets each peer find the
                // same object later in SpawnedObjects.
                network.ChangeOwnership(Player(playerId).actualClientId);
                packet.ShovelId = network.NetworkObjectId;
                packet.HasShovel = true;
            }
        }
        catch (Exception error) { Plugin.Log.LogWarning("Recovery shovel: " + error.Message); }
        Arena.Instance.Broadcast("revive", JsonUtility.ToJson(packet));
    }

    /// <summary>
    /// Uses the nearest navmesh point within 2 units, but only if it is less than 1.5 units higher
    /// or lower and nothing on mask 256 blocks a line between the two points raised by 0.5.
    /// Example: anchor y=10 and hit y=9.2 gives a 0.8 difference, so the result is the hit plus
    /// 0.1. A hit at y=8 fails the check, so the result is the anchor plus 0.1.
    /// </summary>
    private static Vector3 IndoorPoint(Vector3 anchor)
    {
        if (UnityEngine.AI.NavMesh.SamplePosition(anchor, out var hit, 2f, -1) &&
            Mathf.Abs(hit.position.y - anchor.y) < 1.5f &&
            !Physics.Linecast(anchor + Vector3.up * .5f, hit.position + Vector3.up * .5f, 256, QueryTriggerInteraction.Ignore))
            return hit.position + Vector3.up * .1f;
        return anchor + Vector3.up * .1f;
    }

    public static void Receive(string kind, string json)
    {
        // Runs on every peer that receives the event; other event kinds and events outside an
        // active run are ignored.
        if (kind != "revive" || !Active) return;
        Revival packet;
        try { packet = JsonUtility.FromJson<Revival>(json); }
        catch (Exception error) { Plugin.Log.LogWarning("Invalid recovery event: " + error.Message); return; }
        // The packet must belong to the current run and match the player's current life as Arena
        // tracks it. A life id below 1 is rejected outright.
        if (packet == null || packet.RunId != Arena.Instance.RunId ||
            packet.LifeId < 1 || packet.LifeId != Arena.Instance.LifeId(packet.PlayerId)) return;
        var apply = packet.RunId + ":" + packet.PlayerId + ":" + packet.LifeId;
        // The dedupe runs only after validation, so a rejected packet does not use up its key.
        if (!Applied.Add(apply)) return;
        // Shields only ever holds entries for one run.
        if (shieldRun != packet.RunId) { Shields.Clear(); shieldRun = packet.RunId; }
        // The shield starts at once, before the player object may exist, so the guard patches
        // already apply during the wait.
        Shields[packet.PlayerId] = Time.realtimeSinceStartup + 5f;
        Arena.Instance.StartCoroutine(ApplyWhenPresent(packet));
    }

    private static IEnumerator ApplyWhenPresent(Revival packet)
    {
        // Waits up to 5 seconds for the player slot to exist, and stops early if the run ends.
        var timeout = Time.realtimeSinceStartup + 5f;
        for (PlayerControllerB player; (player = Player(packet.PlayerId)) == null;)
        {
            if (!Active || Time.realtimeSinceStartup >= timeout) yield break;
            yield return null;
        }
        var p = Player(packet.PlayerId); if (p == null || !Active || packet.RunId != Arena.Instance.RunId) yield break;
        // The shield is set again, so its five seconds count from the restore rather than from
        // receipt.
        Shields[packet.PlayerId] = Time.realtimeSinceStartup + 5f;
        try { Restore(p, packet.Position, packet.Outside); }
        catch (Exception error) { Plugin.Log.LogError("Personal recovery failed: " + error); yield break; }
        // The cleanup runs again one frame after Restore, so a body or living count that changes
        // during the restore frame is also corrected.
        yield return null;
        RemoveBody(p); RecountLiving();
        if (packet.HasShovel)
        {
            // Waits up to 5 seconds for the shovel to appear among this peer's spawned objects. If
            // it never appears, or the player has died again, the shovel stays where it was
            // spawned.
            timeout = Time.realtimeSinceStartup + 5f; NetworkObject shovel = null;
            while (Active && packet.RunId == Arena.Instance.RunId && Time.realtimeSinceStartup < timeout)
            {
                if (NetworkManager.Singleton != null &&
                    NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(packet.ShovelId, out shovel)) break;
                yield return null;
            }
            if (shovel != null && !p.isPlayerDead && packet.RunId == Arena.Instance.RunId)
            {
                try { EquipItem(p, shovel.GetComponentInChildren<GrabbableObject>()); }
                catch (Exception error) { Plugin.Log.LogWarning("Shovel remains available at recovery point: " + error.Message); }
            }
        }
    }

    /// <summary>
    /// Order matters here. The pending grab coroutine and private grab flags are cleared first
    /// (fields that don't resolve are skipped through ?.), then any enemy holding the player is
    /// released, then controller state is reset before the teleport and the body and voice cleanup.
    /// </summary>
    private static void Restore(PlayerControllerB p, Vector3 position, bool outside)
    {
        var start = StartOfRound.Instance;
        var grabField = AccessTools.Field(typeof(PlayerControllerB), "grabObjectCoroutine");
        if (grabField?.GetValue(p) is Coroutine grab) p.StopCoroutine(grab);
        grabField?.SetValue(p, null);
        foreach (var name in new[] { "throwingObject", "waitingToDropItem", "grabbedObjectValidated",
            "grabInvalidated", "wasUnderwaterLastFrame" })
            AccessTools.Field(typeof(PlayerControllerB), name)?.SetValue(p, false);
        AccessTools.Field(typeof(PlayerControllerB), "currentlyGrabbingObject")?.SetValue(p, null);
        foreach (var enemy in Object.FindObjectsOfType<EnemyAI>())
            if (enemy.inSpecialAnimationWithPlayer == p || p.inAnimationWithEnemy == enemy)
                try
                {
                    switch (enemy)
                    {
                        // Each enemy type ends its kill animation in its own way; the forest
                        // giant's method is private and is called by reflection.
                        case FlowermanAI flower: flower.FinishKillAnimation(false); break;
                        case MaskedPlayerEnemy masked: masked.FinishKillAnimation(false); break;
                        case ForestGiantAI:
                            AccessTools.Method(typeof(ForestGiantAI), "StopKillAnimation")?.Invoke(enemy, null); break;
                    }
                    // Runs after the type-specific finish, and for every enemy linked to the
                    // player, including types not listed above.
                    enemy.CancelSpecialAnimationWithPlayer();
                }
                catch (Exception error) { Plugin.Log.LogWarning("Release enemy grab: " + error.Message); }
        p.ResetPlayerBloodObjects(true);
        p.isPlayerDead = false;
        p.isPlayerControlled = true;
        p.isClimbingLadder = p.clampLooking = p.inVehicleAnimation = false;
        p.overridePoisonValue = p.disableMoveInput = p.disableLookInput = p.disableInteract = false;
        p.health = 100;
        p.hasBeenCriticallyInjured = p.criticallyInjured = p.bleedingHeavily = false;
        p.enemyWaitingForBodyRagdoll = null;
        // Ship-room and elevator flags can only be true for outdoor revivals inside the ship
        // bounds. Indoor revivals always end up inside the factory.
        p.isInElevator = outside && start.shipBounds.bounds.Contains(position);
        p.isInHangarShipRoom = outside && start.shipInnerRoomBounds.bounds.Contains(position);
        p.isInsideFactory = !outside;
        p.parentedToElevatorLastFrame = false;
        p.overrideGameOverSpectatePivot = null;
        p.setPositionOfDeadPlayer = false;
        p.snapToServerPosition = false;
        p.inShockingMinigame = false;
        p.inSpecialInteractAnimation = false;
        p.freeRotationInInteractAnimation = false;
        p.disableSyncInAnimation = false;
        p.inAnimationWithEnemy = null;
        p.currentTriggerInAnimationWith = null;
        p.activatingItem = p.isGrabbingObjectAnimation = p.queueDiscardObject = false;
        p.isHoldingObject = false;
        p.currentlyHeldObject = p.currentlyHeldObjectServer = null;
        p.twoHanded = p.twoHandedAnimation = false;
        p.holdingWalkieTalkie = p.speakingToWalkieTalkie = false;
        p.isSinking = false;
        p.isUnderwater = false;
        p.sinkingValue = 0f;
        p.sourcesCausingSinking = 0;
        p.hinderedMultiplier = 1f;
        p.isMovementHindered = 0;
        p.externalForceAutoFade = p.externalForces = Vector3.zero;
        p.averageVelocity = 0f;
        p.velocityLastFrame = Vector3.zero;
        p.fallValue = p.fallValueUncapped = 0f;
        p.takingFallDamage = false;
        // 1 is the unloaded base weight, the same floor that EquipItem clamps to.
        p.carryWeight = 1f;
        p.sprintMeter = 1f;
        p.isExhausted = p.isSprinting = false;
        p.drunkness = p.drunknessInertia = p.poison = p.poisonInertia = 0f;
        p.isInGameOverAnimation = 0f;
        // -1 clears any teleporter this player was assigned to.
        p.shipTeleporterId = -1;
        p.voiceMuffledByEnemy = false;
        p.physicsParent = null;
        p.overridePhysicsParent = null;
        p.lastSyncedPhysicsParent = null;
        // Moves the player back under the players container while keeping its world position; the
        // physics parents were cleared just above.
        p.transform.SetParent(start.playersContainer, true);
        p.ResetZAndXRotation();
        if (p.gameplayCamera != null) p.gameplayCamera.transform.localEulerAngles = Vector3.zero;
        if (p.thisController != null) p.thisController.enabled = true;
        if (p.nightVisionRadar != null) p.nightVisionRadar.enabled = false;
        if (p.helmetLight != null) p.helmetLight.enabled = false;
        if (p.statusEffectAudio != null) p.statusEffectAudio.Stop();
        p.DisableJetpackControlsLocally();
        p.DisablePlayerModel(p.gameObject, true, true);
        if (p.playerBodyAnimator != null)
        {
            p.playerBodyAnimator.SetBool("Limp", false);
            p.playerBodyAnimator.SetBool("Grab", false);
            p.playerBodyAnimator.SetBool("cancelHolding", false);
        }
        if (p.mapRadarDotAnimator != null) p.mapRadarDotAnimator.SetBool("dead", false);
        // The teleport runs only after every flag is reset, so it acts on a living, controllable
        // player.
        p.TeleportPlayer(position, false, 0f, true, true); p.Crouch(false);
        RemoveBody(p); RecountLiving(); RestoreVoice(p);
        // Camera, HUD and input state exist only on the owning client, so only that client
        // restores them.
        if (p == Local) RestoreLocal(p);
        start.UpdatePlayerVoiceEffects();
    }

    /// <summary>
    /// Undoes spectator mode on the local client: camera and audio listener, cursor lock, body
    /// model visibility, HUD damage effects, lighting and the sound mixer.
    /// </summary>
    private static void RestoreLocal(PlayerControllerB p)
    {
        var start = StartOfRound.Instance;
        p.hasBegunSpectating = false; p.spectatedPlayerScript = null; p.isFreeCamera = false;
        p.localArmsMatchCamera = true; p.SetInSpecialMenu(false, SpecialHUDMenu.OldPhone);
        p.inTerminalMenu = false;
        start.localClientHasControl = true; start.drowningTimer = 1f;
        start.SetSpectateCameraToGameOverMode(false, p);
        start.SwitchCamera(p.gameplayCamera);
        p.ChangeAudioListenerToObject(p.gameplayCamera.gameObject);
        AccessTools.Field(typeof(PlayerControllerB), "isCameraDisabled")?.SetValue(p, false);
        if (p.thisPlayerModel != null)
            p.thisPlayerModel.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
        if (p.thisPlayerModelArms != null) p.thisPlayerModelArms.enabled = true;
        if (p.mapRadarDirectionIndicator != null) p.mapRadarDirectionIndicator.enabled = true;
        if (p.playerScreen != null) p.playerScreen.enabled = true;
        if (p.playerBodyAnimator != null)
        {
            // Gives the body animator the local-client controller again.
            p.playerBodyAnimator.runtimeAnimatorController = start.localClientAnimatorController;
            p.playerBodyAnimator.ResetTrigger("SpawnPlayer");
            p.playerBodyAnimator.SetTrigger("SA_stopAnimation");
            p.playerBodyAnimator.SetBool("Limp", false);
        }
        if (p.activeAudioListener != null)
        {
            p.activeAudioReverbFilter = p.activeAudioListener.GetComponent<AudioReverbFilter>();
            if (p.activeAudioReverbFilter != null) p.activeAudioReverbFilter.enabled = true;
        }
        p.UpdateSpecialAnimationValue(false, 0, 0f, false);
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        if (p.localVisor != null && p.localVisorTargetPoint != null)
            p.localVisor.SetPositionAndRotation(p.localVisorTargetPoint.position, p.localVisorTargetPoint.rotation);
        var hud = HUDManager.Instance;
        if (hud != null)
        {
            hud.RemoveSpectateUI(); hud.HideHUD(false); hud.UpdateHealthUI(100, false);
            hud.SetCracksOnVisor(100f); hud.SetNearDepthOfFieldEnabled(false);
            hud.setUnderwaterFilter = false; hud.cadaverFilter = 0f; hud.spitOnCameraAlpha = 0f;
            if (hud.audioListenerLowPass != null) hud.audioListenerLowPass.enabled = false;
            if (hud.gasHelmetAnimator != null) hud.gasHelmetAnimator.SetBool("gasEmitting", false);
            if (hud.HUDAnimator != null) hud.HUDAnimator.SetBool("biohazardDamage", false);
            if (hud.gameOverAnimator != null) hud.gameOverAnimator.SetTrigger("revive");
        }
        var presets = Object.FindObjectOfType<AudioReverbPresets>();
        if (presets != null && presets.audioPresets.Length > 2) presets.audioPresets[2].ChangeAudioReverbForPlayer(p);
        // Interior lighting dimness follows isInsideFactory, which Restore has just set.
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.SetInsideLightingDimness(p.isInsideFactory, true);
        if (SoundManager.Instance != null)
        {
            SoundManager.Instance.earsRingingTimer = 0f;
            SoundManager.Instance.alternateEarsRinging = false;
            SoundManager.Instance.SetDiageticMixerSnapshot(0, 1f);
        }
        // Publishes the carryWeight that Restore has just reset.
        start.SendChangedWeightEvent();
    }

    private static void RestoreVoice(PlayerControllerB p)
    {
        // Pitch arrays are indexed by client id. An index past their length skips the pitch reset
        // but not the voice object repair.
        var index = (int)p.playerClientId;
        var sound = SoundManager.Instance;
        if (sound != null && index < sound.playerVoicePitchTargets.Length)
        {
            sound.playerVoicePitchTargets[index] = 1f;
            sound.playerVoicePitchLerpSpeed[index] = 3f;
            sound.SetPlayerPitch(1f, index);
        }
        // Rebuilds the voice playback objects when the player has none, then clears the occlusion
        // low-pass on the voice source.
        if (p.currentVoiceChatIngameSettings == null)
            StartOfRound.Instance.RefreshPlayerVoicePlaybackObjects();
        var settings = p.currentVoiceChatIngameSettings;
        if (settings == null) return;
        if (settings.voiceAudio == null) settings.InitializeComponents();
        if (settings.voiceAudio != null)
        {
            var occlude = settings.voiceAudio.GetComponent<OccludeAudio>();
            if (occlude != null) occlude.overridingLowPass = false;
        }
    }

    /// <summary>
    /// Counts only controlled, living players. Example: four slots with two controlled and alive
    /// give livingPlayers 2 and allPlayersDead false.
    /// </summary>
    private static void RecountLiving()
    {
        var start = StartOfRound.Instance; if (start == null || start.allPlayerScripts == null) return;
        var living = 0; foreach (var p in start.allPlayerScripts)
            if (p != null && p.isPlayerControlled && !p.isPlayerDead) living++;
        start.livingPlayers = living; start.allPlayersDead = living == 0;
    }

    private static void RemoveBody(PlayerControllerB p)
    {
        // Inactive ragdolls are included, so a hidden body for this player is found as well.
        foreach (var body in Object.FindObjectsOfType<RagdollGrabbableObject>(true))
            if (body.bodyID == (int)p.playerClientId)
            {
                // The body is dropped by whoever carries it before it is removed.
                if (body.playerHeldBy != null)
                    body.playerHeldBy.DropAllHeldItems(true, false, false, false, default, default, default, default, default);
                // Only the host despawns the networked body. Other peers just deactivate their
                // local copy.
                if (Arena.Instance.IsHost && body.NetworkObject != null && body.NetworkObject.IsSpawned)
                    body.NetworkObject.Despawn(true);
                else body.gameObject.SetActive(false);
            }
        if (p.deadBody != null) { Object.Destroy(p.deadBody.gameObject); p.deadBody = null; }
    }

    /// <summary>
    /// Puts an item straight into an inventory slot without the normal grab. It returns true if the
    /// item is already in a slot, and false if another player holds it, there is no free slot, or
    /// the requested slot is taken.
    /// </summary>
    internal static bool EquipItem(PlayerControllerB p, GrabbableObject shovel, int requestedSlot = -1)
    {
        if (shovel == null || SwitchSlot == null) return false;
        if (Array.IndexOf(p.ItemSlots, shovel) >= 0) return true;
        if (shovel.isHeld) return false;
        // With no requested slot, the first empty slot is used; a full inventory gives -1 and the
        // method returns false.
        var slot = requestedSlot >= 0 ? requestedSlot : Array.FindIndex(p.ItemSlots, item => item == null);
        if (slot < 0 || slot >= p.ItemSlots.Length || p.ItemSlots[slot] != null) return false;
        shovel.playerHeldBy = p;
        shovel.parentObject = p == Local ? p.localItemHolder : p.serverItemHolder;
        shovel.heldByPlayerOnServer = true; shovel.isHeld = true;
        shovel.isInFactory = p.isInsideFactory; shovel.isInShipRoom = p.isInHangarShipRoom;
        shovel.isInElevator = p.isInElevator; shovel.hasHitGround = false; shovel.EnablePhysics(false);
        SwitchSlot.Invoke(p, new object[] { slot, shovel });
        // Adds the item weight above the base of 1, clamped to the range 1 to 10. Example:
        // carryWeight 1 plus item weight 1.2 gives 1.2.
        p.carryWeight = Mathf.Clamp(p.carryWeight + shovel.itemProperties.weight - 1f, 1f, 10f);
        // Only the owning client runs the client-side grab and sends the weight event.
        if (p == Local)
        {
            AccessTools.Field(typeof(PlayerControllerB), "grabbedObjectValidated")?.SetValue(p, true);
            p.SetItemInElevator(p.isInHangarShipRoom, p.isInElevator, shovel);
            shovel.GrabItemOnClient();
            StartOfRound.Instance.SendChangedWeightEvent();
        }
        return true;
    }

    /// <summary>
    /// A null item makes SwitchToItemSlot only change the selected slot.
    /// </summary>
    internal static void SelectInventorySlot(PlayerControllerB player, int slot)
    {
        SwitchSlot?.Invoke(player, new object[] { slot, null });
    }

    private static void Tip(string body)
    {
        // Tips are limited to one every 2 seconds. Example: a tip at t=50 hides one at t=51, and
        // one at t=52.1 is shown.
        if (Time.realtimeSinceStartup - lastTip < 2f || HUDManager.Instance == null) return;
        lastTip = Time.realtimeSinceStartup;
        HUDManager.Instance.DisplayTip("THE FINAL QUOTA", body, false, false, "LC_Tip1");
    }

    /// <summary>
    /// Checks run in a fixed order, and the first one that fails decides the result and the tip.
    /// Outside arena mode every door is allowed. On the outdoor moon every door is refused. Company
    /// rules are checked next. Entrances then wait for Director.Ready, and exits stay sealed during
    /// the run for participants and anyone inside.
    /// </summary>
    private static bool DoorAllowed(EntranceTeleport door, PlayerControllerB player, bool showTip)
    {
        if (!Arena.IsMode) return true;
        if (Outdoor)
        {
            if (showTip) Tip("ARTIFICE: no interior. Bring shotguns and fight the Old Birds outside. They can now be killed.");
            return false;
        }
        if (!CompanyPolicy.CanUseDoor(CompanyExpedition.Active, door.isEntranceToBuilding))
        {
            if (showTip) Tip("Company expeditions can only be entered with the inverse teleporter.");
            return false;
        }
        if (door.isEntranceToBuilding && !Director.Ready)
        {
            if (showTip) Tip("The complex is being prepared. Wait for READY.");
            return false;
        }
        if (!door.isEntranceToBuilding && Active &&
            (Participant(player) || player != null && player.isInsideFactory))
        {
            if (showTip) Tip("The quota must be paid. Exits are sealed during the run.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// JsonUtility serializes only public fields of a [Serializable] type, so every packet value
    /// has to be a field here.
    /// </summary>
    [Serializable] private sealed class Revival
    {
        public int RunId, PlayerId, LifeId;
        public Vector3 Position;
        public ulong ShovelId;
        public bool HasShovel, Outside;
    }

    [HarmonyPatch(typeof(EntranceTeleport), "TeleportPlayer")]
    private static class DoorLocal
    {
        /// <summary>
        /// Returning false skips the original teleport. __state tells Postfix whether this was a
        /// living local player using an entrance in arena mode.
        /// </summary>
        private static bool Prefix(EntranceTeleport __instance, ref bool __state)
        {
            __state = false;
            if (!DoorAllowed(__instance, Local, true)) return false;
            __state = Arena.IsMode && __instance.isEntranceToBuilding &&
                Local != null && !Local.isPlayerDead;
            return true;
        }
        private static void Postfix(EntranceTeleport __instance, bool __state)
        {
            // An entry counts only if the player is now inside and within 5 units of the paired
            // door's entrance point, which confirms the teleport actually happened.
            if (__state && Local != null && Local.isInsideFactory && __instance.exitScript != null &&
                __instance.exitScript.entrancePoint != null &&
                Vector3.Distance(Local.transform.position, __instance.exitScript.entrancePoint.position) < 5f)
            {
                localEntryRun = Arena.Instance.RunId;
                localEntryAt = Time.realtimeSinceStartup;
                // The grace window in Active opens only when the run has not started yet.
                awaitingEntryState = !Arena.Instance.Running;
                Arena.Instance.Enter(Local, __instance);
            }
        }
    }

    /// <summary>
    /// Applies the door rules to the teleport RPCs on both server and clients, without showing
    /// tips.
    /// </summary>
    [HarmonyPatch]
    private static class DoorNetwork
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EntranceTeleport), "TeleportPlayerServerRpc");
            yield return AccessTools.Method(typeof(EntranceTeleport), "TeleportPlayerClientRpc");
        }
        private static bool Prefix(EntranceTeleport __instance, int playerObj)
            => DoorAllowed(__instance, Player(playerObj), false);

        /// <summary>
        /// Only the host registers remote entries, using the same 5-unit landing check as
        /// DoorLocal.
        /// </summary>
        private static void Postfix(EntranceTeleport __instance, int playerObj)
        {
            var player = Player(playerObj);
            if (Arena.IsMode && Arena.Instance.IsHost && __instance.isEntranceToBuilding && player != null &&
                !player.isPlayerDead && player.isInsideFactory && __instance.exitScript != null &&
                __instance.exitScript.entrancePoint != null &&
                Vector3.Distance(player.transform.position, __instance.exitScript.entrancePoint.position) < 5f)
                Arena.Instance.EnterAt(player, player.transform.position);
        }
    }

    /// <summary>
    /// While shielded, damage and kill calls on this player are skipped.
    /// </summary>
    [HarmonyPatch]
    private static class LocalDamageGuards
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerControllerB), "DamagePlayer");
            yield return AccessTools.Method(typeof(PlayerControllerB), "KillPlayer");
        }
        private static bool Prefix(PlayerControllerB __instance) => !Protected(__instance);
    }

    [HarmonyPatch(typeof(PlayerControllerB), "AllowPlayerDeath")]
    private static class AllowDeathGuard
    {
        /// <summary>
        /// Reports that death is not allowed while the player is shielded.
        /// </summary>
        private static bool Prefix(PlayerControllerB __instance, ref bool __result)
        {
            if (!Protected(__instance)) return true;
            __result = false; return false;
        }
    }

    [HarmonyPatch]
    private static class RemoteDeathGuards
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerControllerB), "KillPlayerServerRpc");
            yield return AccessTools.Method(typeof(PlayerControllerB), "KillPlayerClientRpc");
        }
        /// <summary>
        /// The RPC's playerId is resolved through Player, so an out-of-range id leaves the RPC
        /// running.
        /// </summary>
        private static bool Prefix(int playerId) => !Protected(Player(playerId));
    }

    [HarmonyPatch(typeof(EnemyAI), "PlayerIsTargetable")]
    private static class TargetGuard
    {
        /// <summary>
        /// Shielded players cannot be targeted by any enemy.
        /// </summary>
        private static bool Prefix(PlayerControllerB playerScript, ref bool __result)
        {
            if (!Protected(playerScript)) return true;
            __result = false; return false;
        }
    }

    [HarmonyPatch(typeof(EnemyAI), "MeetsStandardPlayerCollisionConditions")]
    private static class CollisionGuard
    {
        /// <summary>
        /// A null result means the enemy treats the collision as if no player touched it.
        /// </summary>
        private static bool Prefix(Collider other, ref PlayerControllerB __result)
        {
            if (other == null || !Protected(other.GetComponent<PlayerControllerB>())) return true;
            __result = null; return false;
        }
    }

    [HarmonyPatch]
    private static class GrabGuards
    {
        /// <summary>
        /// DeclaredMethod only finds methods declared on each type itself; names a type lacks are
        /// skipped.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var type in new[] { typeof(FlowermanAI), typeof(MaskedPlayerEnemy), typeof(ForestGiantAI) })
                foreach (var name in new[] { "KillPlayerAnimationServerRpc", "KillPlayerAnimationClientRpc",
                    "GrabPlayerServerRpc", "GrabPlayerClientRpc" })
                {
                    var method = AccessTools.DeclaredMethod(type, name);
                    if (method != null) yield return method;
                }
        }
        /// <summary>
        /// Assumes an int first argument is the player id; calls without one run normally.
        /// </summary>
        private static bool Prefix(object[] __args)
        {
            if (__args.Length > 0 && __args[0] is int id) return !Protected(Player(id));
            return true;
        }
    }

    [HarmonyPatch]
    private static class TeleporterButtons
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ShipTeleporter), "PressTeleportButtonOnLocalClient");
            yield return AccessTools.Method(typeof(ShipTeleporter), "PressTeleportButtonServerRpc");
            yield return AccessTools.Method(typeof(ShipTeleporter), "PressTeleportButtonClientRpc");
        }
        /// <summary>
        /// In arena mode the normal teleporter button is always refused, and the inverse one is
        /// refused while BlockInverse holds. Outside arena mode both run normally.
        /// </summary>
        private static bool Prefix(ShipTeleporter __instance)
        {
            if (__instance.isInverseTeleporter) return !BlockInverse;
            return !Arena.IsMode;
        }
    }

    [HarmonyPatch(typeof(ShipTeleporter), nameof(ShipTeleporter.CanUseInverseTeleporter))]
    private static class InverseAvailability
    {
        /// <summary>
        /// During a company expedition the original check is replaced. It requires a finished
        /// dungeon, a baked navmesh and at least one inside AI node. In other cases the original
        /// runs unless BlockInverse holds.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (CompanyExpedition.Active)
            {
                var round = RoundManager.Instance;
                __result = !BlockInverse && !StartOfRound.Instance.inShipPhase && round != null &&
                    !round.dungeonIsGenerating && round.dungeonCompletedGenerating && round.bakedNavMesh &&
                    round.insideAINodes != null && round.insideAINodes.Length > 0;
                return false;
            }
            if (!BlockInverse) return true;
            __result = false; return false;
        }
    }

    [HarmonyPatch]
    private static class InverseCompletionGuards
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var name in new[] { "TeleportPlayerOutWithInverseTeleporter", "TeleportPlayerOutServerRpc",
                "TeleportPlayerOutClientRpc", "TeleportPlayerBodyOutServerRpc", "TeleportPlayerBodyOutClientRpc" })
                yield return AccessTools.Method(typeof(ShipTeleporter), name);
        }
        /// <summary>
        /// Blocks the whole inverse teleport chain, including bodies, under the same condition as
        /// the button.
        /// </summary>
        private static bool Prefix() => !BlockInverse;
    }

    [HarmonyPatch(typeof(ShipTeleporter), "TeleportPlayerOutWithInverseTeleporter")]
    private static class RememberInverseDestination
    {
        /// <summary>
        /// An inverse teleport counts as an entry when the living player lands inside within 3
        /// units of teleportPos. The local player opens the grace window, and the host or the local
        /// client registers the entry with the arena.
        /// </summary>
        private static void Postfix(int playerObj, Vector3 teleportPos)
        {
            var player = Player(playerObj);
            if (!Arena.IsMode || Arena.Instance == null || player == null || player.isPlayerDead ||
                !player.isInsideFactory || StartOfRound.Instance == null ||
                StartOfRound.Instance.inShipPhase) return;
            if (Vector3.Distance(player.transform.position, teleportPos) > 3f) return;
            if (player == Local)
            {
                localEntryRun = Arena.Instance.RunId;
                localEntryAt = Time.realtimeSinceStartup;
                awaitingEntryState = !Arena.Instance.Running;
            }
            if (player == Local || Arena.Instance.IsHost) Arena.Instance.EnterAt(player, teleportPos);
        }
    }

    [HarmonyPatch(typeof(ShipTeleporter), "beamUpPlayer")]
    private static class NormalTeleportCharge
    {
        private static void Postfix(ref IEnumerator __result)
        {
            // The target is fixed when the beam coroutine is created, from the player currently
            // shown on the map screen.
            var target = StartOfRound.Instance != null && StartOfRound.Instance.mapScreen != null
                ? StartOfRound.Instance.mapScreen.targetedPlayer : null;
            __result = ChargeGuard(__result, target);
        }
        /// <summary>
        /// Runs the original beam one step at a time while arena mode is off. If the mode is on, or
        /// turns on before a later step, the rest is dropped: the target's teleporter assignment
        /// and particles are cleared and the original coroutine is disposed.
        /// </summary>
        private static IEnumerator ChargeGuard(IEnumerator original, PlayerControllerB target)
        {
            while (!Arena.IsMode)
            {
                if (!original.MoveNext()) yield break;
                yield return original.Current;
            }
            if (target != null)
            {
                target.shipTeleporterId = -1;
                if (target.beamUpParticle != null) target.beamUpParticle.Stop();
                if (target.deadBody != null && target.deadBody.beamUpParticle != null)
                    target.deadBody.beamUpParticle.Stop();
            }
            (original as IDisposable)?.Dispose();
        }
    }
}
