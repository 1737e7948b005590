// Stand-in for the host game's growth enemy and its bloom: a plant that grows in tiles, infects
// players who touch it, and bursts a bloom out of an infected player. Plain state changes named by
// each method; written from the plug-in's callers.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

/// <summary>One square of growth: up to seven plants, after which it may spread to a neighbouring square.</summary>
public class TileWithGrowth
{
    public Vector3 center;
    public int plantsInTile;
    public List<Vector3> plantPositions = new List<Vector3>();
    public bool cannotSpread;
    public bool eradicated;
}

/// <summary>A player's infection: the burst meter fills from 0 and the bloom bursts out at 1.</summary>
public class PlayerInfection
{
    public bool infected;
    public float burstMeter;
}

public class CadaverGrowthAI : EnemyAI
{
    public const int PlantsPerTile = 7;
    public const float TileSize = 2.5f;
    public int TileCapacity = 30;
    public float GrowthInterval = 10f;
    public float GrowthChancePerInterval = 50f;
    /// <summary>Seconds from infection to burst.</summary>
    public float InfectionTime = 60f;
    public List<TileWithGrowth> GrowthTiles = new List<TileWithGrowth>();
    public PlayerInfection[] playerInfections;
    public CadaverBloomAI[] bloomEnemies = new CadaverBloomAI[2];
    public EnemyType bloomEnemyType;
    public GameObject backFlowersPrefab;
    float growthTimer;

    public override void Start()
    {
        base.Start();
        // Fresh lists, so a copy never shares its growth with the prefab.
        GrowthTiles = new List<TileWithGrowth> { new TileWithGrowth { center = transform.position } };
        var players = StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null ? StartOfRound.Instance.allPlayerScripts.Length : 4;
        playerInfections = new PlayerInfection[players];
        for (int i = 0; i < players; i++) playerInfections[i] = new PlayerInfection();
        bloomEnemies = new CadaverBloomAI[bloomEnemies != null && bloomEnemies.Length > 0 ? bloomEnemies.Length : 2];
        moveTowardsDestination = false;
    }

    public override void Update()
    {
        if (isEnemyDead || !RunsAI) return;
        growthTimer += Time.deltaTime;
        if (growthTimer >= GrowthInterval)
        {
            growthTimer = 0f;
            GrowInTiles();
        }
        ProgressPlayerInfections();
    }

    /// <summary>Each live tile grows one plant by chance; a full tile that may spread plants a new neighbouring tile by chance.</summary>
    public void GrowInTiles()
    {
        foreach (var tile in GrowthTiles.ToArray())
        {
            if (tile.eradicated) continue;
            if (tile.plantsInTile < PlantsPerTile)
            {
                if (Roll()) AddPlant(tile);
                continue;
            }
            if (!tile.cannotSpread && GrowthTiles.Count < TileCapacity && Roll()) SpreadFrom(tile);
        }
    }

    bool Roll() => GrowthChancePerInterval >= 100f || Random.value * 100f < GrowthChancePerInterval;

    void AddPlant(TileWithGrowth tile)
    {
        var offset = Random.insideUnitCircle * (TileSize * 0.4f);
        tile.plantPositions.Add(tile.center + new Vector3(offset.x, 0f, offset.y));
        tile.plantsInTile++;
    }

