using System;
using System.Collections.Generic;
using System.IO;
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

    public static StandInWorld World(string moon = null, bool land = false)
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
        var world = StandInWorld.Build(folder);
        if (moon != null) { world.Route(moon); world.Frames(5); }
        if (land) { world.Land(); world.RunUntil(() => Director.Ready || Director.PreparationFailed, 6000); }
        return world;
    }

    public static bool Logged(string text) { lock (Log) return Log.Exists(line => line.Contains(text)); }
}
