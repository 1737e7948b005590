// Stand-in for the host game's round: the ship and its crew, routing, landing, leaving and returning to orbit,
// the planets' weather, ship unlockables and the start/leave lever. Not the game's code; written from the plug-in's
// callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

[Serializable]
public class UnlockableItem
{
    public string unlockableName = "";
    public GameObject prefabObject;
    public bool hasBeenUnlockedByPlayer;
    public bool alreadyUnlocked;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class StartOfRound : NetworkBehaviour
{
    /// <summary>Seconds from leaving the moon until the ship is back in orbit.</summary>
    const float ShipLeaveSeconds = 3f;

    public static StartOfRound Instance;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public int currentLevelID;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool newGameIsLoading;
    public int randomMapSeed;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public int livingPlayers;
    public bool allPlayersDead;
    public Transform elevatorTransform;
    public Transform middleOfShipNode;
    public Transform shipLandingPosition;
    public Transform[] playerSpawnPositions = new Transform[0];
    public Collider shipBounds;
    public Collider shipInnerRoomBounds;
    public Transform propsContainer;
    public Transform playersContainer;
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;
    /// <summary>Layers 8 (rooms) and 11 (colliders).</summary>
    public int collidersAndRoomMask = (1 << 8) | (1 << 11);
    /// <summary>The rooms and colliders layers plus Default.</summary>
    public int collidersAndRoomMaskAndDefault = (1 << 8) | (1 << 11) | 1;
    public ManualCameraRenderer mapScreen;
    public GameObject explosionPrefab;
    public List<GameObject> playerRagdolls = new List<GameObject>();
    public GameObject ragdollGrabbableObjectPrefab;
    public RuntimeAnimatorController localClientAnimatorController;
    public TextMeshProUGUI profitQuotaMonitorText;
    public TextMeshProUGUI deadlineMonitorText;
    public bool localClientHasControl = true;
    public float drowningTimer = 1f;
    public Camera activeCamera;
    public Camera spectateCamera;
    public bool overrideSpectateCamera;
    public float lastReportedCarryWeight;

    void Awake() { Instance = this; }

    /// <summary>
    /// The host routes to the saved moon, rolls the weather, brings back the items saved in the ship and hands player
    /// slots to the clients that connect.
    /// </summary>
    void Start()
    {
        if (!IsServer || GameNetworkManager.Instance == null) return;
        NetworkManager.OnClientConnectedCallback += OnClientConnect;
        NetworkManager.OnClientDisconnectCallback += OnClientDisconnect;
        string file = GameNetworkManager.Instance.currentSaveFileName;
        ChangeLevel(ES3.Load("CurrentPlanetID", file, currentLevelID));
        if (TimeOfDay.Instance != null)
            TimeOfDay.Instance.timeUntilDeadline = ES3.Load("DeadlineTime", file, TimeOfDay.Instance.timeUntilDeadline);
        SetPlanetsWeather();
        LoadShipGrabbableItems();
    }

    /// <summary>On the server, a landed crew that is all dead makes the ship leave on its own.</summary>
    public void Update()
    {
        if (IsServer && !inShipPhase && shipHasLanded && !shipIsLeaving && allPlayersDead) ShipLeaveAutomatically();
    }

    public void OnDestroy()
    {
        if (Instance == this) Instance = null;
        if (NetworkManager == null) return;
        NetworkManager.OnClientConnectedCallback -= OnClientConnect;
        NetworkManager.OnClientDisconnectCallback -= OnClientDisconnect;
    }

    void OnClientConnect(ulong clientId) => HoldPlayerSlot(clientId, true);

    void OnClientDisconnect(ulong clientId) => HoldPlayerSlot(clientId, false);

    /// <summary>A slot is controlled only while the client of its id holds it; one left mid-game stays disconnected.</summary>
    void HoldPlayerSlot(ulong clientId, bool held)
    {
        foreach (var player in allPlayerScripts)
            if (player != null && player.actualClientId == clientId) { player.isPlayerControlled = held; player.disconnectedMidGame = !held; }
        CountLivingPlayers();
    }

    /// <summary>livingPlayers becomes the number of controlled players that are alive.</summary>
    internal void CountLivingPlayers() =>
        livingPlayers = allPlayerScripts.Count(player => player != null && player.isPlayerControlled && !player.isPlayerDead);

    /// <summary>Routes the ship to another moon (in orbit only).</summary>
    public void ChangeLevel(int levelID)
    {
        if (!inShipPhase || levelID < 0 || levelID >= levels.Length || levels[levelID] == null) return;
        currentLevelID = levelID;
        currentLevel = levels[levelID];
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentLevel = currentLevel;
        if (RoundManager.Instance != null) RoundManager.Instance.currentLevel = currentLevel;
    }

    /// <summary>
    /// Host: lands on the routed moon. The moon's scene loads, the day starts, and the round manager generates and
    /// fills the level in the game's order before the ship counts as landed and enemies start spawning.
    /// </summary>
    public void StartGame()
    {
        if (!IsServer || !inShipPhase || currentLevel == null) return;
        Land(UnityEngine.Random.Range(1, 100000000));
    }

    /// <summary>Stand-in: on a client, the host's landing calls arrive with the host's map seed and land the routed moon.</summary>
    public void LandAsClient(int hostMapSeed)
    {
        if (!IsServer && inShipPhase && currentLevel != null) Land(hostMapSeed);
    }

    /// <summary>Every peer generates the level from the map seed and bakes its navmesh; the host also fills it.</summary>
    void Land(int mapSeed)
    {
        inShipPhase = false;
        shipHasLanded = false;
        shipIsLeaving = false;
        allPlayersDead = false;
        randomMapSeed = mapSeed;
        if (!SceneManager.GetSceneByName(currentLevel.sceneName).IsValid()) SceneManager.LoadScene(currentLevel.sceneName, LoadSceneMode.Additive);
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.BeginDay(currentLevel);
        var round = RoundManager.Instance;
        if (IsServer) round.LoadNewLevel(randomMapSeed, currentLevel);
        else round.GenerateNewLevelClientRpc(randomMapSeed, currentLevelID);
        round.SpawnMapObjects();
        round.SpawnOutsideHazards();
        round.SetLevelObjectVariables();
        round.dungeonFinishedGeneratingForAllPlayers = round.dungeonCompletedGenerating;
        shipHasLanded = true;
        round.BeginEnemySpawning();
    }

    /// <summary>Server: a player asks the landed ship to leave.</summary>
    public void EndGameServerRpc(int playerClientId)
    {
        if (!IsServer || inShipPhase || !shipHasLanded || shipIsLeaving) return;
        EndGameClientRpc(playerClientId);
    }

    public void EndGameClientRpc(int playerClientId) { ShipLeave(); }

    /// <summary>The ship leaves without being asked (midnight, early votes, or a dead crew).</summary>
    public void ShipLeaveAutomatically(bool leavingOnMidnight = false)
    {
        if (inShipPhase || !shipHasLanded || shipIsLeaving) return;
        ShipLeave();
    }

    void ShipLeave()
    {
        if (shipIsLeaving) return;
        shipIsLeaving = true;
        shipHasLanded = false;
        StartCoroutine(TravelToOrbit());
    }

    IEnumerator TravelToOrbit()
    {
        yield return new WaitForSecondsRealtime(ShipLeaveSeconds);
        EndOfGame();
    }

    /// <summary>Back in orbit: the moon is unloaded, lost items and bodies go, the crew is revived in the ship.</summary>
    void EndOfGame()
    {
        if (RoundManager.Instance != null) RoundManager.Instance.UnloadLevel();
        if (IsServer)
            foreach (var item in FindObjectsOfType<GrabbableObject>())
                if (item != null && !item.isHeld && !item.isInShipRoom && !item.isInElevator && item.NetworkObject != null && item.NetworkObject.IsSpawned)
                    item.NetworkObject.Despawn(true);
        if (currentLevel != null && SceneManager.GetSceneByName(currentLevel.sceneName).IsValid()) SceneManager.UnloadSceneAsync(currentLevel.sceneName);
        ReviveDeadPlayers();
        SetShipReadyToLand();
        if (IsServer && GameNetworkManager.Instance != null) GameNetworkManager.Instance.SaveGame();
    }

    void ReviveDeadPlayers()
    {
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            var player = allPlayerScripts[i];
            // Slots nobody holds stay empty.
            if (player == null || player.disconnectedMidGame || !player.isPlayerControlled && !player.isPlayerDead) continue;
            if (player.isPlayerDead) player.DropAllHeldItems();
            player.isPlayerDead = false;
            player.isPlayerControlled = true;
            player.health = 100;
            player.criticallyInjured = player.bleedingHeavily = false;
            player.isInsideFactory = false;
            player.isInElevator = player.isInHangarShipRoom = true;
            if (player.deadBody != null) { Destroy(player.deadBody.gameObject); player.deadBody = null; }
            if (i < playerSpawnPositions.Length && playerSpawnPositions[i] != null) player.TeleportPlayer(playerSpawnPositions[i].position);
        }
        CountLivingPlayers();
        allPlayersDead = false;
    }

