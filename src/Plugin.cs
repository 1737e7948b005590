/*
 * Runs a BepInEx game mode. On load it confirms that save files resolve under a separate "The
 * Final Quota" folder and kills the process if they do not; otherwise it applies every Harmony
 * patch in the assembly and attaches the Arena coordinator to a persistent object. MoonPolicy
 * turns moon names and enemy AI type names into tuning values. The patches mark new saves as this
 * mode, turn away clients without the protocol tag or during a run, replace the day clock's
 * advance, and drive Arena, QuotaHud and PerformanceProbe from StartOfRound's Update.
 */
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace TheFinalQuota;

public static class MoonPolicy
{
    /// <summary>
    /// A null moon becomes an empty string, so every Contains check fails instead of throwing;
    /// lowercasing makes all matches case-insensitive.
    /// </summary>
    static string Name(string moon) => (moon ?? "").ToLowerInvariant();
    public static bool IsArtifice(int id, string moon) => id == 11 || Name(moon).Contains("artifice");
    public static int InitialLives(string moon) => 3;
    public static int Interior(string moon)
    {
        var m = Name(moon);
        // Checks run in order, so a name matching both groups gets 4; an unrecognised moon gets 0.
        // Matching is by substring, so "85 Rend" lowercases to "85 rend" and returns 1.
        return m.Contains("assurance") || m.Contains("offense") ? 4 :
            m.Contains("march") || m.Contains("adamance") || m.Contains("dine") || m.Contains("rend") || m.Contains("embrion") ? 1 : 0;
    }
    /// <summary>
    /// Exact type-name whitelist; any other string, including null, gives false.
    /// </summary>
    public static bool Supported(string ai) => ai is "NutcrackerEnemyAI" or "MaskedPlayerEnemy" or "ButlerBeesEnemyAI" or
        "HoarderBugAI" or "SandSpiderAI" or "CrawlerAI" or "RadMechAI" or "FlowermanAI" or "SpringManAI" or
        "CentipedeAI" or "JesterAI" or "PufferAI" or "BlobAI" or "ButlerEnemyAI" or "ClaySurgeonAI" or
        "CaveDwellerAI" or "BushWolfEnemy" or "ForestGiantAI" or "CadaverGrowthAI" or "CadaverBloomAI" or
        "LassoManAI" or "MouthDogAI" or "SandWormAI";
    public static float Preference(string moon, string ai)
    {
        var m = Name(moon);
        // On Artifice only RadMechAI gets weight (12) and every other AI gets 0, before any themed
        // lookup.
        if (m.Contains("artifice")) return ai == "RadMechAI" ? 12f : 0f;
        if (m.Contains("offense") && ai == "Abunga") return .12f;
        // Space-separated theme list, picked by the first moon substring that matches; unknown
        // moons get an empty list.
        var themed = m.Contains("experimentation") ? "CrawlerAI BlobAI MaskedPlayerEnemy FlowermanAI" :
            m.Contains("assurance") ? "NutcrackerEnemyAI ButlerEnemyAI" :
            m.Contains("vow") ? "BushWolfEnemy SandSpiderAI NutcrackerEnemyAI CadaverGrowthAI" :
            m.Contains("offense") ? "NutcrackerEnemyAI HoarderBugAI PufferAI CaveDwellerAI" :
            m.Contains("march") ? "NutcrackerEnemyAI ButlerEnemyAI ClaySurgeonAI LassoManAI" :
            m.Contains("adamance") ? "SandSpiderAI NutcrackerEnemyAI SpringManAI JesterAI CentipedeAI CaveDwellerAI" :
            m.Contains("dine") ? "ButlerEnemyAI NutcrackerEnemyAI HoarderBugAI SandSpiderAI" :
            m.Contains("rend") ? "MouthDogAI" :
            m.Contains("titan") ? "NutcrackerEnemyAI JesterAI CadaverGrowthAI CrawlerAI" :
            m.Contains("company") || m.Contains("gordion") ? "Abunga LassoManAI" : "";
        // Padding both sides with spaces forces whole-token matches, so "Crawler" does not match
        // "CrawlerAI". Example: Titan with JesterAI gives 8, and Titan with SpringManAI gives 1.
        return (" " + themed + " ").Contains(" " + ai + " ") ? 8f : 1f;
    }
    /// <summary>
    /// The moon argument plays no part; kinds not listed are capped at 3.
    /// </summary>
    public static int Limit(string moon, string kind) => kind switch
    {
        "Abunga" or "CaveDwellerAI" or "CadaverGrowthAI" or "Jester" or "Bracken" or "ClaySurgeonAI" => 1,
        "Hoarder" => 4,
        "LassoManAI" => 2,
        _ => 3
    };
    public static float EnvironmentalDespawnDelay(string ai) => ai == "ButlerEnemyAI" ? 1.5f : .25f;
    /// <summary>
    /// Full 200 damage up to 8 units and none from 12; in between it falls off linearly from 99.
    /// Example: distance 10 gives ceil(99·2/4) = ceil(49.5) = 50.
    /// </summary>
    public static int ExplosionDamage(float distance) => distance <= 8f ? 200 : distance >= 12f ? 0 : (int)Math.Ceiling(99f * (12f - distance) / 4f);
    public static bool Vegetation(string moon) => Name(moon).Contains("vow") || Name(moon).Contains("titan");
    public static bool IndoorDog(string moon) => Name(moon).Contains("rend");
}

