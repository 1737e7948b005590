// Stand-in for the host game's enemy species: each class overrides only what it does differently
// from EnemyAI. Species that can die derive from MortalEnemyAI, whose HitEnemy lowers their HP; the others take hits
// without harm. Plain state changes named by each method; written from the plug-in's callers.
using GameNetcodeStuff;
using UnityEngine;

/// <summary>
/// Gives each enemy species the plug-in touches a small behaviour on top of EnemyAI or
/// MortalEnemyAI: hunting players within a fixed range each AI interval, killing or grabbing on
/// contact, and switching behaviour states. Methods named ServerRpc or ClientRpc here are plain
/// calls that run only on the calling peer. In Netcode for GameObjects a ServerRpc is sent to and
/// run on the server, and a ClientRpc runs on every client. So a ServerRpc here that checks
/// IsServer does nothing when a client calls it.
/// </summary>
public class LassoManAI : EnemyAI
{
    public override void Update()
    {
        base.Update();
        if (agent != null && !isEnemyDead) agent.speed = currentBehaviourStateIndex == 1 ? 6f : 3f;
    }

    public override void DoAIInterval()
    {
        var before = targetPlayer;
        HuntNearestPlayer(20f);
        if (targetPlayer != null && targetPlayer != before) BeginChasingPlayerServerRpc((int)targetPlayer.playerClientId);
        else if (targetPlayer == null && currentBehaviourStateIndex != 0) SwitchToBehaviourState(0);
        base.DoAIInterval();
    }

    public void BeginChasingPlayerServerRpc(int playerObjectId)
    {
        var player = PlayerById(playerObjectId);
        if (player == null) return;
        SwitchToBehaviourState(1);
        SetMovingTowardsTargetPlayer(player);
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        var player = MeetsStandardPlayerCollisionConditions(other, inSpecialAnimation);
        if (player != null) BeginKillAnimation(player, CauseOfDeath.Strangulation);
    }

    // The lasso man takes hits without harm and dies like any enemy.
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) =>
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);

    public override void KillEnemy(bool destroy = false) => base.KillEnemy(destroy);
}

/// <summary>The mech: grabs and torches a touching player, aims and fires at its target, stomps; it takes hits without harm.</summary>
public class RadMechAI : EnemyAI
{
    public bool isAlerted;
    public bool attemptingGrab;
    public bool blowtorchActivated;
    public bool aimingGun;
    public int shotsFired;
    public int broadcastClipIndex;

    void LateUpdate()
    {
        if (!isEnemyDead) isAlerted = targetPlayer != null;
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        var player = MeetsStandardPlayerCollisionConditions(other, inSpecialAnimation);
        if (player == null) return;
        targetPlayer = player;
        StartGrabAttempt();
    }

    public void StartGrabAttempt()
    {
        if (inSpecialAnimation || attemptingGrab) return;
        StartGrabAttemptClientRpc();
        AttemptGrabIfClose();
    }

    public void StartGrabAttemptClientRpc() => attemptingGrab = true;

    public void AttemptGrabIfClose()
    {
        attemptingGrab = false;
        if (targetPlayer != null && PlayerIsTargetable(targetPlayer) && Vector3.Distance(transform.position, targetPlayer.transform.position) < 3f)
            GrabPlayerServerRpc((int)targetPlayer.playerClientId);
    }

    public void GrabPlayerServerRpc(int playerId)
    {
        // On a client this returns without grabbing anyone. A Netcode ServerRpc called from a
        // client would be sent to the server, which would then tell the clients.
        if (IsServer) GrabPlayerClientRpc(playerId);
    }

    public void GrabPlayerClientRpc(int playerId)
    {
        var player = PlayerById(playerId);
        if (player != null) BeginTorchPlayer(player);
    }

    public void BeginTorchPlayer(PlayerControllerB playerBeingTorched)
    {
        EnableBlowtorch(true);
        BeginKillAnimation(playerBeingTorched, CauseOfDeath.Blast);
    }

    public void CancelTorchPlayerAnimation()
    {
        EnableBlowtorch(false);
        CancelSpecialAnimationWithPlayer();
    }

    public void EnableBlowtorch(bool enable) => blowtorchActivated = enable;

