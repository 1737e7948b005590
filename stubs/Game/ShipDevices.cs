// Stand-in for the host game's ship devices: the item drop ship, the two teleporters and the ship's
// map screen. Plain state changes named by each method; written from the plug-in's callers.
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Delivers the terminal's orders: once the ship has landed and items are ordered, the server
/// lands the drop ship, which drops the items after LandingTime and flies off after StayTime.
/// </summary>
public class ItemDropship : NetworkBehaviour
{
    public const float LandingTime = 3f;
    public const float StayTime = 20f;
    public bool deliveringOrder;
    public bool shipLanded;
    public float shipTimer;
    public Transform[] itemSpawnPositions = new Transform[0];
    readonly List<int> itemsToDeliver = new List<int>();
    Terminal terminal;

    public void Update()
    {
        if (!IsServer) return;
        if (terminal == null) terminal = FindObjectOfType<Terminal>();
        var round = StartOfRound.Instance;
        if (!deliveringOrder)
        {
            if (terminal != null && terminal.orderedItemsFromTerminal.Count > 0 && round != null &&
                round.shipHasLanded && !round.shipIsLeaving && !round.inShipPhase)
                LandShipOnServer();
            return;
        }
        shipTimer += Time.deltaTime;
        if (!shipLanded && shipTimer >= LandingTime)
        {
            shipLanded = true;
            DropItems();
        }
        if (shipTimer >= StayTime)
        {
            deliveringOrder = shipLanded = false;
            shipTimer = 0f;
        }
    }

    /// <summary>Takes every item ordered so far aboard and starts the landing.</summary>
    void LandShipOnServer()
    {
        if (terminal == null) terminal = FindObjectOfType<Terminal>();
        itemsToDeliver.Clear();
        if (terminal != null)
        {
            itemsToDeliver.AddRange(terminal.orderedItemsFromTerminal);
            terminal.orderedItemsFromTerminal.Clear();
            terminal.numberOfItemsInDropship = 0;
        }
        shipTimer = 0f;
        shipLanded = false;
        deliveringOrder = true;
    }

    void DropItems()
    {
        for (int i = 0; i < itemsToDeliver.Count; i++)
        {
            int index = itemsToDeliver[i];
            if (terminal == null || index < 0 || index >= terminal.buyableItemsList.Length || terminal.buyableItemsList[index] == null) continue;
            var spot = itemSpawnPositions.Length > 0 && itemSpawnPositions[i % itemSpawnPositions.Length] != null
                ? itemSpawnPositions[i % itemSpawnPositions.Length].position : transform.position;
            var parent = StartOfRound.Instance != null ? StartOfRound.Instance.propsContainer : null;
            var item = Instantiate(terminal.buyableItemsList[index].spawnPrefab, spot, Quaternion.identity, parent);
            var grabbable = item.GetComponent<GrabbableObject>();
            if (grabbable != null) grabbable.fallTime = 0f;
            var network = item.GetComponent<NetworkObject>();
            if (network != null) network.Spawn();
        }
        itemsToDeliver.Clear();
    }
}

/// <summary>
/// The normal teleporter beams the player on the ship's map screen back to its pad; the inverse
/// teleporter sends the players on its pad (or, with the pad empty, the one who pressed) to a
/// random inside AI node.
/// </summary>
public class ShipTeleporter : NetworkBehaviour
{
    public const float PadRadius = 1.5f;
    public const float BeamUpTime = 3f;
    public bool isInverseTeleporter;
    public Transform teleporterPosition;
    PlayerControllerB pressedBy;

    Vector3 Pad => teleporterPosition != null ? teleporterPosition.position : transform.position;

    public void PressTeleportButtonOnLocalClient()
    {
        if (isInverseTeleporter && !CanUseInverseTeleporter()) return;
        pressedBy = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        PressTeleportButtonServerRpc();
    }

    public void PressTeleportButtonServerRpc()
    {
        if (IsServer) PressTeleportButtonClientRpc();
    }