internal static class PerformanceProbe
{
    /// <summary>
    /// Factor that converts Stopwatch ticks to milliseconds.
    /// </summary>
    static readonly double MillisecondsPerTick = 1000.0 / Stopwatch.Frequency;
    /// <summary>
    /// Five seconds expressed in Stopwatch ticks.
    /// </summary>
    static readonly long ReportInterval = Stopwatch.Frequency * 5L;
    static long windowStarted, lastObserved, arenaTicks, arenaMax, hudTicks, aiMax, pathMax, lastArenaStart, lastHudStart;
    static int frames, lastFrame = -1, arenaCalls, hudCalls;
    static double frameMax;
    /// <summary>
    /// Outside the mode this returns 0, which every End method and postfix treats as "not timed".
    /// </summary>
    public static long Begin() => Arena.IsMode ? Stopwatch.GetTimestamp() : 0L;
    /// <summary>
    /// Ignores a start it has already recorded, so a second End with the same timestamp is not
    /// counted twice.
    /// </summary>
    public static void EndArena(long start) { if (start <= 0L || start == lastArenaStart || !Arena.IsMode) return; lastArenaStart = start; var elapsed = Stopwatch.GetTimestamp() - start; arenaTicks += elapsed; arenaCalls++; if (elapsed > arenaMax) arenaMax = elapsed; }
    public static void EndHud(long start) { if (start <= 0L || start == lastHudStart || !Arena.IsMode) return; lastHudStart = start; var elapsed = Stopwatch.GetTimestamp() - start; hudTicks += elapsed; hudCalls++; }
    public static void ObserveFrame()
    {
        // Leaving the mode clears all counters, so the next session starts a new window.
        if (!Arena.IsMode) { Reset(); return; }
        int current = Time.frameCount;
        // Several calls in one frame count only once.
        if (current == lastFrame) return;
        lastFrame = current;
        long now = Stopwatch.GetTimestamp(); double gap = Time.unscaledDeltaTime * 1000.0;
        // Frame time is the larger of Unity's unscaled delta and wall time since the last
        // observation; the first observation counts no frame.
        if (lastObserved != 0L) { gap = Math.Max(gap, (now - lastObserved) * MillisecondsPerTick); frames++; }
        lastObserved = now; if (gap > frameMax) frameMax = gap;
        // The first observed frame only opens the window.
        if (windowStarted == 0L) { windowStarted = now; return; }
        var span = now - windowStarted; if (span < ReportInterval) return;
        var round = RoundManager.Instance; int enemies = round == null || round.SpawnedEnemies == null ? 0 : round.SpawnedEnemies.Count;
        // Frames per second over the window; 300 frames across 5 s gives 60.0.
        double fps = frames * (double)Stopwatch.Frequency / span;
        Plugin.Log.LogInfo("TFQ PERF fps=" + fps.ToString("F1", CultureInfo.InvariantCulture) +
            " frameMax=" + frameMax.ToString("F1", CultureInfo.InvariantCulture) +
            "ms arenaAvg=" + (arenaCalls == 0 ? 0.0 : arenaTicks * MillisecondsPerTick / arenaCalls).ToString("F3", CultureInfo.InvariantCulture) +
            "ms arenaMax=" + (arenaMax * MillisecondsPerTick).ToString("F3", CultureInfo.InvariantCulture) +
            "ms hudAvg=" + (hudCalls == 0 ? 0.0 : hudTicks * MillisecondsPerTick / hudCalls).ToString("F3", CultureInfo.InvariantCulture) +
            "ms aiMax=" + (aiMax * MillisecondsPerTick).ToString("F3", CultureInfo.InvariantCulture) +
            "ms pathMax=" + (pathMax * MillisecondsPerTick).ToString("F3", CultureInfo.InvariantCulture) +
            "ms enemies=" + enemies.ToString(CultureInfo.InvariantCulture) + " focused=" + Application.isFocused + " running=" + (Arena.Instance != null && Arena.Instance.Running));
        // Window totals reset, but lastObserved and lastFrame stay, so the next frame's gap is
        // still measured.
        windowStarted = now; frames = arenaCalls = hudCalls = 0; frameMax = 0;
        arenaTicks = arenaMax = hudTicks = aiMax = pathMax = 0L;
    }
    public static void Reset()
    {
        windowStarted = lastObserved = lastArenaStart = lastHudStart = 0L;
        arenaTicks = arenaMax = hudTicks = aiMax = pathMax = 0L;
        frames = arenaCalls = hudCalls = 0; lastFrame = -1; frameMax = 0;
    }
    [HarmonyPatch]
    static class NativeAIIntervals
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(NutcrackerEnemyAI), "DoAIInterval");
            yield return AccessTools.DeclaredMethod(typeof(HoarderBugAI), "DoAIInterval");
            yield return AccessTools.DeclaredMethod(typeof(SandSpiderAI), "DoAIInterval");
            yield return AccessTools.DeclaredMethod(typeof(CrawlerAI), "DoAIInterval");
            yield return AccessTools.DeclaredMethod(typeof(FlowermanAI), "DoAIInterval");
            yield return AccessTools.DeclaredMethod(typeof(JesterAI), "DoAIInterval");
        }
        /// <summary>
        /// Harmony passes __state from prefix to postfix, carrying the start timestamp across the
        /// original call.
        /// </summary>
        static void Prefix(out long __state) => __state = Begin();
        static void Postfix(long __state)
        {
            if (__state <= 0L || !Arena.IsMode) return;
            var elapsed = Stopwatch.GetTimestamp() - __state;
            if (elapsed > aiMax) aiMax = elapsed;
        }
    }
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.SetDestinationToPosition))]
    static class NativePathDestination
    {
        static void Prefix(out long __state) => __state = Begin();
        static void Postfix(long __state)
        {
            if (__state <= 0L || !Arena.IsMode) return;
            var elapsed = Stopwatch.GetTimestamp() - __state;
            if (elapsed > pathMax) pathMax = elapsed;
        }
    }
}

