// Stand-in for the host game's indoor hazards (mine, turret, spike trap: spawned from the level's
// hazard list and identified by their component) and the Company's deposit desk. Plain state
// changes named by each method; written from the plug-in's callers.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Landmine : NetworkBehaviour { }
public class Turret : NetworkBehaviour { }
public class SpikeRoofTrap : NetworkBehaviour { }

/// <summary>The Company's counter: when it attacks, it grabs and kills the players within reach.</summary>
public class DepositItemsDesk : NetworkBehaviour
{
    public const float AttackRange = 6f;

    public void Attack()
    {
        if (IsServer) AttackPlayersServerRpc();
    }

    public void AttackPlayersServerRpc()
    {
        if (IsServer) AttackPlayersClientRpc();
    }

    /// <summary>Each peer offers its own player if it stands within reach.</summary>
    public void AttackPlayersClientRpc()
    {
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null && !local.isPlayerDead && Vector3.Distance(local.transform.position, transform.position) < AttackRange)
            CheckAnimationGrabPlayerServerRpc(0, (int)local.playerClientId);
    }

    public void CheckAnimationGrabPlayerServerRpc(int monsterAnimationID, int playerID)
    {
        if (IsServer) ConfirmAnimationGrabPlayerClientRpc(monsterAnimationID, playerID);
    }

    public void ConfirmAnimationGrabPlayerClientRpc(int monsterAnimationID, int playerID)
    {
        var start = StartOfRound.Instance;
        if (start == null || start.allPlayerScripts == null || playerID < 0 || playerID >= start.allPlayerScripts.Length) return;
        var player = start.allPlayerScripts[playerID];
        if (player != null && player.IsOwner && !player.isPlayerDead) player.KillPlayer(Vector3.zero, false, CauseOfDeath.Mauling);
    }
}
