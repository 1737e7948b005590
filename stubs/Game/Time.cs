// Stand-in for the host game's day clock and weather: global time, the moon's time of day, the deadline, early-leave
// votes, weather effects and meteor showers. Not the game's code; written from the plug-in's callers.
using System;
using Unity.Netcode;
using UnityEngine;

public enum LevelWeatherType { None = -1, Rainy, Stormy, Foggy }

[Serializable]
public class WeatherEffect
{
    public string name = "";
    public GameObject effectObject;
    public GameObject effectPermanentObject;
    public bool effectEnabled;
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public SelectableLevel currentLevel;
    /// <summary>Seconds of landed time since the day began, scaled by globalTimeSpeedMultiplier.</summary>
    public float globalTime;
    public float globalTimeSpeedMultiplier = 1f;
    public float lengthOfHours = 100f;
    public int numberOfHours = 18;
    public float totalTime;
    /// <summary>The moon's time since the day began (0 at the start, lengthOfHours * 6 at noon).</summary>
    public float currentDayTime;
    public float normalizedTimeOfDay;
    public int hour;
    public float timeUntilDeadline;
    public int daysUntilDeadline = 3;
    public bool shipLeavingAlertCalled;
    public int votesForShipToLeaveEarly;
    public bool votedShipToLeaveEarlyThisRound;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public float currentWeatherVariable;
    public float currentWeatherVariable2;
    public WeatherEffect[] effects = new WeatherEffect[0];
    /// <summary>Normalized time of day the meteor shower starts at, or -1 for none today.</summary>
    public float meteorShowerAtTime = -1f;
    public MeteorShowers MeteorWeather;
    public bool insideLighting;

    void Awake()
    {
        Instance = this;
        totalTime = lengthOfHours * numberOfHours;
        timeUntilDeadline = totalTime * daysUntilDeadline;
    }

    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>Starts a landed day: the clock, the votes and the day's weather.</summary>
    public void BeginDay(SelectableLevel level)
    {
        currentLevel = level;
        globalTime = 0f;
        shipLeavingAlertCalled = false;
        votesForShipToLeaveEarly = 0;
        votedShipToLeaveEarlyThisRound = false;
        currentLevelWeather = level != null ? level.currentWeather : LevelWeatherType.None;
        SetWeatherBasedOnVariables();
        meteorShowerAtTime = -1f;
        if (MeteorWeather != null) MeteorWeather.BeginDay();
        UpdateDayTime();
    }

    public void Update()
    {
        var round = StartOfRound.Instance;
        if (round == null || round.inShipPhase || !round.shipHasLanded) return;
        MoveGlobalTime();
        UpdateDayTime();
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (HUDManager.Instance != null) HUDManager.Instance.SetClockVisible(local != null && !local.isInsideFactory);
        SetWeatherEffects();
        if (meteorShowerAtTime >= 0f && normalizedTimeOfDay >= meteorShowerAtTime && IsServer)
        {
            meteorShowerAtTime = -1f;
            SetBeginMeteorShowerClientRpc();
        }
        if (currentDayTime >= totalTime && !shipLeavingAlertCalled)
        {
            shipLeavingAlertCalled = true;
            if (IsServer) round.ShipLeaveAutomatically(true);
        }
    }

    /// <summary>Advances global time by this frame and charges it against the deadline.</summary>
    public void MoveGlobalTime()
    {
        float step = Time.deltaTime * globalTimeSpeedMultiplier;
        globalTime += step;
        timeUntilDeadline -= step;
    }

    void UpdateDayTime()
    {
        if (currentLevel == null) return;
        currentDayTime = Mathf.Clamp((globalTime + currentLevel.OffsetFromGlobalTime) * currentLevel.DaySpeedMultiplier, 0f, totalTime);
        normalizedTimeOfDay = totalTime > 0f ? currentDayTime / totalTime : 0f;
        hour = lengthOfHours > 0f ? (int)(currentDayTime / lengthOfHours) : 0;
    }

    public void VoteShipToLeaveEarly()
    {
        if (votedShipToLeaveEarlyThisRound) return;
        votedShipToLeaveEarlyThisRound = true;
        SetShipLeaveEarlyServerRpc();
    }

    /// <summary>On the server: counts a vote; once every dead player has voted, the ship leaves early.</summary>
    public void SetShipLeaveEarlyServerRpc()
    {
        if (!IsServer || StartOfRound.Instance == null) return;
        int votes = votesForShipToLeaveEarly + 1;
        int dead = 0;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
            if (player != null && player.isPlayerDead && !player.disconnectedMidGame) dead++;
        votesForShipToLeaveEarly = votes;
        if (votes >= dead) SetShipLeaveEarlyClientRpc(normalizedTimeOfDay, votes);
    }

    public void SetShipLeaveEarlyClientRpc(float timeToLeaveEarly, int votes)
    {
        votesForShipToLeaveEarly = votes;
        if (IsServer && StartOfRound.Instance != null) StartOfRound.Instance.ShipLeaveAutomatically();
    }

    public void SetInsideLightingDimness(bool inside, bool instantly = false) { insideLighting = inside; }

    /// <summary>Weather variables come from the level's rolled weather.</summary>
    public void SetWeatherBasedOnVariables()
    {
        currentWeatherVariable = 0f;
        currentWeatherVariable2 = 0f;
        if (currentLevel == null || currentLevel.randomWeathers == null) return;
        foreach (var weather in currentLevel.randomWeathers)
            if (weather != null && weather.weatherType == currentLevelWeather)
            {
                currentWeatherVariable = weather.weatherVariable;
                currentWeatherVariable2 = weather.weatherVariable2;
            }
    }

    /// <summary>Enables the effect of today's weather outdoors and every other effect off.</summary>
    public void SetWeatherEffects()
    {
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        bool outside = local != null && !local.isInsideFactory;
        for (int i = 0; i < effects.Length; i++)
        {
            var effect = effects[i];
            if (effect == null) continue;
            bool today = i == (int)currentLevelWeather;
            effect.effectEnabled = today && outside;
            if (effect.effectObject != null) effect.effectObject.SetActive(effect.effectEnabled);
            if (effect.effectPermanentObject != null) effect.effectPermanentObject.SetActive(today);
        }
    }

    public void DisableAllWeather(bool deactivateObjects = false)
    {
        foreach (var effect in effects)
        {
            if (effect == null) continue;
            effect.effectEnabled = false;
            if (effect.effectObject != null) effect.effectObject.SetActive(false);
            if (deactivateObjects && effect.effectPermanentObject != null) effect.effectPermanentObject.SetActive(false);
        }
    }

    public void SetBeginMeteorShowerClientRpc()
    {
        if (MeteorWeather != null) MeteorWeather.SetStartMeteorShower();
    }
}

public class MeteorShowers : NetworkBehaviour
{
    public bool meteorsEnabled;
    /// <summary>Chance (0 to 1) that a landed day has a meteor shower.</summary>
    public float showerChance = 0.1f;

    /// <summary>Decides whether today has a shower and at what time of day it starts.</summary>
    public void BeginDay()
    {
        var time = TimeOfDay.Instance;
        if (time == null || StartOfRound.Instance == null) return;
        var random = new System.Random(StartOfRound.Instance.randomMapSeed + 7);
        if (random.NextDouble() < showerChance) time.meteorShowerAtTime = 0.2f + (float)random.NextDouble() * 0.6f;
    }

    public void SetStartMeteorShower() { meteorsEnabled = true; }

    public void ResetMeteorWeather()
    {
        meteorsEnabled = false;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.meteorShowerAtTime = -1f;
    }
}