[BepInPlugin("local.thefinalquota", "The Final Quota", "0.4.2")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Shared logger used by the patches and the probe.
    /// </summary>
    public static BepInEx.Logging.ManualLogSource Log;
    float nextDiagnostic;
    void Awake()
    {
        Log = Logger;
        // Resolves where ES3 would write a probe file, to see where saves actually land.
        var save = new ES3Settings("TFQ-probe").FullPath;
        // Sibling folder of persistentDataPath; the trailing separator stops a folder such as "The
        // Final Quota2" from passing the prefix check.
        var root = Path.Combine(Directory.GetParent(Path.GetFullPath(Application.persistentDataPath)).FullName, "The Final Quota") + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(save).StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            Log.LogFatal("Save isolation patcher missing. Closing to protect ordinary saves. Path=" + save);
            // FailFast ends the process at once, so the return is never reached and no patch is
            // applied.
            System.Environment.FailFast("The Final Quota: save isolation patcher missing.");
            return;
        }
        // Patching happens only after the save-path check has passed.
        new Harmony("local.thefinalquota").PatchAll(typeof(Plugin).Assembly);
        var runtime = new GameObject("The Final Quota Runtime");
        // Survives scene loads so the coordinator persists between menus and rounds.
        DontDestroyOnLoad(runtime);
        var coordinator = runtime.AddComponent<Arena>();
        Log.LogInfo("TFQ coordinator attached to persistent runtime: enabled=" + coordinator.enabled + " active=" + runtime.activeInHierarchy);
        Log.LogInfo("The Final Quota 0.4.2 loaded; isolated save root: " + save);
    }
    void Update()
    {
        // Heartbeat logs at most once every 10 seconds of real time.
        if (Time.realtimeSinceStartup < nextDiagnostic) return;
        nextDiagnostic = Time.realtimeSinceStartup + 10f;
        var manager = NetworkManager.Singleton;
        Log.LogInfo("TFQ heartbeat: coordinator=" + (Arena.Instance != null) + " net=" + (manager != null) +
            " listening=" + (manager != null && manager.IsListening) + " host=" + (manager != null && manager.IsHost) +
            " round=" + (StartOfRound.Instance != null));
    }
}

