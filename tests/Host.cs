using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using TheFinalQuota;
using TheFinalQuota.Patcher;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheFinalQuota.Tests;

/// <summary>
/// Drives the plug-in as the host does: the stand-in loader runs the patcher and loads the plug-in
/// once per process, and each test builds a fresh stand-in world.
/// </summary>
internal static class Host
{
    public static readonly List<string> Log = new();
    static bool loaded;

    /// <summary>
    /// A fresh world on a new save folder. prepare runs before the world is built, with the save
    /// folder in place (e.g. to write an existing save).
    /// </summary>
    public static StandInWorld World(string moon = null, bool land = false, string save = "LCSaveFile1", Action prepare = null)
    {
        EngineLoop.Reset();
        var folder = Path.Combine(Path.GetTempPath(), "tfq-tests-" + Guid.NewGuid().ToString("N"));
        StandInWorld.UseSaveFolder(folder);
        if (!loaded)
        {
            loaded = true;
            ManualLogSource.LineWritten += line => { lock (Log) Log.Add(line); };
            StandInLoader.Run(new[] { typeof(SaveIsolation) }, new[] { typeof(Plugin).Assembly });
        }
        prepare?.Invoke();
        var world = StandInWorld.Build(folder, save);
        if (moon != null) { world.Route(moon); world.Frames(5); }
        if (land) { world.Land(); world.RunUntil(() => Director.Ready || Director.PreparationFailed, 6000); }
        return world;
    }

    /// <summary>
    /// Lands, waits for READY and walks the local player in, so the run is on.
    /// </summary>
    public static StandInWorld Run(string moon = "Experimentation")
    {
        var world = World(moon, land: true);
        world.EnterBuilding();
        world.Frames(5);
        return world;
    }

    /// <summary>A client with the plug-in's mark joins the host and takes the player slot of its id.</summary>
    public static void Connect(StandInWorld world, ulong client) =>
        Assert.True(world.Network.ConnectClient(client, Encoding.ASCII.GetBytes("50,TFQ09")).Approved);

    public static bool Logged(string text) { lock (Log) return Log.Exists(line => line.Contains(text)); }
}
