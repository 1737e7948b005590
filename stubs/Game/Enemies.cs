// Stand-in for the host game's enemy base: EnemyAI, EnemyType, the search routine, the collision
// detector and the enemy enums. Plain state changes named by each method; written from the
// plug-in's callers. The species live in EnemySpecies.cs, the growth and bloom in Cadaver.cs.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum EnemyWaterType { Any, Water, Dry }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool requireNestObjectsToSpawn;
    public GameObject nestSpawnPrefab;
    public bool spawnFromWeeds;
    public bool canDie = true;
    public bool canBeDestroyed = true;
    public float PowerLevel = 1f;
    public int numberSpawned;
    public bool hasSpawnedAtLeastOne;
    public EnemyWaterType WaterType;
}

/// <summary>A node-by-node search: the enemy walks to the nearest unsearched node until none is left, then starts over.</summary>
[System.Serializable]
public class AISearchRoutine
{
    public bool inProgress;
    public List<GameObject> unsearchedNodes = new List<GameObject>();
    public GameObject currentTargetNode;
    public Vector3 startOfSearch;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public bool isOutside;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public Transform eye;
    public GameObject[] allAINodes = new GameObject[0];
    public float AIIntervalTime = 0.2f;
    public float updateDestinationInterval;
    public Vector3 destination;
    public bool moveTowardsDestination;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public int currentBehaviourStateIndex;
    public AISearchRoutine searchForPlayers = new AISearchRoutine();
    public AISearchRoutine currentSearch;
    public float openDoorSpeedMultiplier = 1f;
    public float stunNormalizedTimer;
    public int stunnedIndefinitely;
    public bool ventAnimationFinished;
    public bool inSpecialAnimation;
    public PlayerControllerB inSpecialAnimationWithPlayer;

