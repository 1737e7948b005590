// Stand-in for the host game's doors into and out of the interior and its interact triggers. Not the game's code;
// written from the plug-in's callers.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// One side of a door pair: the outside door of an entrance (isEntranceToBuilding) or its inside door, sharing
/// entranceId. Using it moves the player to the other side's entrancePoint.
/// </summary>
public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
    public EntranceTeleport exitScript;
    public Animator thisEntranceAnimator;

    /// <summary>Finds the other side of this door.</summary>
    public bool FindExitPoint()
    {
        foreach (var door in FindObjectsOfType<EntranceTeleport>(true))
            if (door != this && door.entranceId == entranceId && door.isEntranceToBuilding != isEntranceToBuilding)
            {
                exitScript = door;
                return true;
            }
        return false;
    }

    /// <summary>The local player goes through this door; then every peer learns of it.</summary>
    public void TeleportPlayer()
    {
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local == null || local.isPlayerDead || (exitScript == null && !FindExitPoint()) || exitScript.entrancePoint == null) return;
        Move(local);
        TeleportPlayerServerRpc((int)local.playerClientId);
    }

    public void TeleportPlayerServerRpc(int playerObj)
    {
        if (IsServer) TeleportPlayerClientRpc(playerObj);
    }

    /// <summary>Moves that player to the other side (the local player already went through).</summary>
    public void TeleportPlayerClientRpc(int playerObj)
    {
        var round = StartOfRound.Instance;
        if (round == null || playerObj < 0 || playerObj >= round.allPlayerScripts.Length) return;
        var player = round.allPlayerScripts[playerObj];
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || player == local || (exitScript == null && !FindExitPoint()) || exitScript.entrancePoint == null) return;
        Move(player);
    }

    void Move(PlayerControllerB player)
    {
        player.TeleportPlayer(exitScript.entrancePoint.position);
        player.isInsideFactory = isEntranceToBuilding;
        player.isInElevator = player.isInHangarShipRoom = false;
    }
}

public class InteractTrigger : NetworkBehaviour
{
    public bool interactable = true;
    public string hoverTip = "";
}