    public void PressTeleportButtonClientRpc()
    {
        if (!isInverseTeleporter)
        {
            StartCoroutine(beamUpPlayer());
            return;
        }
        var start = StartOfRound.Instance;
        var nodes = RoundManager.Instance != null ? RoundManager.Instance.insideAINodes : null;
        if (start == null || nodes == null || nodes.Length == 0) return;
        var onPad = new List<PlayerControllerB>();
        foreach (var player in start.allPlayerScripts)
            if (player != null && player.isPlayerControlled && !player.isPlayerDead && Vector3.Distance(player.transform.position, Pad) < PadRadius)
                onPad.Add(player);
        if (onPad.Count == 0 && pressedBy != null && !pressedBy.isPlayerDead) onPad.Add(pressedBy);
        pressedBy = null;
        foreach (var player in onPad)
        {
            var node = nodes[Random.Range(0, nodes.Length)];
            if (node != null) TeleportPlayerOutServerRpc((int)player.playerClientId, node.transform.position);
        }
    }

    /// <summary>Usable while the ship is down and the interior has AI nodes to send players to.</summary>
    public bool CanUseInverseTeleporter()
    {
        var start = StartOfRound.Instance;
        var round = RoundManager.Instance;
        return start != null && !start.inShipPhase && round != null && round.insideAINodes != null && round.insideAINodes.Length > 0;
    }

    public void TeleportPlayerOutServerRpc(int playerObj, Vector3 teleportPos)
    {
        if (IsServer) TeleportPlayerOutClientRpc(playerObj, teleportPos);
    }

    public void TeleportPlayerOutClientRpc(int playerObj, Vector3 teleportPos) => TeleportPlayerOutWithInverseTeleporter(playerObj, teleportPos);

    /// <summary>Puts a living player inside the building at the position.</summary>
    public void TeleportPlayerOutWithInverseTeleporter(int playerObj, Vector3 teleportPos)
    {
        var player = PlayerById(playerObj);
        if (player == null || player.isPlayerDead) return;
        player.isInElevator = player.isInHangarShipRoom = false;
        player.isInsideFactory = true;
        player.TeleportPlayer(teleportPos, false, 0f, false, true);
    }

    public void TeleportPlayerBodyOutServerRpc(int playerObj, Vector3 teleportPos)
    {
        if (IsServer) TeleportPlayerBodyOutClientRpc(playerObj, teleportPos);
    }

    /// <summary>Moves a dead player's body to the position.</summary>
    public void TeleportPlayerBodyOutClientRpc(int playerObj, Vector3 teleportPos)
    {
        var player = PlayerById(playerObj);
        if (player != null && player.deadBody != null) player.deadBody.transform.position = teleportPos;
    }

    /// <summary>Beams the map screen's player (or their body) to the pad after BeamUpTime.</summary>
    IEnumerator beamUpPlayer()
    {
        var start = StartOfRound.Instance;
        var target = start != null && start.mapScreen != null ? start.mapScreen.targetedPlayer : null;
        if (target == null) yield break;
        target.shipTeleporterId = 1;
        yield return new WaitForSecondsRealtime(BeamUpTime);
        if (target.isPlayerDead)
        {
            if (target.deadBody != null) target.deadBody.transform.position = Pad;
        }
        else
        {
            target.isInsideFactory = false;
            target.isInElevator = target.isInHangarShipRoom = true;
            target.TeleportPlayer(Pad, false, 0f, false, true);
        }
        target.shipTeleporterId = -1;
    }

    static PlayerControllerB PlayerById(int playerId)
    {
        var start = StartOfRound.Instance;
        if (start == null || start.allPlayerScripts == null || playerId < 0 || playerId >= start.allPlayerScripts.Length) return null;
        return start.allPlayerScripts[playerId];
    }
}

/// <summary>The ship's map screen: its camera, clip planes and the player it follows.</summary>
public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera mapCamera;
    public float cameraNearPlane = 0.3f;
    public float cameraFarPlane = 30f;
    public PlayerControllerB targetedPlayer;
}