    /// <summary>The AI runs where this peer owns the enemy (or the enemy is not networked at all).</summary>
    protected bool RunsAI => !IsSpawned || IsOwner;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        if (creatureAnimator == null) creatureAnimator = GetComponentInChildren<Animator>();
        // A copied prefab would otherwise share its search with the prefab.
        searchForPlayers = new AISearchRoutine();
        isOutside = enemyType != null && (enemyType.isOutsideEnemy || enemyType.isDaytimeEnemy);
        allAINodes = AINodes(isOutside);
        destination = transform.position;
        // The stand-in has no vent animation; an enemy is ready at once.
        ventAnimationFinished = true;
    }

    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer > 0f) stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
        if (!RunsAI) return;
        updateDestinationInterval -= Time.deltaTime;
        if (updateDestinationInterval <= 0f)
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
        bool halted = !moveTowardsDestination || inSpecialAnimation || stunNormalizedTimer > 0f || stunnedIndefinitely > 0;
        if (agent != null)
        {
            // The agent walks itself each frame at its own speed; a halted enemy holds it where it stands.
            if (halted && agent.isOnNavMesh) agent.SetDestination(transform.position);
        }
        else if (!halted)
            transform.position = Vector3.MoveTowards(transform.position, destination, 3.5f * Time.deltaTime);
    }

    /// <summary>One AI step: follow the target player, or the current search, and hand the destination to the agent.</summary>
    public virtual void DoAIInterval()
    {
        if (movingTowardsTargetPlayer && targetPlayer != null)
        {
            destination = targetPlayer.transform.position;
            moveTowardsDestination = true;
        }
        else if (currentSearch != null && currentSearch.inProgress) ContinueSearch(currentSearch);
        if (moveTowardsDestination && agent != null && agent.isOnNavMesh) agent.SetDestination(destination);
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath && !NavMesh.CalculatePath(transform.position, position, agent != null ? agent.areaMask : NavMesh.AllAreas, new NavMeshPath()))
            return false;
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = true;
        destination = position;
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = playerScript != null;
        moveTowardsDestination = playerScript != null;
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        var search = newSearch ?? new AISearchRoutine();
        if (currentSearch != null && currentSearch != search) StopSearch(currentSearch);
        currentSearch = search;
        search.inProgress = true;
        search.startOfSearch = startOfSearch;
        search.currentTargetNode = null;
        search.unsearchedNodes = new List<GameObject>(allAINodes ?? new GameObject[0]);
        movingTowardsTargetPlayer = false;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        if (clear)
        {
            search.unsearchedNodes.Clear();
            search.currentTargetNode = null;
        }
        if (currentSearch == search) currentSearch = null;
    }

    void ContinueSearch(AISearchRoutine search)
    {
        var node = search.currentTargetNode;
        if (node != null && Vector3.Distance(transform.position, node.transform.position) > 1f) return;
        if (node != null) search.unsearchedNodes.Remove(node);
        search.unsearchedNodes.RemoveAll(n => n == null);
        if (search.unsearchedNodes.Count == 0) search.unsearchedNodes.AddRange(allAINodes ?? new GameObject[0]);
        search.currentTargetNode = null;
        float best = float.MaxValue;
        foreach (var candidate in search.unsearchedNodes)
        {
            if (candidate == null || candidate == node) continue;
            float distance = Vector3.Distance(transform.position, candidate.transform.position);
            if (distance < best) { best = distance; search.currentTargetNode = candidate; }
        }
        if (search.currentTargetNode == null) return;
        destination = search.currentTargetNode.transform.position;
        moveTowardsDestination = true;
    }

    /// <summary>A living, controlled player on the enemy's side of the factory walls, not held by another enemy.</summary>
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead) return false;
        if (playerScript.inAnimationWithEnemy != null && playerScript.inAnimationWithEnemy != this) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside;
    }

    /// <summary>The local player touching this enemy, when the enemy is able to act on it; otherwise null.</summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || !ventAnimationFinished || inKillAnimation || stunNormalizedTimer > 0f || other == null) return null;
        var player = other.GetComponent<PlayerControllerB>();
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || player != local) return null;
        return PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck) ? player : null;
    }

    public virtual void OnCollideWithPlayer(Collider other) { }

    /// <summary>The base hit does no harm: species that can die lower their own HP in their override.</summary>
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }


    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (!RunsAI) return;
        KillEnemy(overrideDestroy);
    }

    /// <summary>Marks the enemy dead and stops it; destroy also despawns it. A type that cannot die (or be destroyed) refuses.</summary>
    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead && !destroy) return;
        if (enemyType != null && !(destroy ? enemyType.canBeDestroyed : enemyType.canDie)) return;
        isEnemyDead = true;
        CancelSpecialAnimationWithPlayer();
        StopSearch(currentSearch);
        targetPlayer = null;
        movingTowardsTargetPlayer = moveTowardsDestination = false;
        if (agent != null && agent.isOnNavMesh) agent.SetDestination(transform.position);
        if (creatureAnimator != null) creatureAnimator.SetTrigger("KillEnemy");
        if (creatureVoice != null) creatureVoice.Stop();
        if (!destroy) return;
        if (IsServer && IsSpawned)
        {
            if (RoundManager.Instance != null) RoundManager.Instance.DespawnEnemyOnServer(NetworkObject);
            else NetworkObject.Despawn(true);
        }
        else if (!IsSpawned) Destroy(gameObject);
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        allAINodes = AINodes(outside);
    }

    static GameObject[] AINodes(bool outside)
    {
        var round = RoundManager.Instance;
        var nodes = round == null ? null : outside ? round.outsideAINodes : round.insideAINodes;
        return nodes ?? new GameObject[0];
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        SwitchToBehaviourStateOnLocalClient(stateIndex);
        if (IsSpawned) SwitchToBehaviourServerRpc(stateIndex);
    }

    public void SwitchToBehaviourServerRpc(int stateIndex)
    {
        if (IsServer) SwitchToBehaviourClientRpc(stateIndex);
    }

    public void SwitchToBehaviourClientRpc(int stateIndex)
    {
        if (stateIndex != currentBehaviourStateIndex) SwitchToBehaviourStateOnLocalClient(stateIndex);
    }

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    /// <summary>Releases the player this enemy holds in a kill or grab animation.</summary>
    public void CancelSpecialAnimationWithPlayer()
    {
        var player = inSpecialAnimationWithPlayer;
        if (player != null)
        {
            player.inSpecialInteractAnimation = false;
            if (player.inAnimationWithEnemy == this) player.inAnimationWithEnemy = null;
        }
        inSpecialAnimationWithPlayer = null;
        inSpecialAnimation = false;
    }

    /// <summary>Holds the player in this enemy's kill animation; the player's own peer kills them.</summary>
    protected void BeginKillAnimation(PlayerControllerB player, CauseOfDeath cause)
    {
        if (player == null || player.isPlayerDead) return;
        inSpecialAnimation = true;
        inSpecialAnimationWithPlayer = player;
        player.inAnimationWithEnemy = this;
        player.inSpecialInteractAnimation = true;
        if (player.IsOwner) player.KillPlayer(Vector3.zero, true, cause);
    }

    /// <summary>Targets the nearest targetable player within range, or searches the nodes when there is none.</summary>
    protected void HuntNearestPlayer(float range)
    {
        PlayerControllerB nearest = null;
        var start = StartOfRound.Instance;
        if (start != null && start.allPlayerScripts != null)
            foreach (var player in start.allPlayerScripts)
            {
                if (!PlayerIsTargetable(player)) continue;
                float distance = Vector3.Distance(transform.position, player.transform.position);
                if (distance < range) { range = distance; nearest = player; }
            }
        if (nearest != null)
        {
            if (searchForPlayers.inProgress) StopSearch(searchForPlayers);
            SetMovingTowardsTargetPlayer(nearest);
            return;
        }
        targetPlayer = null;
        movingTowardsTargetPlayer = false;
        if (!searchForPlayers.inProgress) StartSearch(transform.position, searchForPlayers);
    }

    protected static PlayerControllerB PlayerById(int playerId)
    {
        var start = StartOfRound.Instance;
        if (start == null || start.allPlayerScripts == null || playerId < 0 || playerId >= start.allPlayerScripts.Length) return null;
        return start.allPlayerScripts[playerId];
    }

    public virtual void OnDestroy()
    {
        CancelSpecialAnimationWithPlayer();
        if (RoundManager.Instance != null && RoundManager.Instance.SpawnedEnemies != null)
            RoundManager.Instance.SpawnedEnemies.Remove(this);
    }
}

/// <summary>A collider on an enemy's body: a touching player reaches the enemy's OnCollideWithPlayer.</summary>
/// <summary>
/// The species that can die: each hit lowers HP by its force and kills at 0.
/// </summary>
public class MortalEnemyAI : EnemyAI
{
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
        if (isEnemyDead || force <= 0) return;
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemyOnOwnerClient();
    }
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
    public bool alwaysAllowHitting;
    public bool onlyCollideWhenGrounded;

    void OnTriggerStay(Collider other)
    {
        if (mainScript == null || other == null || other.GetComponent<PlayerControllerB>() == null) return;
        mainScript.OnCollideWithPlayer(other);
    }
}
