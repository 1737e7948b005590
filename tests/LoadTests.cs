using System.Linq;
using HarmonyLib;
using TheFinalQuota;
using Xunit;

namespace TheFinalQuota.Tests;

public class LoadTests
{
    [Fact]
    public void LoaderAppliesEveryPatchAndKeepsAPersistentCoordinator()
    {
        var world = Host.World();
        Assert.True(Host.Logged("isolated save root"));
        Assert.True(Host.Logged("TFQ coordinator attached to persistent runtime: enabled=True active=True"));
        var patched = Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains("local.thefinalquota")).ToList();
        Assert.True(patched.Count > 80, "patched methods: " + patched.Count);
        world.Frames(60 * 11);
        Assert.NotNull(Arena.Instance);
        Assert.True(Host.Logged("TFQ heartbeat: coordinator=True net=True listening=True host=True round=True"));
    }
}
