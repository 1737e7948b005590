using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Mono.Cecil;
using UnityEngine;

namespace TheFinalQuota.Patcher;

/// <summary>
/// The save-isolation preloader patcher, in the shape BepInEx 5 loads: it rewrites no assembly
/// and, once preloading finishes, moves every Easy Save path into a "The Final Quota" folder
/// beside the game's data folder. Example: with data at /g/Company/Game, "LCSaveFile1" resolves to
/// /g/Company/The Final Quota/LCSaveFile1.
/// </summary>
public static class SaveIsolation
{
    public static IEnumerable<string> TargetDLLs { get; } = Array.Empty<string>();

    public static void Patch(AssemblyDefinition assembly) { }

    public static void Finish()
    {
        var harmony = new Harmony("local.thefinalquota.saveisolation");
        harmony.Patch(AccessTools.PropertyGetter(typeof(ES3Settings), nameof(ES3Settings.FullPath)),
            postfix: new HarmonyMethod(typeof(SaveIsolation), nameof(Isolate)));
    }

    /// <summary>
    /// A path under the data folder keeps its relative part; any other path keeps its file name.
    /// A path already inside the isolated folder is left as it is.
    /// </summary>
    private static void Isolate(ref string __result)
    {
        var data = Path.GetFullPath(Application.persistentDataPath).TrimEnd(Path.DirectorySeparatorChar);
        var root = Path.Combine(Directory.GetParent(data).FullName, "The Final Quota");
        var full = Path.GetFullPath(__result);
        if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return;
        __result = Path.Combine(root, full.StartsWith(data + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? full.Substring(data.Length + 1) : Path.GetFileName(full));
    }
}