    void SpreadFrom(TileWithGrowth tile)
    {
        var directions = new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right };
        var candidate = tile.center + directions[Random.Range(0, directions.Length)] * TileSize;
        foreach (var other in GrowthTiles)
            if (Vector3.Distance(other.center, candidate) < TileSize * 0.5f) return;
        if (!NavMesh.SamplePosition(candidate, out var hit, 1f, NavMesh.AllAreas)) return;
        GrowthTiles.Add(new TileWithGrowth { center = hit.position });
    }

    /// <summary>
    /// Players touching a plant are infected; each infection's meter fills over InfectionTime, a
    /// bloom is readied halfway, and at a full meter the bloom bursts out of the player.
    /// </summary>
    public void ProgressPlayerInfections()
    {
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players == null || playerInfections == null) return;
        for (int i = 0; i < playerInfections.Length && i < players.Length; i++)
        {
            var player = players[i];
            var infection = playerInfections[i];
            if (player == null || infection == null) continue;
            if (!infection.infected)
            {
                if (player.isPlayerControlled && !player.isPlayerDead && TouchesPlant(player.transform.position)) InfectPlayer(player);
                continue;
            }
            if (player.isPlayerDead) { CurePlayer(i); continue; }
            if (infection.burstMeter >= 1f)
            {
                var bloom = StandbyBloom();
                if (bloom == null) continue;
                bloom.BurstForth(player, player.transform.position);
                if (bloom.hasBurst) CurePlayer(i);
                continue;
            }
            infection.burstMeter += Time.deltaTime / InfectionTime;
            if (infection.burstMeter >= 0.5f && StandbyBloom() == null) CreateBloomEnemyOnStandby();
        }
    }

    bool TouchesPlant(Vector3 position)
    {
        foreach (var tile in GrowthTiles)
        {
            if (tile.eradicated) continue;
            foreach (var plant in tile.plantPositions)
                if (Vector3.Distance(plant, position) < 1f) return true;
        }
        return false;
    }

    static CadaverBloomAI StandbyBloom()
    {
        foreach (var bloom in FindObjectsOfType<CadaverBloomAI>())
            if (!bloom.hasBurst && !bloom.isEnemyDead) return bloom;
        return null;
    }

    public void InfectPlayer(PlayerControllerB playerScript)
    {
        if (playerScript == null || playerInfections == null) return;
        int id = (int)playerScript.playerClientId;
        if (id < 0 || id >= playerInfections.Length || playerInfections[id].infected) return;
        playerInfections[id].infected = true;
        playerInfections[id].burstMeter = 0f;
    }

    public void CurePlayer(int playerId)
    {
        if (playerInfections == null || playerId < 0 || playerId >= playerInfections.Length) return;
        playerInfections[playerId].infected = false;
        playerInfections[playerId].burstMeter = 0f;
    }

    /// <summary>The server spawns a bloom into a free slot; it waits unseen until it bursts.</summary>
    public void CreateBloomEnemyOnStandby()
    {
        if (!IsServer || bloomEnemyType == null || RoundManager.Instance == null || bloomEnemies == null) return;
        int slot = System.Array.FindIndex(bloomEnemies, enemy => enemy == null);
        if (slot < 0) return;
        if (RoundManager.Instance.SpawnEnemyGameObject(transform.position, 0f, -1, bloomEnemyType).TryGet(out NetworkObject spawned) && spawned != null)
            bloomEnemies[slot] = spawned.GetComponent<CadaverBloomAI>();
    }
}

/// <summary>The bloom waits on standby until it bursts out of an infected player, then hunts; it dies to hits.</summary>
public class CadaverBloomAI : MortalEnemyAI
{
    public bool hasBurst;

    public override void Update()
    {
        if (hasBurst) base.Update();
    }

    public override void DoAIInterval()
    {
        HuntNearestPlayer(30f);
        base.DoAIInterval();
    }

    public void BurstForth(PlayerControllerB player, Vector3 burstPosition)
    {
        if (player == null) return;
        hasBurst = true;
        if (agent != null) agent.Warp(burstPosition);
        else transform.position = burstPosition;
        SetEnemyOutside(!player.isInsideFactory);
        if (player.IsOwner && !player.isPlayerDead) player.KillPlayer(Vector3.up, false, CauseOfDeath.Mauling);
    }

    /// <summary>Moves the bloom to the ship, outside.</summary>
    void ShipTeleportEnemy()
    {
        var start = StartOfRound.Instance;
        if (start == null || start.middleOfShipNode == null) return;
        if (agent != null) agent.Warp(start.middleOfShipNode.position);
        else transform.position = start.middleOfShipNode.position;
        SetEnemyOutside(true);
    }
}
