// Stand-in for the host game's level content and the round manager: moons, interior flows, hazards, enemy lists and
// vents, and the generation and native spawning of a landed day. Not the game's code; written from the plug-in's
// callers.
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using Unity.Netcode;
using UnityEngine;

[Serializable]
public class IntWithRarity
{
    public int id;
    public int rarity;
    public AnimationCurve rarityCurve;

    public IntWithRarity(int id, int rarity, AnimationCurve rarityCurve = null)
    {
        this.id = id;
        this.rarity = rarity;
        this.rarityCurve = rarityCurve;
    }
}

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

[Serializable]
public class RandomWeatherWithVariables
{
    public LevelWeatherType weatherType;
    public int weatherVariable;
    public int weatherVariable2;
}

[Serializable]
public class IndoorMapHazard
{
    public IndoorMapHazardType hazardType;
    /// <summary>How many to place, evaluated at a random point between 0 and 1.</summary>
    public AnimationCurve numberToSpawn;
}

public class IndoorMapHazardType : ScriptableObject
{
    public GameObject prefabToSpawn;
    public bool allowInMineshaft = true;
}

/// <summary>An interior the round manager can generate.</summary>
[Serializable]
public class IndoorMapType
{
    public DungeonFlow dungeonFlow;
    public float MapTileSize = 1f;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public string sceneName = "";
    public int levelID;
    public bool spawnEnemiesAndScrap = true;
    public float DaySpeedMultiplier = 1f;
    public float OffsetFromGlobalTime;
    public float factorySizeMultiplier = 1f;
    /// <summary>Weighted interiors: id indexes RoundManager.dungeonFlowTypes.</summary>
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
    public IndoorMapHazard[] indoorMapHazards = new IndoorMapHazard[0];
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public RandomWeatherWithVariables[] randomWeathers = new RandomWeatherWithVariables[0];
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

/// <summary>A vent inside the interior that an enemy can be scheduled to come out of.</summary>
public class EnemyVent : MonoBehaviour
{
    public bool occupied;
    public Transform floorNode;
    public int enemyTypeIndex = -1;
    /// <summary>Time of day (TimeOfDay.currentDayTime) the scheduled enemy comes out.</summary>
    public float spawnTime;
}

public class RoundManager : NetworkBehaviour
{
    /// <summary>The interior id MoonPolicy and the hazards call the mineshaft.</summary>
    const int MineshaftFlow = 4;

    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public RuntimeDungeon dungeonGenerator;
    public int currentDungeonType = -1;
    public bool dungeonIsGenerating;
    public bool dungeonCompletedGenerating;
    public bool dungeonFinishedGeneratingForAllPlayers;
    public bool bakedNavMesh;
    public bool isSpawningEnemies;
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public GameObject[] outsideAIDryNodes = new GameObject[0];
    public GameObject[] outsideAIWaterNodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public List<int> enemySpawnTimes = new List<int>();
    public int currentEnemySpawnIndex;
    public float currentEnemyPower;
    public float currentOutsideEnemyPower;
    public float currentDaytimeEnemyPower;
    /// <summary>Index into the level's indoor hazards whose count is doubled today, or -1.</summary>
    public int increasedMapHazardSpawnRateIndex = -1;
    public GameObject mapPropsContainer;
    public int currentHour;
    public System.Random LevelRandom = new System.Random(0);
    public System.Random EnemySpawnRandom = new System.Random(0);
    bool generated;

    void Awake() { Instance = this; }

    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>Server: starts a landed day on newLevel and tells every peer to generate it with the same seed.</summary>
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        if (!IsServer) return;
        currentLevel = newLevel;
        currentEnemyPower = currentOutsideEnemyPower = currentDaytimeEnemyPower = 0f;
        currentEnemySpawnIndex = 0;
        currentHour = 0;
        enemySpawnTimes.Clear();
        increasedMapHazardSpawnRateIndex = newLevel.indoorMapHazards != null && newLevel.indoorMapHazards.Length > 0 && new System.Random(randomSeed + 5).Next(4) == 0
            ? new System.Random(randomSeed + 6).Next(newLevel.indoorMapHazards.Length) : -1;
        GenerateNewLevelClientRpc(randomSeed, newLevel.levelID);
    }

