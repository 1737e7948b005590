/*
 * Each test builds a fresh hosted world through Host and drives it with the game's kill, hit,
 * lever and scan calls. Time advances with Frames or RunUntil, and results are read back from
 * Arena.Instance, its runners, the HUD tip and ES3 saves. Frame counts are written as 60 times a
 * number of seconds, so 60 * 9 is nine seconds. The last test checks RunRules directly, without
 * any world.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using TheFinalQuota;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace TheFinalQuota.Tests;

/// <summary>
/// The run itself: saves, the multiplayer gate, lives, kills, recovery, departure and the starter
/// inventory, driven through the game's own calls.
/// </summary>
public class RunTests
{
    /// <summary>
    /// Read fresh on each use, so it follows Arena.Instance after a new world is built.
    /// </summary>
    static Runner Me => Arena.Instance.Players[0];
    static string Tip => HUDManager.Instance.tipsPanelBody.text;

    /// <summary>
    /// Two frames let the death be handled before the caller asserts.
    /// </summary>
    static void Die(StandInWorld world) { world.Local.KillPlayer(Vector3.zero); world.Frames(2); }

    /// <summary>
    /// Director spawns an enemy, the local player hits it to death, and the frames run.
    /// </summary>
    static EnemyAI KillOne(StandInWorld world)
    {
        // Enemies already dead are remembered, so the wait below accepts only a newly spawned,
        // living enemy with health left, for up to 60 * 60 frames.
        var known = RoundManager.Instance.SpawnedEnemies.Where(e => e.isEnemyDead).ToList();
        Assert.True(world.RunUntil(() => RoundManager.Instance.SpawnedEnemies.Any(e => !e.isEnemyDead && e.enemyHP > 0 && !known.Contains(e)), 60 * 60));
        var enemy = RoundManager.Instance.SpawnedEnemies.First(e => !e.isEnemyDead && !known.Contains(e));
        // At most 20 hits of 5 damage, 100 in all; the loop stops as soon as the enemy dies.
        for (int i = 0; i < 20 && !enemy.isEnemyDead; i++) enemy.HitEnemy(5, world.Local);
        world.Frames(2);
        return enemy;
    }

    [Fact]
    public void NewSaveIsMarkedAndExistingOrChallengeSavesAreNot()
    {
        Host.World();
        Assert.True(Arena.IsMode);
        // A new default save gets the TFQ.Mode flag and 100000 group credits, and its ES3 path
        // lies under a "The Final Quota" folder.
        Assert.True(ES3.Load("TFQ.Mode", "LCSaveFile1", false));
        Assert.Equal(100000, ES3.Load("GroupCredits", "LCSaveFile1", 0));
        Assert.Contains("The Final Quota", new ES3Settings("LCSaveFile1").FullPath);

        // Here prepare writes 700 credits first, so the save already exists; it stays out of the
        // mode and keeps its credits.
        Host.World(save: "LCSaveFile2", prepare: () => ES3.Save("GroupCredits", 700, "LCSaveFile2"));
        Assert.False(Arena.IsMode);
        Assert.Equal(700, ES3.Load("GroupCredits", "LCSaveFile2", 0));

        Host.World(save: "LCChallengeFile");
        Assert.False(Arena.IsMode);
        Assert.False(ES3.Load("TFQ.Mode", "LCChallengeFile", false));
    }

    [Fact]
    public void HostAdmitsOnlyMarkedClientsAndNoneDuringARun()
    {
        var world = Host.World("Experimentation", land: true);
        var manager = NetworkManager.Singleton;
        // Connection data "1" lacks the ",TFQ09" suffix, so client 3 is refused with the version
        // message, while client 4 sends it and is approved.
        var refused = manager.ConnectClient(3, Encoding.ASCII.GetBytes("1"));
        Assert.False(refused.Approved);
        Assert.Equal("The Final Quota 0.4.2 is required on every player.", refused.Reason);
        Assert.True(manager.ConnectClient(4, Encoding.ASCII.GetBytes("1,TFQ09")).Approved);
        world.EnterBuilding();
        world.Frames(2);
        // Once someone has entered the building the run is in progress, so even a marked client 5
        // is refused and never joins the connected ids.
        var late = manager.ConnectClient(5, Encoding.ASCII.GetBytes("1,TFQ09"));
        Assert.Equal("The Final Quota run is in progress.", late.Reason);
        Assert.DoesNotContain(5UL, manager.ConnectedClientsIds);
        // State is synced to the connected client.
        Assert.Contains(manager.CustomMessagingManager.Outbox, m => m.Target == 4 && m.Text.Contains("\\\"Running\\\":true"));

        // A separate client world in a unique temp folder lets the join show the connection data
        // this side sends.
        EngineLoop.Reset();
        var client = StandInWorld.Build(Path.Combine(Path.GetTempPath(), "tfq-client-" + Guid.NewGuid().ToString("N")), host: false);
        new GameObject("The Final Quota Runtime").AddComponent<Arena>();
        client.Join();
        client.Frames(5);
        Assert.EndsWith(",TFQ09", Encoding.ASCII.GetString(NetworkManager.Singleton.NetworkConfig.ConnectionData));
    }

    [Fact]
    public void RunCountsLivesRespawnsAndEndsWithRecords()
    {
        var world = Host.World("Experimentation", land: true);
        Assert.False(Arena.Instance.Running);
        world.EnterBuilding();
        world.Frames(2);
        Assert.True(Arena.Instance.Running);
        Assert.True(Me.Entered);
        Assert.Equal(3, Me.Lives);

        // Only log lines written after this count are searched below.
        int logged = Host.Log.Count;
        Die(world);
        Assert.Equal(2, Me.Lives);
        Assert.True(Me.Dead && Me.Pending);
        // After two seconds the player is still dead while the run goes on; the next two seconds
        // bring the respawn.
        world.Frames(60 * 2);
        Assert.True(world.Local.isPlayerDead && Arena.Instance.Running);
        // One death is handled once: one line, not one a frame.
        Assert.Single(Host.Log.Skip(logged), line => line.Contains("TFQ death"));
        world.Frames(60 * 2);
        Assert.False(world.Local.isPlayerDead);
        // The respawn starts life 2 and places the player at the first anchor's x, to one decimal
        // place.
        Assert.Equal(2, Me.LifeId);
        Assert.Equal(Arena.Instance.Anchors[0].x, world.Local.transform.position.x, 1);

        // The waits let each respawn finish; the third death uses the last of three lives, so the
        // run ends as RUN COMPLETE and saves records.
        world.Frames(60 * 6);
        Die(world); world.Frames(60 * 4);
        world.Frames(60 * 6);
        Die(world);
        Assert.True(Me.Dead);
        Assert.False(Arena.Instance.Running);
        Assert.Equal("RUN COMPLETE", Arena.Instance.Status);
        Assert.NotNull(ES3.Load<RecordsData>("TFQ.Records", "TFQRecords", null));
        // With no kills every record line reads 0: team best, last run, then the local player's
        // name.
        Assert.Equal("TEAM BEST  0\nLAST RUN   0\n" + world.Local.playerUsername + "  0", Arena.Instance.RecordText);

        Assert.True(world.Leave());
        world.Frames(5);
        Assert.Empty(Arena.Instance.Players);
        Assert.False(Arena.Instance.HadEntry);
    }

    [Fact]
    public void KillsHealAndEveryThirdGivesShellsAndALife()
    {
        var world = Host.Run();
        // Health starts at 40 so the first kill's heal to 100 is visible.
        world.Local.health = 40;
        var first = KillOne(world);
        Assert.True(first.isEnemyDead);
        Assert.Equal(1, Me.Kills);
        Assert.Equal(100, world.Local.health);
        // Killing the same enemy again adds no kill: each enemy is credited once.
        first.KillEnemy();
        world.Frames(2);
        Assert.Equal(1, Me.Kills);

        KillOne(world);
        // Shells are counted between the second and third kills, so only the third kill's reward
        // is measured: three shells, one life (3 + 1 = 4) and the tip.
        int ammo = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Count(g => g.itemProperties == world.Ammo);
        KillOne(world);
        Assert.Equal(3, Me.Kills);
        Assert.Equal(4, Me.Lives);
        Assert.Equal(ammo + 3, UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Count(g => g.itemProperties == world.Ammo));
        Assert.Equal("+3 SHELLS / +1 LIFE", Tip);
        Assert.Equal("TEAM BEST  3\nLAST RUN   3\n" + world.Local.playerUsername + "  3", Arena.Instance.RecordText);
    }

    [Fact]
    public void EnvironmentalDeathCreditsNobody()
    {
        var world = Host.Run();
        Assert.True(world.RunUntil(() => RoundManager.Instance.SpawnedEnemies.Count > 0, 60 * 60));
        var enemy = RoundManager.Instance.SpawnedEnemies[0];
        // The local player hits the enemy before the explosion, yet Me.Kills must stay 0.
        enemy.HitEnemy(1, world.Local);
        // The payload carries the current run id, an enemyId that matches no spawned enemy, and
        // the hit enemy's network id in the environmental list.
        var blast = "{\"runId\":" + Arena.Instance.RunId + ",\"enemyId\":999999,\"environmentalEnemies\":[" + enemy.NetworkObjectId + "]}";
        Arena.Instance.Broadcast("director-explosion", blast);
        world.Frames(2);
        Assert.True(enemy.isEnemyDead);
        Assert.Equal(0, Me.Kills);
    }

    [Fact]
    public void RevivedPlayerHoldsAShovelAndIsShieldedForFiveSeconds()
    {
        var world = Host.Run();
        Die(world);
        // Three seconds plus ten frames cover the respawn delay.
        world.Frames(60 * 3 + 10);
        var me = world.Local;
        Assert.False(me.isPlayerDead);
        Assert.Contains(me.ItemSlots, item => item != null && item.itemProperties == world.Shovel);
        // While shielded, 100 damage and a direct kill both leave the player alive at full health,
        // and the first spawned enemy, if any, cannot target them.
        me.DamagePlayer(100);
        me.KillPlayer(Vector3.zero);
        Assert.False(me.isPlayerDead);
        Assert.Equal(100, me.health);
        Assert.False(RoundManager.Instance.SpawnedEnemies.FirstOrDefault()?.PlayerIsTargetable(me) ?? false);
        // After five seconds the shield is gone and 30 damage lands: 100 - 30 = 70.
        world.Frames(60 * 5);
        me.DamagePlayer(30);
        Assert.Equal(70, me.health);
    }

    [Fact]
    public void DepartureWaitsForTheComplexAndLeavesWhenAllAreDead()
    {
        var world = Host.World("Experimentation", land: true);
        // Pulling the lever before anyone enters the complex keeps the ship in place and shows a
        // tip, and early-leave votes stay at 0.
        world.Lever.LeverAnimation();
        world.Frames(2);
        Assert.False(world.Round.shipIsLeaving);
        Assert.Equal("Someone must enter the complex before departure.", Tip);
        world.TimeOfDay.VoteShipToLeaveEarly();
        Assert.Equal(0, world.TimeOfDay.votesForShipToLeaveEarly);

        world.EnterBuilding();
        world.Frames(2);
        // Two deaths nine seconds apart leave one life, so the ship stays; the third death ends
        // every life, and the ship must start leaving within 60 frames.
        for (int life = 0; life < 2; life++) { Die(world); world.Frames(60 * 9); }
        Assert.False(world.Round.shipIsLeaving);
        Die(world);
        Assert.True(world.RunUntil(() => world.Round.shipIsLeaving, 60));
    }

    [Fact]
    public void DeadPlayersScanAsksToLeaveOnceTheComplexIsClear()
    {
        var world = Host.World("Experimentation", land: true);
        // Player 2 stays alive in the ship, so the ship does not leave by itself.
        Host.Connect(world, 1);
        Host.Connect(world, 2);
        // Only player 1 enters the complex, so the dead local player's hold text stays locked.
        world.EnterBuilding(1);
        world.Frames(2);
        Die(world);
        world.Frames(5);
        Assert.Equal("Departure locked: crew still inside", world.Hud.holdButtonToEndGameEarlyText.text);
        // Three deaths nine seconds apart use up player 1's lives, which clears the complex, and
        // the hold text turns into the depart prompt.
        for (int life = 0; life < 3; life++) { world.Players[1].KillPlayer(Vector3.zero); world.Frames(60 * 9); }
        world.Frames(5);
        Assert.Equal("Depart now : [RMB]", world.Hud.holdButtonToEndGameEarlyText.text);
        // A performed ping scan from the dead player asks to leave; leaving or ship phase within
        // five seconds both pass.
        world.Hud.PingScan_performed(new InputAction.CallbackContext(InputActionPhase.Performed));
        Assert.True(world.RunUntil(() => world.Round.shipIsLeaving || world.Round.inShipPhase, 60 * 5));
    }

    [Fact]
    public void StarterInventoryFillsTheOwnersSlots()
    {
        var world = Host.Run();
        var shovel = Arena.Instance.SpawnItem("shovel", world.Local.transform.position);
        var shotgun = Arena.Instance.SpawnItem("shotgun", world.Local.transform.position);
        ulong Id(GameObject item) => item.GetComponent<NetworkObject>().NetworkObjectId;
        // Player 0 gets the shovel in slot 0, the shotgun in slot 2 and an id matching no spawned
        // object in slot 1.
        Arena.Instance.Broadcast("starter-inventory", "{\"Player\":0,\"Items\":[{\"Item\":" + Id(shovel) + ",\"Slot\":0},{\"Item\":" + Id(shotgun) + ",\"Slot\":2},{\"Item\":987654,\"Slot\":1}]}");
        world.Frames(1);
        Assert.Equal(shovel.GetComponent<GrabbableObject>(), world.Local.ItemSlots[0]);
        // The unknown id leaves slot 1 empty without stopping the other slots from filling.
        Assert.Null(world.Local.ItemSlots[1]);
        Assert.Equal(shotgun.GetComponent<GrabbableObject>(), world.Local.ItemSlots[2]);
        Assert.Equal(0, world.Local.currentItemSlot);
        // Malformed JSON is logged as invalid and does not throw out of Broadcast.
        Arena.Instance.Broadcast("starter-inventory", "{not json");
        Assert.True(Host.Logged("Invalid starter inventory"));
    }

    [Fact]
    public void RunRulesRespawnOutRewardRepeatAndEndedLives()
    {
        // Each joining runner starts with two lives.
        var rules = new RunRules(2);
        rules.Join(7);
        // Die returns true while a respawn is pending; a second Die before Revive returns false
        // and leaves Lives at 1.
        Assert.True(rules.Die(7));
        Assert.True(rules.Players[7].Pending);
        Assert.True(rules.HasSurvivors);
        Assert.True(rules.Die(7) == false && rules.Players[7].Lives == 1);
        // A kill from the life that just ended counts for the record, never for the streak.
        Assert.False(rules.Kill(1, 7, 1));
        rules.Revive(7);
        Assert.Equal(2, rules.Players[7].LifeId);
        // Kill takes the enemy, the runner and the life: enemy 2 is stamped with life 1 after
        // Revive made it life 2, so Kills becomes 2 while Streak stays 0.
        Assert.False(rules.Kill(2, 7, 1));
        Assert.Equal((2, 0), (rules.Players[7].Kills, rules.Players[7].Streak));
        // Enemy 3 is repeated but counted once, and enemies 3, 4 and 5 from life 2 make a streak
        // of three. The third returns true and adds a life: 1 + 1 = 2, with Kills at 5.
        Assert.False(rules.Kill(3, 7, 2));
        Assert.False(rules.Kill(3, 7, 2));
        Assert.False(rules.Kill(4, 7, 2));
        Assert.True(rules.Kill(5, 7, 2));
        Assert.Equal((5, 2), (rules.Players[7].Kills, rules.Players[7].Lives));
        // Joining again keeps the existing runner, so LifeId stays 2.
        rules.Join(7);
        Assert.Equal(2, rules.Players[7].LifeId);
        // Die on two lives returns true; after Revive, the last life's Die returns false, marks
        // the runner dead and leaves no survivors.
        Assert.True(rules.Die(7));
        rules.Revive(7);
        Assert.False(rules.Die(7));
        Assert.True(rules.Players[7].Dead);
        Assert.False(rules.HasSurvivors);
        // A runner who stayed outside is recorded but never keeps the run alive.
        Assert.False(rules.RegisterOutside(8).Entered);
        Assert.False(rules.HasSurvivors);
    }

}