    public void ChangeBroadcastClipClientRpc(int clipIndex) => broadcastClipIndex = clipIndex;

    /// <summary>Aims at the target and fires one shot; the target's own peer takes the damage.</summary>
    public void AimAndShootCycle()
    {
        aimingGun = targetPlayer != null && PlayerIsTargetable(targetPlayer);
        if (!aimingGun) return;
        shotsFired++;
        if (targetPlayer.IsOwner) targetPlayer.DamagePlayer(30, true, true, CauseOfDeath.Blast);
    }

    /// <summary>A footstep: the local player under the foot takes damage.</summary>
    public void Stomp()
    {
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && PlayerIsTargetable(local) && Vector3.Distance(transform.position, local.transform.position) < 2f)
            local.DamagePlayer(30, true, true, CauseOfDeath.Mauling);
    }
}

public class MouthDogAI : MortalEnemyAI
{
    public override void Start() => base.Start();

    public override void DoAIInterval()
    {
        HuntNearestPlayer(30f);
        base.DoAIInterval();
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        var player = MeetsStandardPlayerCollisionConditions(other);
        if (player != null) player.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
    }
}

/// <summary>
/// The box: state 0 waits while players are near, state 1 winds up (the theme plays while popUpTimer
/// runs down), state 2 chases and kills on contact. It takes hits without harm.
/// </summary>
public class JesterAI : EnemyAI
{
    public AudioSource farAudio;
    public AudioClip popGoesTheWeaselTheme;
    public AudioClip popUpSFX;
    public float beginCrankingTimer = 10f;
    public float crankingTime = 20f;
    public float popUpTimer;

    public override void Update()
    {
        base.Update();
        if (isEnemyDead || !RunsAI) return;
        if (currentBehaviourStateIndex == 0)
        {
            if (!AnyTargetablePlayerNear(15f)) return;
            beginCrankingTimer -= Time.deltaTime;
            if (beginCrankingTimer > 0f) return;
            popUpTimer = crankingTime;
            if (farAudio != null) { farAudio.clip = popGoesTheWeaselTheme; farAudio.Play(); }
            SwitchToBehaviourState(1);
        }
        else if (currentBehaviourStateIndex == 1 && stunNormalizedTimer <= 0f)
        {
            popUpTimer -= Time.deltaTime;
            if (popUpTimer > 0f) return;
            if (farAudio != null) farAudio.Stop();
            if (creatureSFX != null && popUpSFX != null) creatureSFX.PlayOneShot(popUpSFX);
            SwitchToBehaviourState(2);
        }
    }

    public override void DoAIInterval()
    {
        if (currentBehaviourStateIndex == 2)
        {
            HuntNearestPlayer(60f);
            if (targetPlayer == null) { SwitchToBehaviourState(0); beginCrankingTimer = 10f; }
        }
        else
        {
            moveTowardsDestination = movingTowardsTargetPlayer = false;
            targetPlayer = null;
            if (searchForPlayers.inProgress) StopSearch(searchForPlayers);
        }
        base.DoAIInterval();
    }

    bool AnyTargetablePlayerNear(float range)
    {
        var start = StartOfRound.Instance;
        if (start == null || start.allPlayerScripts == null) return false;
        foreach (var player in start.allPlayerScripts)
            if (PlayerIsTargetable(player) && Vector3.Distance(transform.position, player.transform.position) < range) return true;
        return false;
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        if (currentBehaviourStateIndex != 2) return;
        var player = MeetsStandardPlayerCollisionConditions(other, inSpecialAnimation);
        if (player != null) KillPlayerServerRpc((int)player.playerClientId);
    }

    public void KillPlayerServerRpc(int playerId)
    {
        // The same direct call: a client's touch kills no one here, while a Netcode ServerRpc
        // would pass the kill to the server.
        if (IsServer) KillPlayerClientRpc(playerId);
    }

    public void KillPlayerClientRpc(int playerId) => BeginKillAnimation(PlayerById(playerId), CauseOfDeath.Mauling);
}

public class NutcrackerEnemyAI : MortalEnemyAI
{
    public override void DoAIInterval()
    {
        HuntNearestPlayer(25f);
        base.DoAIInterval();
    }
}

public class HoarderBugAI : MortalEnemyAI
{
    public override void DoAIInterval()
    {
        HuntNearestPlayer(10f);
        base.DoAIInterval();
    }
}