    /// <summary>Every peer: generates the level's interior (when it has one) from the seed, then finishes the level.</summary>
    public void GenerateNewLevelClientRpc(int randomSeed, int levelID)
    {
        var round = StartOfRound.Instance;
        if (round != null && levelID >= 0 && levelID < round.levels.Length) currentLevel = round.levels[levelID];
        LevelRandom = new System.Random(randomSeed);
        EnemySpawnRandom = new System.Random(randomSeed + 40);
        dungeonCompletedGenerating = dungeonFinishedGeneratingForAllPlayers = bakedNavMesh = false;
        generated = false;
        if (currentLevel.spawnEnemiesAndScrap)
        {
            // As with any RPC handler, an exception is logged and the rest of the handler does not run.
            try { GenerateNewFloor(); }
            catch (Exception exception) { Debug.LogException(exception); }
            if (!generated) return;
        }
        FinishGeneratingLevel();
    }

    /// <summary>Picks an interior from the level's weighted flows and generates it.</summary>
    public void GenerateNewFloor()
    {
        var flows = currentLevel.dungeonFlowTypes ?? new IntWithRarity[0];
        int total = flows.Sum(flow => Math.Max(0, flow.rarity));
        int id = flows.Length > 0 ? flows[0].id : 0;
        int roll = total > 0 ? LevelRandom.Next(total) : 0;
        foreach (var flow in flows)
        {
            roll -= Math.Max(0, flow.rarity);
            if (roll < 0) { id = flow.id; break; }
        }
        if (id < 0 || id >= dungeonFlowTypes.Length) throw new InvalidOperationException("No interior flow " + id);
        currentDungeonType = id;
        if (dungeonGenerator == null) dungeonGenerator = FindObjectOfType<RuntimeDungeon>();
        var generator = dungeonGenerator.Generator;
        if (generator.Root == null) generator.Root = dungeonGenerator.Root;
        generator.DungeonFlow = dungeonFlowTypes[id].dungeonFlow;
        generator.LengthMultiplier = currentLevel.factorySizeMultiplier;
        dungeonIsGenerating = true;
        if (!generator.Generate()) throw new InvalidOperationException("Interior generation failed for flow " + id);
        generated = true;
    }

    /// <summary>Generation is over: the interior's nodes, vents and props container are collected.</summary>
    public void FinishGeneratingLevel()
    {
        dungeonIsGenerating = false;
        dungeonCompletedGenerating = true;
        insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
        allEnemyVents = FindObjectsOfType<EnemyVent>();
        mapPropsContainer = GameObject.FindGameObjectWithTag("MapPropsContainer");
    }

    /// <summary>Server: places the level's indoor hazards at random inside nodes, as many as each curve gives.</summary>
    public void SpawnMapObjects()
    {
        if (!IsServer || currentLevel.indoorMapHazards == null || insideAINodes == null || insideAINodes.Length == 0) return;
        if (mapPropsContainer == null) mapPropsContainer = GameObject.FindGameObjectWithTag("MapPropsContainer");
        var random = new System.Random(StartOfRound.Instance.randomMapSeed + 587);
        for (int i = 0; i < currentLevel.indoorMapHazards.Length; i++)
        {
            var hazard = currentLevel.indoorMapHazards[i];
            var type = hazard?.hazardType;
            if (type == null || type.prefabToSpawn == null || hazard.numberToSpawn == null) continue;
            if (currentDungeonType == MineshaftFlow && !type.allowInMineshaft) continue;
            int count = Mathf.Max(0, Mathf.RoundToInt(hazard.numberToSpawn.Evaluate((float)random.NextDouble())));
            if (i == increasedMapHazardSpawnRateIndex) count *= 2;
            for (int n = 0; n < count; n++)
            {
                var node = insideAINodes[random.Next(insideAINodes.Length)];
                if (node == null) continue;
                float angle = (float)random.NextDouble() * 360f, distance = (float)random.NextDouble() * 2f;
                var position = node.transform.position + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * distance;
                var hazardObject = Instantiate(type.prefabToSpawn, position, Quaternion.Euler(0f, angle, 0f),
                    mapPropsContainer != null ? mapPropsContainer.transform : null);
                var network = hazardObject.GetComponentInChildren<NetworkObject>();
                if (network != null) network.Spawn(true);
            }
        }
    }

    /// <summary>Server: finds the outside nodes and bakes the navmesh (the stand-in has no outside hazards to place).</summary>
    public void SpawnOutsideHazards()
    {
        GetOutsideAINodes(true);
        bakedNavMesh = true;
    }

    public void GetOutsideAINodes(bool forceRefresh = false)
    {
        if (!forceRefresh && outsideAINodes != null && outsideAINodes.Length > 0) return;
        outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode").OrderBy(node => Vector3.Distance(node.transform.position, Vector3.zero)).ToArray();
        outsideAIDryNodes = outsideAINodes;
        outsideAIWaterNodes = new GameObject[0];
    }

