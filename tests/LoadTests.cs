/*
 * Checks that the mod starts only behind its save isolation patcher, in two ways. In process, it
 * builds a world through Host and counts the Harmony patches owned by the mod's id. Out of
 * process, it launches Example.dll under dotnet with and without the patcher and reads each
 * child's exit code and combined output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using TheFinalQuota;
using Xunit;

namespace TheFinalQuota.Tests;

public class LoadTests
{
    [Fact]
    public void LoaderAppliesEveryPatchAfterTheSaveIsolationPatcher()
    {
        Host.World();
        Assert.True(Host.Logged("TFQ coordinator attached to persistent runtime: enabled=True active=True"));
        Assert.True(Host.Logged(Path.DirectorySeparatorChar + "The Final Quota" + Path.DirectorySeparatorChar + "TFQ-probe"));
        // Counts only methods whose patch info lists "local.thefinalquota" among its owners, so
        // methods patched only by other owners are left out.
        var patched = Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains("local.thefinalquota"));
        Assert.True(patched > 80, "patched methods: " + patched);
        Assert.NotNull(Arena.Instance);
    }

    static string Start(string arguments, out int exitCode)
    {
        var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\" " + arguments)
        { RedirectStandardOutput = true, RedirectStandardError = true };
        using var child = Process.Start(start);
        // Standard error is read asynchronously while standard output is read to the end, so a
        // child that fills its error pipe cannot stall while the parent waits on output.
        var error = child.StandardError.ReadToEndAsync();
        var output = child.StandardOutput.ReadToEnd() + error.Result;
        child.WaitForExit();
        exitCode = child.ExitCode;
        return output;
    }

    [Fact]
    public void PluginStartsOnlyBehindThePatcher()
    {
        // With --no-patcher the child must exit nonzero with the refusal line and must never print
        // the loaded banner.
        var refused = Start("--no-patcher", out int code);
        Assert.NotEqual(0, code);
        Assert.Contains("Save isolation patcher missing. Closing to protect ordinary saves.", refused);
        Assert.DoesNotContain("The Final Quota 0.4.2 loaded", refused);

        var started = Start("", out code);
        Assert.Equal(0, code);
        Assert.Contains("The Final Quota 0.4.2 loaded", started);
        Assert.Contains("TFQ heartbeat: coordinator=True net=True listening=True host=True round=True", started);
    }
}
