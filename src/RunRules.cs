using System;
using System.Collections.Generic;

namespace TheFinalQuota;

/// <summary>
/// One runner's row. Public fields, because clients replace the rows wholesale from state
/// packets.
/// </summary>
[Serializable]
public sealed class Runner
{
    public int PlayerId, Lives, LifeId, Kills, Streak;
    public bool Entered, Dead, Pending;
}

/// <summary>
/// Lives, respawns, kills and streaks of one run. Example: with 3 lives, a first death leaves 2,
/// the runner Dead with a pending respawn; the third death leaves it Dead with none pending.
/// </summary>
public sealed class RunRules
{
    private readonly int lives;
    private readonly HashSet<ulong> killed = new();
    public Dictionary<int, Runner> Players { get; } = new();

    public RunRules(int lives) { this.lives = lives; }

    /// <summary>
    /// A new runner starts entered with full lives on life 1. A runner already in the run is only
    /// marked Entered, never reset.
    /// </summary>
    public void Join(int player) => Row(player).Entered = true;

    /// <summary>
    /// The player's row, added as not entered when missing, so kills from outside still count.
    /// </summary>
    public Runner RegisterOutside(int player) => Row(player);

    private Runner Row(int player)
    {
        if (!Players.TryGetValue(player, out var row))
            Players[player] = row = new Runner { PlayerId = player, Lives = lives, LifeId = 1 };
        return row;
    }

    /// <summary>
    /// One life lost, the streak reset and the runner marked Dead. True when a life remains (a
    /// respawn is pending), false when the runner is out. A runner already Dead loses nothing more.
    /// </summary>
    public bool Die(int player)
    {
        if (!Players.TryGetValue(player, out var row) || row.Dead) return false;
        row.Lives = Math.Max(0, row.Lives - 1); row.Streak = 0; row.Dead = true;
        return row.Pending = row.Lives > 0;
    }

    /// <summary>
    /// A pending runner comes back alive on its next life: life 1 becomes life 2.
    /// </summary>
    public void Revive(int player)
    {
        if (!Players.TryGetValue(player, out var row) || !row.Pending) return;
        row.Pending = row.Dead = false; row.LifeId++;
    }

    /// <summary>
    /// An entered runner that is alive or waiting for its respawn.
    /// </summary>
    public bool HasSurvivors
    {
        get { foreach (var row in Players.Values) if (row.Entered && (!row.Dead || row.Pending)) return true; return false; }
    }

    /// <summary>
    /// Each enemy counts once per run. A kill from the current life of a runner still in the run,
    /// and not waiting for a respawn, raises the streak; every third streak kill gives one more life and answers true. Example:
    /// streak 2 plus a kill gives streak 3, lives + 1 and true.
    /// </summary>
    public bool Kill(ulong enemy, int player, int life)
    {
        if (!killed.Add(enemy)) return false;
        var row = Row(player);
        row.Kills++;
        if (!IsCurrentLife(player, life) || !row.Entered || row.Dead || row.Pending) return false;
        row.Streak++;
        if (row.Streak % 3 != 0) return false;
        row.Lives++;
        return true;
    }

    /// <summary>
    /// An unknown player is on life 1, as Arena.LifeId reports.
    /// </summary>
    public bool IsCurrentLife(int player, int life) => (Players.TryGetValue(player, out var row) ? row.LifeId : 1) == life;
}