public class SandSpiderAI : MortalEnemyAI
{
    public override void DoAIInterval()
    {
        HuntNearestPlayer(15f);
        base.DoAIInterval();
    }
}

public class CrawlerAI : MortalEnemyAI
{
    public override void DoAIInterval()
    {
        HuntNearestPlayer(25f);
        base.DoAIInterval();
    }
}

public class FlowermanAI : MortalEnemyAI
{
    public override void DoAIInterval()
    {
        HuntNearestPlayer(20f);
        base.DoAIInterval();
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        var player = MeetsStandardPlayerCollisionConditions(other, inSpecialAnimation);
        if (player != null) KillPlayerAnimationServerRpc((int)player.playerClientId);
    }

    public void KillPlayerAnimationServerRpc(int playerObjectId)
    {
        if (IsServer) KillPlayerAnimationClientRpc(playerObjectId);
    }

    public void KillPlayerAnimationClientRpc(int playerObjectId) => BeginKillAnimation(PlayerById(playerObjectId), CauseOfDeath.Strangulation);

    public void FinishKillAnimation(bool carryingBody = false) => CancelSpecialAnimationWithPlayer();
}

public class MaskedPlayerEnemy : MortalEnemyAI
{
    public override void DoAIInterval()
    {
        HuntNearestPlayer(20f);
        base.DoAIInterval();
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        var player = MeetsStandardPlayerCollisionConditions(other, inSpecialAnimation);
        if (player != null) KillPlayerAnimationServerRpc((int)player.playerClientId);
    }

    public void KillPlayerAnimationServerRpc(int playerObjectId)
    {
        if (IsServer) KillPlayerAnimationClientRpc(playerObjectId);
    }

    public void KillPlayerAnimationClientRpc(int playerObjectId) => BeginKillAnimation(PlayerById(playerObjectId), CauseOfDeath.Strangulation);

    public void FinishKillAnimation(bool killedPlayer = false) => CancelSpecialAnimationWithPlayer();
}

/// <summary>The giant grabs a touching player and takes hits without harm.</summary>
public class ForestGiantAI : EnemyAI
{
    public override void OnCollideWithPlayer(Collider other)
    {
        var player = MeetsStandardPlayerCollisionConditions(other, inSpecialAnimation);
        if (player != null) GrabPlayerServerRpc((int)player.playerClientId);
    }

    public void GrabPlayerServerRpc(int playerId)
    {
        if (IsServer) GrabPlayerClientRpc(playerId);
    }

    public void GrabPlayerClientRpc(int playerId) => BeginKillAnimation(PlayerById(playerId), CauseOfDeath.Mauling);

    void StopKillAnimation() => CancelSpecialAnimationWithPlayer();
}

/// <summary>The bush wolf lives at the biggest weed patch and heads there when it starts.</summary>
public class BushWolfEnemy : MortalEnemyAI
{
    public override void Start()
    {
        base.Start();
        var mold = FindObjectOfType<MoldSpreadManager>();
        if (mold != null) SetDestinationToPosition(mold.mostHiddenPosition);
    }
}

/// <summary>The butler dies to hits and releases its bees where its body lies.</summary>
public class ButlerEnemyAI : MortalEnemyAI
{
    public EnemyType butlerBeesEnemyType;


    public override void KillEnemy(bool destroy = false)
    {
        bool wasDead = isEnemyDead;
        base.KillEnemy(destroy);
        if (!wasDead && isEnemyDead && !destroy && IsServer && butlerBeesEnemyType != null && RoundManager.Instance != null)
            RoundManager.Instance.SpawnEnemyGameObject(transform.position, 0f, -1, butlerBeesEnemyType);
    }
}

public class ButlerBeesEnemyAI : EnemyAI { }
public class TestEnemy : EnemyAI { }
public class DressGirlAI : EnemyAI { }
public class SpringManAI : EnemyAI { }
public class SandWormAI : EnemyAI { }
public class BlobAI : EnemyAI { }

public class PufferAI : MortalEnemyAI { }

public class ClaySurgeonAI : MortalEnemyAI { }

public class CaveDwellerAI : MortalEnemyAI { }

public class CentipedeAI : MortalEnemyAI { }