    /// <summary>The ship is in orbit and ready for the next landing; the planets get new weather.</summary>
    public void SetShipReadyToLand()
    {
        inShipPhase = true;
        shipIsLeaving = false;
        shipHasLanded = false;
        var lever = FindObjectOfType<StartMatchLever>();
        if (lever != null) lever.leverHasBeenPulled = false;
        SetPlanetsWeather();
    }

    /// <summary>Rolls each moon's weather: about half the moons that have weathers get one of them.</summary>
    public void SetPlanetsWeather()
    {
        var random = new System.Random(randomMapSeed + 31);
        foreach (var level in levels)
        {
            if (level == null) continue;
            level.currentWeather = LevelWeatherType.None;
            if (level.randomWeathers != null && level.randomWeathers.Length > 0 && random.Next(2) == 0)
                level.currentWeather = level.randomWeathers[random.Next(level.randomWeathers.Length)].weatherType;
        }
    }

    /// <summary>Host: spawns the items saved in the ship, giving each its saved variable (a battery's charge, ...).</summary>
    public void LoadShipGrabbableItems()
    {
        var game = GameNetworkManager.Instance;
        if (!IsServer || allItemsList == null || game == null || !ES3.FileExists(game.currentSaveFileName)) return;
        string file = game.currentSaveFileName;
        var ids = ES3.Load("shipGrabbableItemIDs", file, new int[0]);
        var positions = ES3.Load("shipGrabbableItemPos", file, new float[0]);
        var data = ES3.Load("shipItemSaveData", file, new int[0]);
        for (int i = 0; i < ids.Length && i * 3 + 2 < positions.Length; i++)
        {
            if (ids[i] < 0 || ids[i] >= allItemsList.itemsList.Count) continue;
            var item = allItemsList.itemsList[ids[i]];
            if (item == null || item.spawnPrefab == null) continue;
            var position = elevatorTransform.TransformPoint(new Vector3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]));
            var spawned = Instantiate(item.spawnPrefab, position, Quaternion.identity, elevatorTransform);
            var grab = spawned.GetComponent<GrabbableObject>();
            var network = spawned.GetComponent<NetworkObject>();
            if (grab == null || network == null) { Destroy(spawned); continue; }
            grab.isInShipRoom = grab.isInElevator = true;
            grab.fallTime = 1f;
            grab.hasHitGround = true;
            network.Spawn(false);
            if (item.saveItemVariable && i < data.Length) grab.LoadItemSaveData(data[i]);
        }
    }

    /// <summary>Server: unlocks a ship unlockable for the new credits and places it in the ship.</summary>
    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCredits)
    {
        if (!IsServer || unlockablesList == null || unlockableID < 0 || unlockableID >= unlockablesList.unlockables.Count) return;
        var unlockable = unlockablesList.unlockables[unlockableID];
        if (unlockable.hasBeenUnlockedByPlayer || unlockable.alreadyUnlocked) return;
        if (unlockable.prefabObject != null)
        {
            var placed = Instantiate(unlockable.prefabObject, elevatorTransform.position, elevatorTransform.rotation, elevatorTransform);
            var network = placed.GetComponentInChildren<NetworkObject>();
            if (network != null) network.Spawn(false);
        }
        BuyShipUnlockableClientRpc(newGroupCredits, unlockableID);
    }

    public void BuyShipUnlockableClientRpc(int newGroupCredits, int unlockableID = -1)
    {
        if (unlockablesList != null && unlockableID >= 0 && unlockableID < unlockablesList.unlockables.Count)
            unlockablesList.unlockables[unlockableID].hasBeenUnlockedByPlayer = true;
        var terminal = FindObjectOfType<Terminal>();
        if (terminal != null) terminal.groupCredits = newGroupCredits;
    }

    /// <summary>A player's voice is muffled while an enemy muffles it.</summary>
    public void UpdatePlayerVoiceEffects()
    {
        foreach (var player in allPlayerScripts)
        {
            var voice = player != null && player.currentVoiceChatIngameSettings != null ? player.currentVoiceChatIngameSettings.voiceAudio : null;
            var occlude = voice != null ? voice.GetComponent<OccludeAudio>() : null;
            if (occlude != null) occlude.overridingLowPass = player.voiceMuffledByEnemy;
        }
    }

    public void SendChangedWeightEvent()
    {
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null) lastReportedCarryWeight = local.carryWeight;
    }

    public void SwitchCamera(Camera newCamera)
    {
        if (activeCamera != null && activeCamera != newCamera) activeCamera.enabled = false;
        activeCamera = newCamera;
        if (newCamera != null) newCamera.enabled = true;
    }

    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null) { overrideSpectateCamera = enableGameOver; }

    /// <summary>Each player takes the voice playback object under it.</summary>
    public void RefreshPlayerVoicePlaybackObjects()
    {
        foreach (var player in allPlayerScripts)
            if (player != null) player.currentVoiceChatIngameSettings = player.GetComponentInChildren<PlayerVoiceIngameSettings>(true);
    }
}

/// <summary>The ship's lever: pulled in orbit it lands the ship, pulled on a moon it makes the ship leave.</summary>
public class StartMatchLever : NetworkBehaviour
{
    public bool leverHasBeenPulled;
    public Animator leverAnimatorObject;

    /// <summary>The local player pulls the lever.</summary>
    public void LeverAnimation()
    {
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local == null || local.isPlayerDead || StartOfRound.Instance == null) return;
        leverHasBeenPulled = !leverHasBeenPulled;
        if (leverAnimatorObject != null) leverAnimatorObject.SetBool("pullLever", leverHasBeenPulled);
        PullLever();
    }

    public void PullLever()
    {
        var round = StartOfRound.Instance;
        if (round.inShipPhase) StartGame();
        else EndGame();
    }

    public void StartGame()
    {
        var round = StartOfRound.Instance;
        if (round != null && round.inShipPhase && round.IsServer) round.StartGame();
    }

    public void EndGame()
    {
        var round = StartOfRound.Instance;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (round != null && !round.inShipPhase && round.shipHasLanded && !round.shipIsLeaving)
            round.EndGameServerRpc(local != null ? (int)local.playerClientId : 0);
    }
}
