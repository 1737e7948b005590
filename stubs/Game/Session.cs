// Stand-in for the host game's session classes: the network manager wrapper that hosts, joins, approves
// connections and saves, and the main menu. Not the game's code; written from the plug-in's callers.
using System.Collections;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public string currentSaveFileName = "LCSaveFile1";
    public int gameVersionNum = 1;
    public int maxPlayers = 4;
    public PlayerControllerB localPlayerController;

    void Awake() { Instance = this; }

    void Start() { RegisterApproval(); }

    void OnDestroy() { if (Instance == this) Instance = null; }

    void RegisterApproval()
    {
        if (NetworkManager.Singleton != null) NetworkManager.Singleton.ConnectionApprovalCallback = ConnectionApproval;
    }

    public void StartHost()
    {
        RegisterApproval();
        NetworkManager.Singleton.StartHost();
    }

    /// <summary>
    /// The connection payload starts with this game's version; joining the host's lobby takes a frame, and then
    /// the NetworkManager connects as a client.
    /// </summary>
    public void StartClient()
    {
        NetworkManager.Singleton.NetworkConfig.ConnectionData = Encoding.ASCII.GetBytes(gameVersionNum.ToString());
        StartCoroutine(ConnectAfterJoiningLobby());
    }

    IEnumerator ConnectAfterJoiningLobby()
    {
        yield return null;
        NetworkManager.Singleton.StartClient();
    }

    /// <summary>Approves a client while the lobby has room.</summary>
    public void ConnectionApproval(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        bool room = NetworkManager.Singleton == null || NetworkManager.Singleton.ConnectedClientsIds.Count < maxPlayers;
        response.Approved = room;
        response.CreatePlayerObject = false;
        response.Pending = false;
        response.Reason = room ? "" : "Lobby is full!";
    }

    /// <summary>
    /// The host writes credits, the routed moon, the deadline and the items in the ship (with their saved variables) to
    /// the current save file. Item positions are ship-local x, y, z triples.
    /// </summary>
    public void SaveGame()
    {
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
        string file = currentSaveFileName;
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) ES3.Save("GroupCredits", terminal.groupCredits, file);
        var round = StartOfRound.Instance;
        if (round == null) return;
        ES3.Save("CurrentPlanetID", round.currentLevelID, file);
        if (TimeOfDay.Instance != null) ES3.Save("DeadlineTime", TimeOfDay.Instance.timeUntilDeadline, file);
        SaveItemsInShip(round, file);
    }

    static void SaveItemsInShip(StartOfRound round, string file)
    {
        var ids = new List<int>();
        var positions = new List<float>();
        var data = new List<int>();
        if (round.allItemsList != null)
            foreach (var item in FindObjectsOfType<GrabbableObject>())
            {
                if (item == null || item.isHeld || !(item.isInShipRoom || item.isInElevator) || item.itemProperties == null) continue;
                int id = round.allItemsList.itemsList.IndexOf(item.itemProperties);
                if (id < 0) continue;
                ids.Add(id);
                var local = round.elevatorTransform.InverseTransformPoint(item.transform.position);
                positions.Add(local.x); positions.Add(local.y); positions.Add(local.z);
                data.Add(item.itemProperties.saveItemVariable ? item.GetItemDataToSave() : 0);
            }
        ES3.Save("shipGrabbableItemIDs", ids.ToArray(), file);
        ES3.Save("shipGrabbableItemPos", positions.ToArray(), file);
        ES3.Save("shipItemSaveData", data.ToArray(), file);
    }
}

public class MenuManager : MonoBehaviour
{
    public void StartHosting() { GameNetworkManager.Instance.StartHost(); }
}
