/*
 * Runs a host-authoritative game mode that tracks per-player runners, lives, kills and records,
 * and keeps clients in step through one named custom message. Frame runs Tick once per frame. Tick
 * registers the message handler on each new listening manager and resets state when the round
 * object changes. On the host it also detects deaths, revives players after a delay and ends the
 * run when no survivor remains. Clients send requests through NotifyHost, the host checks them in
 * Dispatch, and Sync broadcasts a full snapshot that clients replace their roster with. A kill is
 * credited only once the same enemy id has both a client proof and a host-side death confirmation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace TheFinalQuota {

/// <summary>
/// Outer wrapper of every message: Kind selects the Dispatch branch, Payload carries inner JSON or
/// plain text, and Run lets receivers drop messages tagged with another run id.
/// </summary>
[Serializable] public sealed class Envelope { public string Kind; public string Payload; public int Run; }
/// <summary>
/// Clients clear their roster and rebuild it from Players, so each snapshot must carry every
/// runner.
/// </summary>
[Serializable] public sealed class StatePacket { public bool Mode; public bool Running; public bool HadEntry; public int Run; public Runner[] Players; public string Records; }
[Serializable] public sealed class EntryPacket { public int Player; public int Entrance; public Vector3 Position; }
/// <summary>
/// Life is compared with the killer's current life before a heal is sent, and Run must equal the
/// host's RunId or the claim is dropped.
/// </summary>
[Serializable] public sealed class KillPacket { public ulong Enemy; public int Player; public int Life; public int Run; }
/// <summary>
/// Parsed only to compare clientId with the actual sender of director-ack and director-jester-pop
/// messages.
/// </summary>
[Serializable] public sealed class DirectorIdentity { public ulong clientId; }
[Serializable] public sealed class RecordEntry { public string Id; public string Name; public int Best; }
/// <summary>
/// Entries are matched by Id and only ever added to, never removed.
/// </summary>
[Serializable] public sealed class RecordsData { public int TeamBest; public int Last; public List<RecordEntry> Entries = new List<RecordEntry>(); }

public sealed class Arena : MonoBehaviour {
    public static Arena Instance;
    public static bool IsMode { get; private set; }
    public bool Running { get; private set; }
    public bool HadEntry { get; private set; }
    public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
    public float Elapsed => Running ? Time.realtimeSinceStartup - started : 0f;
    public int RunId { get; private set; }
    /// <summary>
    /// Replaced on a new round object, on return to the ship, in EnsureRoundId, and on clients when
    /// a snapshot brings a different run id.
    /// </summary>
    RunRules rules = new RunRules(3);
    /// <summary>
    /// Revive positions per player id, set when a player enters or an outdoor run starts; Tick
    /// reads them directly when a respawn timer expires.
    /// </summary>
    public readonly Dictionary<int, Vector3> Anchors = new Dictionary<int, Vector3>();
    float started;
    bool wasInShip = true;
    /// <summary>
    /// proofs and confirmed are the two halves TryCommit needs; a proof is removed when it is
    /// committed, but confirmations stay until EnsureRoundId clears them.
    /// </summary>
    readonly Dictionary<ulong, KillPacket> proofs = new Dictionary<ulong, KillPacket>();
    readonly HashSet<ulong> confirmed = new HashSet<ulong>();
    readonly KillOwnership owners = new KillOwnership();
    readonly FrameGate weatherMaintenance = new FrameGate();
    /// <summary>
    /// Realtime deadline per player id, set three seconds after a death that rules.Die reports as
    /// revivable.
    /// </summary>
    readonly Dictionary<int, float> respawnTimers = new Dictionary<int, float>();
    /// <summary>
    /// Client ids already greeted this run: the first hello triggers an immediate Sync, and repeats
    /// do nothing until EnsureRoundId clears the set.
    /// </summary>
    readonly HashSet<ulong> hello = new HashSet<ulong>();
    public string RecordText = "NO RUNS RECORDED";
    RecordsData records = new RecordsData();
    float nextSync;
    NetworkManager registered;
    StartOfRound currentRound;
    bool roundAssigned;
    bool initialized;
    float nextError;
    /// <summary>
    /// Keeps Tick to one run per frame even if Frame is also called from outside Update.
    /// </summary>
    int lastFrame = -1;
    public string Status = "PREPARING";

    public Dictionary<int, Runner> Players => rules.Players;
    void Awake() { Instance = this; Plugin.Log.LogInfo("TFQ Arena.Awake"); }
    void OnEnable() { Plugin.Log.LogInfo("TFQ Arena.OnEnable"); }
    void Start() { Plugin.Log.LogInfo("TFQ Arena.Start"); }
    /// <summary>
    /// Only the live instance clears the statics, so a destroyed duplicate leaves the active
    /// instance's state alone.
    /// </summary>
    void OnDestroy() { if (Instance == this) { ModePriority.Restore(); PerformanceProbe.Reset(); IsMode = false; Running = false; Instance = null; } }

    /// <summary>
    /// An id missing from the roster gets life 1.
    /// </summary>
    public int LifeId(int playerId) => Players.TryGetValue(playerId, out var r) ? r.LifeId : 1;
    /// <summary>
    /// For 60 frames, while a manager exists but is not yet listening, appends ",TFQ09" to its
    /// connection data; the Contains check keeps the marker from being added twice, and each yield
    /// waits one frame.
    /// </summary>
    public System.Collections.IEnumerator AddProtocol()
    {
        for (int frame = 0; frame < 60; frame++)
        {
            var manager = NetworkManager.Singleton;
            if (manager != null && !manager.IsListening)
            {
                // Null connection data is read as an empty string, so the result is just the
                // marker.
                string current = Encoding.ASCII.GetString(manager.NetworkConfig.ConnectionData ?? Array.Empty<byte>());
                if (!current.Contains(",TFQ09")) manager.NetworkConfig.ConnectionData = Encoding.ASCII.GetBytes(current + ",TFQ09");
            }
            yield return null;
        }
    }
    void Update() => Frame();

    public void Frame()
    {
        if (lastFrame == Time.frameCount) return;
        lastFrame = Time.frameCount;
        long started = PerformanceProbe.Begin();
        // Errors are logged at most once every 5 seconds so a failure that repeats every frame
        // does not flood the log.
        try { Tick(); }
        catch (Exception e) { if (Time.realtimeSinceStartup >= nextError) { nextError = Time.realtimeSinceStartup + 5f; Plugin.Log.LogError(e); } }
        finally { PerformanceProbe.EndArena(started); }
    }

    public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
    {
        // Hides the MonoBehaviour method: routines run on the StartOfRound instance when one
        // exists, otherwise on this component.
        return StartOfRound.Instance != null ? StartOfRound.Instance.StartCoroutine(routine) : base.StartCoroutine(routine);
    }

    void Tick()
    {
        var manager = NetworkManager.Singleton;
        // A new manager instance, for example after reconnecting, gets its own handler and
        // disconnect registration.
        if (manager != null && manager.IsListening && manager != registered)
        {
            registered = manager;
            manager.CustomMessagingManager.RegisterNamedMessageHandler("TFQ09", OnPacket);
            manager.OnClientDisconnectCallback += Disconnected;
            Plugin.Log.LogInfo("TFQ messaging registered " + manager.LocalClientId);
        }
        var s = StartOfRound.Instance;
        // Without a round object, mode and run state are all cleared so the next round starts
        // fresh.
        if (s == null) { ModePriority.Restore(); PerformanceProbe.Reset(); currentRound = null; initialized = false; Running = false; IsMode = false; roundAssigned = false; return; }
        // A different round object drops per-round state; clearing initialized lets the host read
        // the save mark again.
        if (s != currentRound) { currentRound = s; initialized = false; wasInShip = true; roundAssigned = false; rules = new RunRules(3); Anchors.Clear(); Director.Reset(); weatherMaintenance.Reset(); }
        // Only the host reads the mode flag from the save; clients learn IsMode from state
        // snapshots.
        if (!initialized && IsHost) Initialize();
        if (!IsMode) { ModePriority.Restore(); return; }
        if (!ModePriority.Checked) ModePriority.Apply(message => Plugin.Log.LogInfo(message));
        // Weather clearing is gated by weatherMaintenance on frame count and realtime, and the
        // gate is reset on each new round.
        if (weatherMaintenance.TryTake(Time.frameCount, Time.realtimeSinceStartupAsDouble, 1d))
            ClearWeather.Apply();
        if (IsHost)
        {
            // Returning to the ship ends the run and clears all per-run state.
            if (s.inShipPhase && !wasInShip) { Running = false; HadEntry = false; roundAssigned = false; Director.Reset(); rules = new RunRules(3); Anchors.Clear(); respawnTimers.Clear(); }
            // Leaving the ship assigns a new run id.
            if (!s.inShipPhase && wasInShip) EnsureRoundId();
            wasInShip = s.inShipPhase;
            if (Running)
            {
                foreach (var p in s.allPlayerScripts)
                {
                    int id = (int)p.playerClientId;
                    // Only runners not yet marked dead are passed to Death, so each death is
                    // handled once.
                    if (Players.TryGetValue(id, out var row) && !row.Dead && p.isPlayerDead) Death(p);
                }
                // Keys are copied because entries are removed inside the loop.
                foreach (int player in respawnTimers.Keys.ToArray())
                    if (Time.realtimeSinceStartup >= respawnTimers[player])
                    {
                        respawnTimers.Remove(player);
                        // The runner must still be Pending. Sync goes out before Recovery.Revive,
                        // so clients already see the revived row.
                        if (Players.TryGetValue(player, out var r) && r.Pending)
                        {
                            rules.Revive(player);
                            Sync();
                            Recovery.Revive(player, Anchors[player], r.LifeId);
                        }
                    }
                // An empty roster never ends the run; it ends once there are runners and none
                // survive.
                if (Players.Count > 0 && !rules.HasSurvivors) EndRun();
            }
        }
        Director.Tick();
        Departure.Tick();
        // Once per second the host syncs, and a client sends hello until the host answers it.
        if (Time.realtimeSinceStartup >= nextSync)
        {
            nextSync = Time.realtimeSinceStartup + 1f;
            // In ship phase the deadline is held at three times totalTime or more; with totalTime
            // 100 it never drops below 300.
            if (IsHost) { Sync(); if (TimeOfDay.Instance != null && s.inShipPhase) TimeOfDay.Instance.timeUntilDeadline = Mathf.Max(TimeOfDay.Instance.timeUntilDeadline, TimeOfDay.Instance.totalTime * 3f); }
            else NotifyHost("hello", "0.4.2");
        }
    }

    void Initialize()
    {
        string save = GameNetworkManager.Instance.currentSaveFileName;
        // Saves without the mode key default to false, which leaves the arena off.
        IsMode = ES3.Load("TFQ.Mode", save, false);
        // Set before the early return so an unmarked save is not read again every frame.
        initialized = true;
        if (!IsMode) { Plugin.Log.LogInfo("Unmarked existing save: arena disabled."); return; }
        records = ES3.Load("TFQ.Records", "TFQRecords", new RecordsData());
        RefreshRecords();
        ES3.Save("TFQ.Starter", true, save);
        ES3.Save("TFQ.InventoryStarter", true, save);
        Status = "BUY EQUIPMENT / CHOOSE A MOON";
        Plugin.Log.LogInfo("TFQ host initialized, marked save " + save);
    }

    public void EnsureRoundId()
    {
        if (!IsHost || roundAssigned) return;
        // Keeps the low 31 bits of the UTC tick count, so the id is never negative.
        RunId = (int)(DateTime.UtcNow.Ticks & int.MaxValue);
        roundAssigned = true;
        proofs.Clear(); confirmed.Clear(); owners.Clear();
        hello.Clear();
        string moon = StartOfRound.Instance.currentLevel.PlanetName;
        // The starting life count comes from the current moon's policy instead of the default 3.
        rules = new RunRules(MoonPolicy.InitialLives(moon));
        HadEntry = false; Anchors.Clear(); respawnTimers.Clear();
        Sync();
    }

    public void BeginOutdoorRun()
    {
        var s = StartOfRound.Instance;
        // HadEntry allows only one start per run, and only after landing while the ship is not
        // leaving.
        if (!IsMode || !IsHost || s == null || s.inShipPhase || s.shipIsLeaving || !s.shipHasLanded || Running || HadEntry) return;
        EnsureRoundId(); Running = true; HadEntry = true; started = Time.realtimeSinceStartup; Status = "OLD BIRD ASSAULT";
        foreach (var p in s.allPlayerScripts)
            if (p != null && p.isPlayerControlled && !p.isPlayerDead && !p.disconnectedMidGame) { rules.Join((int)p.playerClientId); Anchors[(int)p.playerClientId] = p.transform.position; }
        Sync(); Plugin.Log.LogInfo("TFQ outdoor expedition started with " + Players.Count + " personal runners.");
    }

    public void Enter(PlayerControllerB player, EntranceTeleport entrance)
    {
        if (!IsMode || player == null) return;
        var p = new EntryPacket { Player = (int)player.playerClientId, Entrance = entrance.entranceId, Position = player.transform.position };
        // Always goes through NotifyHost; on the host this dispatches locally as sender 0, so the
        // entry branch then requires the player's actualClientId to be 0.
        NotifyHost("entry", JsonUtility.ToJson(p));
    }

    public void EnterAt(PlayerControllerB player, Vector3 position)
    {
        if (!IsMode || player == null) return;
        var p = new EntryPacket { Player = (int)player.playerClientId, Entrance = -1, Position = position };
        // The host's own path skips the distance check but still requires a living player inside
        // the factory.
        if (IsHost) { if (!player.isPlayerDead && player.isInsideFactory) EnterHost(p); }
        else NotifyHost("entry", JsonUtility.ToJson(p));
    }

    void EnterHost(EntryPacket entry)
    {
        // Entries are ignored until Director.Ready and while the ship is leaving; the first
        // accepted entry starts the clock.
        if (!Director.Ready || StartOfRound.Instance.shipIsLeaving) return;
        if (!Running) { Running = true; started = Time.realtimeSinceStartup; Status = "SURVIVE"; }
        HadEntry = true;
        rules.Join(entry.Player); Anchors[entry.Player] = entry.Position;
        Plugin.Log.LogInfo("TFQ player entered " + entry.Player + " at " + entry.Position);
        Sync();
    }

    public void Death(PlayerControllerB p)
    {
        if (!IsMode || !Running || !IsHost) return;
        int id = (int)p.playerClientId;
        // Only runners who entered and are alive count, so a second report of the same death does
        // nothing.
        if (!Players.TryGetValue(id, out var row) || !row.Entered || row.Dead) return;
        // A respawn timer is set only when rules.Die returns true; records are saved on every
        // death.
        if (rules.Die(id)) respawnTimers[id] = Time.realtimeSinceStartup + 3f;
        SaveRecords(); Sync();
        Plugin.Log.LogInfo("TFQ death player=" + id + " lives=" + row.Lives);
    }

    public GameObject SpawnItem(string fragment, Vector3 position)
    {
        if (!IsHost) return null;
        // Case-insensitive substring match over the level's item list and then all loaded Item
        // assets, with the first match winning; "ammo" matches any item name that contains "Ammo".
        var item = StartOfRound.Instance.allItemsList.itemsList.Concat(Resources.FindObjectsOfTypeAll<Item>())
            .FirstOrDefault(i => i != null && i.spawnPrefab != null && i.itemName.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0);
        if (item == null) { Plugin.Log.LogError("No item for " + fragment); return null; }
        var obj = UnityEngine.Object.Instantiate(item.spawnPrefab, position, Quaternion.identity, StartOfRound.Instance.propsContainer);
        var grab = obj.GetComponent<GrabbableObject>();
        grab.fallTime = 0f;
        // An item spawned during ship phase is flagged as in the ship room and in the elevator.
        grab.isInShipRoom = StartOfRound.Instance.inShipPhase;
        grab.isInElevator = grab.isInShipRoom;
        obj.GetComponent<NetworkObject>().Spawn(false);
        return obj;
    }

    public void EndRun()
    {
        if (!IsHost) return;
        // The roster stays as it is; it is cleared when the ship phase resumes.
        Running = false; Status = "RUN COMPLETE"; SaveRecords(); Sync();
        Plugin.Log.LogInfo("TFQ run complete; releasing ship departure guards.");
    }

    void Disconnected(ulong client)
    {
        if (!IsHost || !Running) return;
        var s = StartOfRound.Instance; if (s == null) return;
        foreach (var p in s.allPlayerScripts)
            if (p.actualClientId == client && Players.TryGetValue((int)p.playerClientId, out var r)) { r.Dead = true; r.Pending = false; r.Lives = 0; respawnTimers.Remove(r.PlayerId); }
        Sync();
    }

    public void ConfirmDeath(EnemyAI enemy)
    {
        if (!IsHost || !IsMode || enemy.NetworkObject == null) return;
        // If the proof has not arrived yet, the commit happens later when the kill packet calls
        // TryCommit.
        confirmed.Add(enemy.NetworkObjectId); TryCommit(enemy.NetworkObjectId);
    }

    public void SnapshotEnemyOwner(EnemyAI enemy)
    {
        if (IsHost && IsMode && enemy != null && enemy.NetworkObject != null)
            owners.Snapshot(enemy.NetworkObjectId, enemy.OwnerClientId);
    }

    public void NotifyKill(EnemyAI enemy, PlayerControllerB killer, int life)
    {
        if (!IsMode || StartOfRound.Instance.inShipPhase || enemy.NetworkObject == null || killer == null) return;
        var p = new KillPacket { Enemy = enemy.NetworkObjectId, Player = (int)killer.playerClientId, Life = life, Run = RunId };
        NotifyHost("kill", JsonUtility.ToJson(p));
    }

    void TryCommit(ulong enemy) {
        // The proof is removed before the player checks, so a rejected proof is not tried again.
        if (!confirmed.Contains(enemy) || !proofs.TryGetValue(enemy, out var p)) return;
        proofs.Remove(enemy);
        var player = StartOfRound.Instance.allPlayerScripts.ElementAtOrDefault(p.Player);
        // ElementAtOrDefault gives null for an out-of-range index; the killer must be controlled
        // or dead.
        if (player == null || (!player.isPlayerControlled && !player.isPlayerDead)) return;
        var runner = rules.RegisterOutside(p.Player);
        int before = runner.Kills;
        bool accepted = rules.Kill(enemy, p.Player, p.Life);
        // A heal goes out only if the kill count rose and the claimed life is still current; the
        // reward needs rules.Kill to accept the kill.
        if (runner != null && runner.Kills > before && rules.IsCurrentLife(p.Player, p.Life))
            Broadcast("heal", p.Player.ToString());
        if (accepted)
        {
            // Three ammo items appear half a unit above the killer, each moved by up to 0.2 units
            // at random.
            for (int i = 0; i < 3; i++) SpawnItem("ammo", player.transform.position + Vector3.up * .5f + UnityEngine.Random.insideUnitSphere * .2f);
            Broadcast("reward", p.Player.ToString());
        }
        SaveRecords(); Sync();
    }

    public void Broadcast(string kind, string json)
    {
        if (!IsHost) return;
        var e = new Envelope { Kind = kind, Payload = json, Run = RunId };
        // Sends to every other client, then dispatches locally as sender 0 so the host runs the
        // same branches clients do.
        Send(e, null); Dispatch(0, e);
    }

    public void NotifyHost(string kind, string json)
    {
        var e = new Envelope { Kind = kind, Payload = json, Run = RunId };
        if (IsHost) Dispatch(0, e); else Send(e, 0);
    }

    void Send(Envelope message, ulong? target)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening) return;
        string text = JsonUtility.ToJson(message);
        using (var writer = new FastBufferWriter(Encoding.UTF8.GetByteCount(text) * 2 + 32, Unity.Collections.Allocator.Temp))
        {
            writer.WriteValueSafe(text);
            // Reliable sequenced delivery keeps order; a broadcast skips the local client id.
            if (target.HasValue) manager.CustomMessagingManager.SendNamedMessage("TFQ09", target.Value, writer, NetworkDelivery.ReliableSequenced);
            else foreach (ulong id in manager.ConnectedClientsIds) if (id != manager.LocalClientId) manager.CustomMessagingManager.SendNamedMessage("TFQ09", id, writer, NetworkDelivery.ReliableSequenced);
        }
    }

    void OnPacket(ulong sender, FastBufferReader reader)
    {
        // Text of 24000 characters or more is dropped without a log; any parse or read exception
        // is logged as a warning.
        try { reader.ReadValueSafe(out string text); if (text.Length < 24000) Dispatch(sender, JsonUtility.FromJson<Envelope>(text)); }
        catch (Exception e) { Plugin.Log.LogWarning("Rejected malformed TFQ packet " + e.Message); }
    }

    void Dispatch(ulong sender, Envelope e)
    {
        if (e == null) return;
        // Client id 0 is the host, and local dispatches also use 0, so host-only branches trust
        // sender 0.
        bool host = sender == 0;
        if (e.Kind == "state" && host)
        {
            // The host skips its own state broadcast.
            if (IsHost) return;
            var p = JsonUtility.FromJson<StatePacket>(e.Payload);
            IsMode = p.Mode; Running = p.Running; HadEntry = p.HadEntry;
            // A new run id resets rules and anchors; the roster is replaced on every snapshot
            // either way.
            if (RunId != p.Run) { RunId = p.Run; rules = new RunRules(3); Anchors.Clear(); }
            rules.Players.Clear();
            if (p.Players != null) foreach (var r in p.Players) rules.Players[r.PlayerId] = r;
            RecordText = p.Records;
        }
        else if (e.Kind == "hello" && IsHost)
        {
            if (hello.Add(sender)) Sync();
        }
        else if (e.Kind == "depart" && IsHost && e.Run == RunId) Departure.Request(sender);
        else if (e.Kind == "door-transfer-request" && IsHost && e.Run == RunId) DoorDelivery.Request(sender, e.Payload);
        else if (e.Kind == "entry" && IsHost)
        {
            var p = JsonUtility.FromJson<EntryPacket>(e.Payload); var player = StartOfRound.Instance.allPlayerScripts.ElementAtOrDefault(p.Player);
            // The sender must own the player, who must be alive and inside, and the position must
            // be finite and within 8 units; a claim 10 units away is ignored.
            if (player != null && player.actualClientId == sender && !player.isPlayerDead && player.isInsideFactory
                && !float.IsNaN(p.Position.x) && !float.IsNaN(p.Position.y) && !float.IsNaN(p.Position.z)
                && !float.IsInfinity(p.Position.x) && !float.IsInfinity(p.Position.y) && !float.IsInfinity(p.Position.z)
                && Vector3.Distance(player.transform.position, p.Position) < 8f)
                EnterHost(p);
        }
        else if (e.Kind == "kill" && IsHost && e.Run == RunId)
        {
            var p = JsonUtility.FromJson<KillPacket>(e.Payload);
            bool spawned = NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(p.Enemy, out var networkEnemy) && networkEnemy != null;
            // The packet's own Run must also match, and owners.Accept decides with the current
            // spawn state and owner.
            if (p.Run != RunId || !owners.Accept(p.Enemy, sender, spawned, spawned ? networkEnemy.OwnerClientId : 0)) return;
            proofs[p.Enemy] = p; TryCommit(p.Enemy);
        }
        else if (e.Kind.StartsWith("director-", StringComparison.Ordinal))
        {
            // Director messages from the host are always passed on; from clients, only two kinds
            // are passed, and only when the carried clientId matches the sender.
            if (host) { Director.Receive(e.Kind, e.Payload); return; }
            if (IsHost && (e.Kind == "director-ack" || e.Kind == "director-jester-pop"))
            {
                var identity = JsonUtility.FromJson<DirectorIdentity>(e.Payload);
                if (identity != null && identity.clientId == sender) Director.Receive(e.Kind, e.Payload);
            }
            return;
        }
        else if (host && e.Run == RunId && e.Kind == "door-transfer-approved") DoorDelivery.Receive(e.Payload);
        else if (host && e.Run == RunId && e.Kind.StartsWith("lasso-", StringComparison.Ordinal)) LassoRestoration.Receive(e.Kind, e.Payload);
        else if (host && e.Run == RunId && e.Kind == "heal" && int.TryParse(e.Payload, out int player))
        {
            var healed = StartOfRound.Instance.allPlayerScripts.ElementAtOrDefault(player);
            if (healed != null && !healed.isPlayerDead)
            {
                // Every machine resets the player's health fields; only the owning machine also
                // updates critical state and the HUD.
                healed.health = 100; healed.bleedingHeavily = false; healed.criticallyInjured = false;
                if (healed == GameNetworkManager.Instance.localPlayerController)
                {
                    healed.MakeCriticallyInjured(false);
                    HUDManager.Instance.UpdateHealthUI(100, false);
                }
            }
        }
        else if (host && e.Run == RunId && e.Kind == "starter-inventory") StarterInventory.Receive(e.Payload);
        else if (host && e.Run == RunId && e.Kind == "reward")
        {
            var local = GameNetworkManager.Instance.localPlayerController;
            // Only the player whose id equals the payload sees the tip.
            if (local != null && e.Payload == local.playerClientId.ToString()) HUDManager.Instance.DisplayTip("STREAK REWARD", "+3 SHELLS / +1 LIFE", false, false, "LC_Tip1");
        }
        else if (host && e.Run == RunId) Recovery.Receive(e.Kind, e.Payload);
    }

    void Sync()
    {
        if (!IsHost) return;
        Broadcast("state", JsonUtility.ToJson(new StatePacket { Mode = IsMode, Running = Running, HadEntry = HadEntry, Run = RunId, Players = Players.Values.ToArray(), Records = RecordText }));
    }

    void SaveRecords()
    {
        if (!IsHost || !IsMode) return;
        // Last is the sum of kills in the current roster; kills of 4 and 2 give Last 6 and
        // TeamBest max(previous, 6).
        int kills = Players.Values.Sum(x => x.Kills);
        records.Last = kills;
        records.TeamBest = Math.Max(records.TeamBest, kills);
        foreach (var p in Players.Values)
        {
            var ctl = StartOfRound.Instance.allPlayerScripts[p.PlayerId];
            // An id of zero falls back to "LAN-" plus the player index.
            string id = ctl.playerSteamId != 0 ? ctl.playerSteamId.ToString() : "LAN-" + p.PlayerId;
            var row = records.Entries.FirstOrDefault(x => x.Id == id);
            // A new entry keeps the name from its first save; Best only ever rises.
            if (row == null) { row = new RecordEntry { Id = id, Name = ctl.playerUsername }; records.Entries.Add(row); }
            row.Best = Math.Max(row.Best, p.Kills);
        }
        ES3.Save("TFQ.Records", records, "TFQRecords");
        RefreshRecords();
    }

    void RefreshRecords()
    {
        RecordText = "TEAM BEST  " + records.TeamBest + "\nLAST RUN   " + records.Last;
        // Shows the four highest Best values, stripped of angle brackets, cut to 18 characters,
        // and named EMPLOYEE when the name is null.
        foreach (var e in records.Entries.OrderByDescending(x => x.Best).Take(4))
        {
            string name = (e.Name ?? "EMPLOYEE").Replace("<", "").Replace(">", "");
            if (name.Length > 18) name = name.Substring(0, 18);
            RecordText += "\n" + name + "  " + e.Best;
        }
    }
}
}