    /// <summary>Pairs each door with its other side.</summary>
    public void SetLevelObjectVariables()
    {
        foreach (var door in FindObjectsOfType<EntranceTeleport>(true)) door.FindExitPoint();
    }

    /// <summary>Server: native spawning starts: outside nests, the first hour of vent spawns, and the outside enemies.</summary>
    public void BeginEnemySpawning()
    {
        if (!IsServer) return;
        isSpawningEnemies = true;
        foreach (var entry in currentLevel.OutsideEnemies)
            if (entry.enemyType != null && entry.enemyType.requireNestObjectsToSpawn) SpawnNestObjectForOutsideEnemy(entry.enemyType, EnemySpawnRandom);
        AdvanceHour();
    }

    void AdvanceHour()
    {
        PlotOutEnemiesForNextHour();
        SpawnDaytimeEnemiesOutside();
        SpawnEnemiesOutside();
        SpawnWeedEnemies();
    }

    public void Update()
    {
        var round = StartOfRound.Instance;
        if (!IsServer || !isSpawningEnemies || round == null || round.inShipPhase || !round.shipHasLanded || round.shipIsLeaving) return;
        SpawnInsideEnemiesFromVentsIfReady();
        var time = TimeOfDay.Instance;
        if (time != null && time.hour > currentHour)
        {
            currentHour = time.hour;
            AdvanceHour();
        }
    }

    /// <summary>Schedules one indoor enemy for the coming hour in a free vent.</summary>
    public void PlotOutEnemiesForNextHour()
    {
        var time = TimeOfDay.Instance;
        if (time == null || currentLevel.Enemies.Count == 0) return;
        var vents = allEnemyVents.Where(vent => vent != null && !vent.occupied).ToArray();
        if (vents.Length == 0) return;
        int index = Pick(currentLevel.Enemies, EnemySpawnRandom);
        if (index < 0) return;
        var chosen = vents[EnemySpawnRandom.Next(vents.Length)];
        chosen.occupied = true;
        chosen.enemyTypeIndex = index;
        chosen.spawnTime = time.currentDayTime + (float)EnemySpawnRandom.NextDouble() * time.lengthOfHours;
        enemySpawnTimes.Add((int)chosen.spawnTime);
        enemySpawnTimes.Sort();
    }

    public void SpawnInsideEnemiesFromVentsIfReady()
    {
        var time = TimeOfDay.Instance;
        if (time == null || enemySpawnTimes.Count == 0) return;
        foreach (var vent in allEnemyVents)
            if (vent != null && vent.occupied && time.currentDayTime >= vent.spawnTime) SpawnEnemyFromVent(vent);
    }

    public void SpawnEnemyFromVent(EnemyVent vent)
    {
        var position = vent.floorNode != null ? vent.floorNode.position : vent.transform.position;
        int index = vent.enemyTypeIndex;
        vent.occupied = false;
        enemySpawnTimes.Remove((int)vent.spawnTime);
        currentEnemySpawnIndex++;
        if (index < 0 || index >= currentLevel.Enemies.Count) return;
        SpawnEnemyGameObject(position, vent.transform.eulerAngles.y, index);
        currentEnemyPower += currentLevel.Enemies[index].enemyType.PowerLevel;
    }

    /// <summary>Spawns one outside enemy from the level's list at a random outside node.</summary>
    public void SpawnEnemiesOutside() => currentOutsideEnemyPower += SpawnAtOutsideNode(currentLevel.OutsideEnemies);

    /// <summary>Spawns one daytime enemy from the level's list at a random outside node.</summary>
    public void SpawnDaytimeEnemiesOutside() => currentDaytimeEnemyPower += SpawnAtOutsideNode(currentLevel.DaytimeEnemies);

    float SpawnAtOutsideNode(List<SpawnableEnemyWithRarity> list)
    {
        int index = Pick(list, EnemySpawnRandom);
        if (index < 0 || outsideAINodes.Length == 0) return 0f;
        var node = outsideAINodes[EnemySpawnRandom.Next(outsideAINodes.Length)];
        return SpawnEnemyGameObject(node.transform.position, 0f, -1, list[index].enemyType).TryGet(out _) ? list[index].enemyType.PowerLevel : 0f;
    }

