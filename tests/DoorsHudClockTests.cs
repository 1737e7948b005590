/*
 * Covers entry rules for doors and teleporters, HUD changes and their undoing, the held clock,
 * interior preparation, weather, the credit floor, and process-level reporting. Mark and
 * LoggedSince bracket an action on the shared log. Teleporter provides each kind of teleporter,
 * and ShutOut bundles the checks that entry is refused. Ack injects a peer's acknowledgement over
 * the custom messaging channel. Several tests depend on the frame counts and delta times passed to
 * Frames or RunUntil, and one on wall-clock sleep.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TheFinalQuota.Tests;

/// <summary>Doors and teleporters, HUD, clock, interior preparation, weather, credits, performance log and process priority.</summary>
public class DoorsHudClockTests
{
    /// <summary>
    /// Mark returns the current log length. LoggedSince searches only the lines after that mark, so
    /// older runs cannot satisfy it.
    /// </summary>
    static int Mark() { lock (Host.Log) return Host.Log.Count; }
    static bool LoggedSince(int mark, string text) { lock (Host.Log) return Host.Log.Skip(mark).Any(line => line.Contains(text)); }

    /// <summary>The inverse teleporter is bought; the normal one (not for sale in the mode) stands in the ship from before.</summary>
    static ShipTeleporter Teleporter(StandInWorld world, bool inverse)
    {
        // The inverse teleporter is bought through the RPC, passing the current credits. The
        // normal one is instantiated under the ship and spawned directly.
        if (inverse) world.Round.BuyShipUnlockableServerRpc(1, world.Terminal.groupCredits);
        else Object.Instantiate(world.Unlockables.unlockables[0].prefabObject, world.Round.elevatorTransform).GetComponent<NetworkObject>().Spawn();
        // Single requires exactly one teleporter of the requested kind.
        return Object.FindObjectsOfType<ShipTeleporter>().Single(t => t.isInverseTeleporter == inverse);
    }

    /// <summary>
    /// Neither the main door nor the inverse teleporter lets the local player in; the door shows the tip.
    /// </summary>
    static void ShutOut(StandInWorld world, ShipTeleporter inverse, string tip)
    {
        world.EnterBuilding();
        Assert.False(world.Local.isInsideFactory);
        Assert.Contains(tip, world.Hud.tipsPanelBody.text);
        // Entry must fail both by the door and by the teleporter button, checked after two frames.
        Assert.False(inverse.CanUseInverseTeleporter());
        inverse.PressTeleportButtonOnLocalClient();
        world.Frames(2);
        Assert.False(world.Local.isInsideFactory);
    }

    /// <summary>
    /// Sends a "director-ack" envelope on "TFQ09" with the run ID and client ID in its payload.
    /// Sender and client are separate arguments, so a mismatch can be tested.
    /// </summary>
    static void Ack(ulong sender, ulong client, int run) =>
        NetworkManager.Singleton.CustomMessagingManager.Deliver(sender, "TFQ09", JsonUtility.ToJson(new Envelope
            { Kind = "director-ack", Payload = "{\"runId\":" + run + ",\"clientId\":" + client + "}", Run = run }));

    [Fact]
    public void DoorsAndInverseTeleporterWaitForReadyRegisterRunnersAndSealExits()
    {
        var world = Host.World("Vow");
        var normal = Teleporter(world, false);
        var inverse = Teleporter(world, true);
        world.Frames(130); // door tips are throttled to one per 2 s
        world.Land();
        // Before READY both ways in are refused.
        ShutOut(world, inverse, "Wait for READY");

        Assert.True(world.RunUntil(() => Director.Ready, 6000));
        // The second peer connects only after READY.
        Host.Connect(world, 1);
        Assert.True(inverse.CanUseInverseTeleporter());
        inverse.PressTeleportButtonOnLocalClient();
        world.Frames(2);
        Assert.True(world.Local.isInsideFactory);
        // Using the inverse teleporter enters the factory and registers player 0 as entered;
        // player 1 enters by the door.
        Assert.True(Arena.Instance.Running && Arena.Instance.Players[0].Entered);
        world.EnterBuilding(1);
        Assert.True(world.Players[1].isInsideFactory && Arena.Instance.Players[1].Entered);

        world.Frames(150);
        world.ExitBuilding(0);
        // After 150 frames both exits fail and the sealed tip appears.
        world.ExitBuilding(1);
        Assert.True(world.Local.isInsideFactory && world.Players[1].isInsideFactory);
        Assert.Contains("Exits are sealed", world.Hud.tipsPanelBody.text);

        // The map screen targets the local player, so the normal teleporter would pull them out if
        // it ran. After 300 frames they are still inside and unassigned.
        world.Round.mapScreen.targetedPlayer = world.Local;
        normal.PressTeleportButtonOnLocalClient();
        normal.PressTeleportButtonServerRpc();
        world.Frames(300);
        Assert.True(world.Local.isInsideFactory);
        Assert.Equal(-1, world.Local.shipTeleporterId);
    }

    [Fact]
    public void ArtificeKeepsDoorsAndInverseTeleporterClosed()
    {
        var world = Host.World("Artifice");
        var inverse = Teleporter(world, true);
        world.Frames(130); // door tips are throttled to one per 2 s
        world.Land();
        Assert.True(world.RunUntil(() => Director.Ready, 6000));
        // Even after READY, Artifice refuses both ways in with its own tip.
        ShutOut(world, inverse, "ARTIFICE: no interior");
    }

    [Fact]
    public void HudShowsOverlayMonitorsPosterAndCapsChatThenRestoresWhenTheRoundGoes()
    {
        var world = Host.World("Vow", land: true);
        // Twelve frames let the overlay appear with its opening text while the clock stays hidden.
        world.Frames(12);
        var overlay = Object.FindObjectsOfType<TextMeshProUGUI>().Single(text => text.name == "TFQ HUD");
        Assert.Equal("THE FINAL QUOTA\nENTER TO BEGIN", overlay.text);
        Assert.False(world.Hud.Clock.activeSelf);

        world.EnterBuilding();
        // After entering and 70 frames, the overlay, monitors and poster show the mode's texts.
        world.Frames(70);
        Assert.StartsWith("THE FINAL QUOTA\nKILLS 0  LIVES 3\nNEXT 0/3", overlay.text);
        Assert.Equal("The Last Quota?", world.Round.profitQuotaMonitorText.text);
        Assert.Equal("YOUR LAST LIFE", world.Round.deadlineMonitorText.text);
        var poster = Object.FindObjectsOfType<TextMeshPro>().Single(text => text.name == "TFQ Records Poster");
        Assert.Equal("ShipPosterBoard", poster.transform.parent.name);
        Assert.Contains("EMPLOYEE RECORDS</size>\n\nTEAM BEST", poster.text);
        var chat = world.Hud.chatText.rectTransform;
        var frame = (RectTransform)chat.parent.Find("Image");
        // The chat box is 110 high inside a 120-high frame.
        Assert.Equal(110f, chat.rect.height, 3);
        Assert.Equal(120f, frame.sizeDelta.y, 3);

        // Destroying the round object restores the monitor texts, auto-sizing, and chat sizes
        // (300×150 in a 310×160 frame), and removes the overlay and poster.
        Object.Destroy(world.Round.gameObject);
        world.Frames(1);
        Assert.Equal("PROFIT QUOTA: 130", world.Round.profitQuotaMonitorText.text);
        Assert.Equal("DEADLINE: 3 DAYS", world.Round.deadlineMonitorText.text);
        Assert.False(world.Round.profitQuotaMonitorText.enableAutoSizing);
        Assert.Equal(new Vector2(300f, 150f), chat.sizeDelta);
        Assert.Equal(new Vector2(310f, 160f), frame.sizeDelta);
        Assert.True(overlay == null && poster == null);
    }

    [Fact]
    public void ClockRunsToNoonHoldsChargesOnlyForwardTimeAndTheOutdoorDirectorSeesNoon()
    {
        var world = Host.World("Vow");
        var time = world.TimeOfDay;
        var level = world.Level("Vow");
        // These values leave the held clock a hair short of noon in float arithmetic.
        time.lengthOfHours = 60f; level.DaySpeedMultiplier = 1.1f; level.OffsetFromGlobalTime = 7.7f;
        // With these values: 60 × 6 / 1.1 - 7.7 ≈ 319.57, the global time at which the clock is
        // held.
        float deadline = time.lengthOfHours * 6f / level.DaySpeedMultiplier - level.OffsetFromGlobalTime;
        // A small timeUntilDeadline is raised within 70 frames to at least three times totalTime.
        time.timeUntilDeadline = 5f;
        world.Frames(70);
        Assert.True(time.timeUntilDeadline >= time.totalTime * 3f);
        world.Land();
        // The balance at landing, against which later charges are measured.
        float owed = time.timeUntilDeadline;
        Assert.True(world.RunUntil(() => Director.Ready, 6000));
        int mark = Mark();
        // Runs in .5 s steps until within 5 s of the held time. The noon assault must not have
        // started yet.
        Assert.True(world.RunUntil(() => time.globalTime >= deadline - 5f, 2000, .5f));
        Assert.False(LoggedSince(mark, "TFQ noon outside assault started."));

        // Forty more steps pin globalTime at the held time, and the balance drops by about that
        // much.
        world.Frames(40, .5f);
        Assert.Equal(deadline, time.globalTime);
        Assert.Equal(owed - deadline, time.timeUntilDeadline, 0.5f);
        // currentDayTime stays below 6 hours, yet Noon accepts it, so the noon check does not
        // depend on exact float equality.
        Assert.True(time.currentDayTime < time.lengthOfHours * 6f && WorldPolicy.Noon(time.currentDayTime, time.lengthOfHours));
        Assert.True(LoggedSince(mark, "TFQ noon outside assault started."));

        // A jump 40 s past the held time is pulled back within one frame and costs nothing.
        time.globalTime = deadline + 40f;
        float held = time.timeUntilDeadline;
        world.Frames(1);
        Assert.Equal(deadline, time.globalTime);
        Assert.Equal(held, time.timeUntilDeadline);
    }

    [Theory]
    [InlineData("Rend", 1)]
    [InlineData("Assurance", 4)]
    [InlineData("Experimentation", 0)]
    public void LandingForcesTheMoonsInteriorAndSuppressesNativeSpawning(string moon, int flow)
    {
        int mark = Mark();
        var world = Host.World(moon, land: true);
        Assert.True(Director.Ready);
        // Rend uses flow 1, Assurance flow 4 and Experimentation flow 0, logged when preparation
        // starts; the level keeps 3 flows.
        Assert.Equal(flow, world.RoundManager.currentDungeonType);
        Assert.True(LoggedSince(mark, "Preparing TFQ interior (flow " + flow + ","));
        Assert.Equal(3, world.Level(moon).dungeonFlowTypes.Length);

        var round = world.RoundManager;
        // Native spawning calls do nothing and the direct spawn is refused, so after 60 frames
        // both lists are empty.
        round.SpawnEnemiesOutside();
        round.PlotOutEnemiesForNextHour();
        Assert.False(round.SpawnEnemyGameObject(Vector3.zero, 0f, -1, world.EnemyType(nameof(FlowermanAI))).TryGet(out _));
        world.Frames(60);
        Assert.Empty(round.SpawnedEnemies);
        Assert.Empty(round.enemySpawnTimes);
    }

    [Fact]
    public void ReadyWaitsForEveryConnectedPeersOwnAck()
    {
        var world = Host.World("Vow");
        Host.Connect(world, 1);
        world.Land();
        // With a peer connected, 600 frames pass without READY because no ack has come.
        world.Frames(600);
        Assert.False(Director.Ready);
        int run = Arena.Instance.RunId;
        // An ack from the wrong sender and one for the wrong run are both ignored.
        Ack(2, 1, run);
        Ack(1, 1, run + 1);
        world.Frames(120);
        Assert.False(Director.Ready);
        // The matching ack brings READY and a "director-ready" message to peer 1.
        Ack(1, 1, run);
        Assert.True(world.RunUntil(() => Director.Ready, 120));
        Assert.Contains(world.Network.CustomMessagingManager.Outbox, message => message.Target == 1 && message.Text.Contains("director-ready"));
    }

    [Fact]
    public void PreparationTimeoutFailsAndUnlocksTheLever()
    {
        var world = Host.World("Vow");
        Host.Connect(world, 1);
        world.Land();
        // 160 frames of .5 s is 80 s: preparation has not failed yet, and the lever does not start
        // departure.
        world.Frames(160, .5f);
        Assert.False(Director.PreparationFailed);
        world.Lever.LeverAnimation();
        world.Frames(2);
        Assert.False(world.Round.shipIsLeaving);

        // Fifteen more seconds, 95 s in total, mark preparation as failed and unlock departure
        // through the lever.
        world.Frames(30, .5f);
        Assert.True(Director.PreparationFailed && !Director.Ready);
        Assert.Contains("Departure unlocked", world.Hud.tipsPanelBody.text);
        world.Lever.LeverAnimation();
        Assert.True(world.RunUntil(() => world.Round.inShipPhase, 600));
    }

    [Fact]
    public void WeatherIsClearOnLandingAndNeverRolled()
    {
        var world = Host.World("Vow");
        // Stormy weather on every level is cleared on landing, and no weather effect stays active.
        foreach (var level in world.Levels) level.currentWeather = LevelWeatherType.Stormy;
        world.Land();
        world.Frames(70);
        Assert.All(world.Levels, level => Assert.Equal(LevelWeatherType.None, level.currentWeather));
        Assert.Equal(LevelWeatherType.None, world.TimeOfDay.currentLevelWeather);
        Assert.DoesNotContain(world.TimeOfDay.effects, effect => effect.effectPermanentObject.activeSelf);

        // Rolling planet weather again leaves every level clear.
        foreach (var level in world.Levels) level.currentWeather = LevelWeatherType.Rainy;
        world.Round.SetPlanetsWeather();
        Assert.All(world.Levels, level => Assert.Equal(LevelWeatherType.None, level.currentWeather));
    }

    [Fact]
    public void CreditsNeverFallBelowTheReserve()
    {
        var world = Host.World();
        // A purchase leaves credits at CreditPolicy.Reserve rather than below it.
        world.Terminal.LoadNewNodeIfAffordable(world.BuyConfirmNode("shovel"));
        Assert.Equal(CreditPolicy.Reserve, world.Terminal.groupCredits);
        // A synced value of 40 and a direct write of 40 are both raised back to the reserve, the
        // latter within 60 frames.
        world.Terminal.SyncGroupCreditsClientRpc(40, 0);
        Assert.Equal(CreditPolicy.Reserve, world.Terminal.groupCredits);
        world.Terminal.groupCredits = 40;
        world.Frames(60);
        Assert.Equal(CreditPolicy.Reserve, world.Terminal.groupCredits);
    }

    [Fact]
    public void UnmarkedSaveLeavesCreditsWeatherClockAndPriorityAlone()
    {
        Host.World();
        // EngineLoop is reset and a new world is built from a fresh temporary save folder that
        // holds 500 credits.
        EngineLoop.Reset();
        var folder = Path.Combine(Path.GetTempPath(), "tfq-tests-" + Guid.NewGuid().ToString("N"));
        StandInWorld.UseSaveFolder(folder);
        ES3.Save("GroupCredits", 500, "LCSaveFile1");
        var world = StandInWorld.Build(folder);
        world.Terminal.LoadNewNodeIfAffordable(world.BuyConfirmNode("shovel"));
        world.Frames(70);
        Assert.False(Arena.IsMode || ModePriority.Checked);
        // Outside the mode the shovel costs 30 from the saved 500, leaving 470, and the mode flags
        // stay off.
        Assert.Equal(470, world.Terminal.groupCredits);

        world.Route("Vow");
        world.Level("Vow").currentWeather = LevelWeatherType.Rainy;
        world.Land();
        world.Frames(5);
        // Rain stays on landing and the normal clock is visible.
        Assert.Equal(LevelWeatherType.Rainy, world.TimeOfDay.currentLevelWeather);
        Assert.True(world.Hud.Clock.activeSelf);
    }

    [Fact]
    public void PerformanceIsReportedAfterFiveSecondsInTheMode()
    {
        var world = Host.World();
        int mark = Mark();
        // After about 4 s no PERF line exists. After about 5.2 s one does.
        Thread.Sleep(4000);
        world.Frames(2);
        Assert.False(LoggedSince(mark, "TFQ PERF fps="));
        Thread.Sleep(1200);
        world.Frames(2);
        Assert.True(LoggedSince(mark, "TFQ PERF fps="));
    }

    [Fact]
    public void PriorityIsOnlyMarkedCheckedAndClearedWithTheRound()
    {
        // The priority class is read before and after, so only the flag changes, and it clears
        // when the round object is destroyed.
        var before = System.Diagnostics.Process.GetCurrentProcess().PriorityClass;
        var world = Host.World();
        world.Frames(2);
        Assert.True(ModePriority.Checked);
        Assert.Equal(before, System.Diagnostics.Process.GetCurrentProcess().PriorityClass);
        Object.Destroy(world.Round.gameObject);
        world.Frames(2);
        Assert.False(ModePriority.Checked);
    }
}