[HarmonyPatch(typeof(GameNetworkManager), "StartHost")]
internal static class NewSavePatch
{
    internal static void Prefix()
    {
        var manager = GameNetworkManager.Instance;
        string file = manager.currentSaveFileName;
        // Only brand-new files are seeded; the challenge file and existing saves are left alone.
        if (file == "LCChallengeFile" || ES3.FileExists(file)) return;
        ES3.Save("TFQ.Mode", true, file); ES3.Save("TFQ.Starter", false, file);
        ES3.Save("FileGameVers", manager.gameVersionNum, file); ES3.Save("GroupCredits", CreditPolicy.Reserve, file);
        Plugin.Log.LogInfo("Created new TFQ save " + file);
    }
}
/// <summary>
/// Hosting from the menu seeds the save the same way.
/// </summary>
[HarmonyPatch(typeof(MenuManager), nameof(MenuManager.StartHosting))] internal static class NewSaveMenuPatch { static void Prefix() => NewSavePatch.Prefix(); }

[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.ConnectionApproval))]
internal static class ApprovalPatch
{
    static void Postfix(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        // The host's own connection is never checked.
        if (!Arena.IsMode || request.ClientNetworkId == NetworkManager.Singleton.LocalClientId) return;
        // If both checks fail, the second one's reason overwrites the first.
        if (!Encoding.ASCII.GetString(request.Payload).Contains(",TFQ09")) { response.Approved = false; response.Pending = false; response.Reason = "The Final Quota 0.4.2 is required on every player."; }
        if (Arena.Instance.Running) { response.Approved = false; response.Pending = false; response.Reason = "The Final Quota run is in progress."; }
    }
}
[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.StartClient))]
internal static class ClientProtocolPatch { static void Postfix() { Arena.Instance?.StartCoroutine(Arena.Instance.AddProtocol()); } }

[HarmonyPatch(typeof(TimeOfDay), "MoveGlobalTime")]
internal static class ClockPatch
{
    static bool Prefix(TimeOfDay __instance)
    {
        var round = StartOfRound.Instance; var time = __instance; var level = time.currentLevel;
        // Falls back to the game's own method outside the mode, in ship phase, with no level, or
        // at a zero or negative speed, which would break the division below.
        if (!Arena.IsMode || round == null || round.inShipPhase || level == null || level.DaySpeedMultiplier <= 0f) return true;
        // Example: lengthOfHours 100, multiplier 1, offset 0 gives a deadline of 600.
        float deadline = time.lengthOfHours * 6f / level.DaySpeedMultiplier - level.OffsetFromGlobalTime;
        float before = time.globalTime;
        time.globalTime = ExpeditionClock.Advance(before, Time.deltaTime * time.globalTimeSpeedMultiplier, deadline);
        // Only forward movement reduces timeUntilDeadline; a clamped or unchanged clock takes
        // nothing off.
        time.timeUntilDeadline -= Mathf.Max(0f, time.globalTime - before);
        // Returning false skips the original MoveGlobalTime.
        return false;
    }
}
[HarmonyPatch(typeof(HUDManager), nameof(HUDManager.SetClockVisible))] internal static class HiddenClock { static void Prefix(ref bool visible) { if (Arena.IsMode) visible = false; } }

[HarmonyPatch(typeof(StartOfRound), "Update")]
internal static class NativeFramePump
{
    static bool logged;
    static void Postfix()
    {
        if (!logged) { logged = true; Plugin.Log.LogInfo("TFQ native frame pump active"); }
        // Rebuilds the coordinator on the round object if the persistent one is gone.
        if (Arena.Instance == null)
        {
            Plugin.Log.LogInfo("TFQ recreating missing coordinator on the live round object");
            StartOfRound.Instance.gameObject.AddComponent<Arena>();
        }
        if (Arena.Instance != null) Arena.Instance.Frame();
        var hud = StartOfRound.Instance.GetComponent<QuotaHud>();
        // Adds the HUD on first use, so each round object gets exactly one.
        if (hud == null) hud = StartOfRound.Instance.gameObject.AddComponent<QuotaHud>();
        if (hud != null) hud.Frame();
        // Called last, once per frame, after Arena and HUD work.
        PerformanceProbe.ObserveFrame();
    }
}