    /// <summary>Where weeds have grown today, one weed enemy comes out of them.</summary>
    public void SpawnWeedEnemies()
    {
        var mold = FindObjectOfType<MoldSpreadManager>();
        if (mold != null && mold.generatedAmountThisDay > 0) SpawnRandomWeedEnemy();
    }

    /// <summary>Spawns a random weed enemy of the level at the most hidden weed patch; false when there is none.</summary>
    public bool SpawnRandomWeedEnemy()
    {
        var mold = FindObjectOfType<MoldSpreadManager>();
        var candidates = currentLevel.OutsideEnemies.Concat(currentLevel.DaytimeEnemies).Concat(currentLevel.Enemies)
            .Where(entry => entry.enemyType != null && entry.enemyType.spawnFromWeeds).ToList();
        if (mold == null || candidates.Count == 0) return false;
        var type = candidates[EnemySpawnRandom.Next(candidates.Count)].enemyType;
        return SpawnEnemyGameObject(mold.mostHiddenPosition, 0f, -1, type).TryGet(out _);
    }

    /// <summary>Places the nest an outside enemy needs at a random outside node.</summary>
    public void SpawnNestObjectForOutsideEnemy(EnemyType enemyType, System.Random randomSeed)
    {
        if (enemyType.nestSpawnPrefab == null || outsideAINodes.Length == 0) return;
        var node = outsideAINodes[randomSeed.Next(outsideAINodes.Length)];
        var nest = Instantiate(enemyType.nestSpawnPrefab, node.transform.position, Quaternion.identity,
            mapPropsContainer != null ? mapPropsContainer.transform : null);
        var network = nest.GetComponentInChildren<NetworkObject>();
        if (network != null) network.Spawn(true);
    }

    static int Pick(List<SpawnableEnemyWithRarity> list, System.Random random)
    {
        int total = list.Where(entry => entry.enemyType != null).Sum(entry => Math.Max(0, entry.rarity));
        if (total <= 0) return -1;
        int roll = random.Next(total);
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].enemyType == null) continue;
            roll -= Math.Max(0, list[i].rarity);
            if (roll < 0) return i;
        }
        return -1;
    }

    /// <summary>
    /// Server: instantiates the enemy type's prefab (or the level's indoor enemy enemyNumber) at the position, spawns
    /// it on the network and lists it in SpawnedEnemies. An empty reference when nothing was spawned.
    /// </summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (!IsServer) return default;
        var type = enemyType;
        if (type == null && currentLevel != null && enemyNumber >= 0 && enemyNumber < currentLevel.Enemies.Count)
            type = currentLevel.Enemies[enemyNumber].enemyType;
        if (type == null || type.enemyPrefab == null) return default;
        var spawned = Instantiate(type.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var network = spawned.GetComponentInChildren<NetworkObject>();
        if (network == null) { Destroy(spawned); return default; }
        network.Spawn(true);
        if (!network.IsSpawned) return default;
        var enemy = spawned.GetComponentInChildren<EnemyAI>();
        if (enemy != null && !SpawnedEnemies.Contains(enemy)) SpawnedEnemies.Add(enemy);
        return network;
    }

    public void DespawnEnemyOnServer(NetworkObjectReference enemyNetworkObject)
    {
        if (!IsServer || !enemyNetworkObject.TryGet(out var network)) return;
        var enemy = network.GetComponentInChildren<EnemyAI>();
        if (enemy != null) SpawnedEnemies.Remove(enemy);
        network.Despawn(true);
    }

    /// <summary>The day is over: enemies and hazards go, the interior is cleared and generation starts over.</summary>
    public void UnloadLevel()
    {
        isSpawningEnemies = false;
        if (IsServer)
        {
            foreach (var enemy in SpawnedEnemies.ToArray())
                if (enemy != null && enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned) DespawnEnemyOnServer(enemy.NetworkObject);
            if (mapPropsContainer != null)
                foreach (var network in mapPropsContainer.GetComponentsInChildren<NetworkObject>(true))
                    if (network.IsSpawned) network.Despawn(true);
        }
        SpawnedEnemies.Clear();
        if (dungeonGenerator != null) dungeonGenerator.Generator.Clear();
        foreach (var vent in allEnemyVents) if (vent != null) vent.occupied = false;
        enemySpawnTimes.Clear();
        insideAINodes = new GameObject[0];
        allEnemyVents = new EnemyVent[0];
        dungeonIsGenerating = dungeonCompletedGenerating = dungeonFinishedGeneratingForAllPlayers = bakedNavMesh = false;
        currentDungeonType = -1;
    }
}
