/*
 * Starts the host and checks that the plugin logs its load line, registers under its GUID and puts
 * a ModsMenu prefix on PlayerOptions.Awake.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using MycopunkShared;
using Xunit;

public class StartTests
{
    [Fact]
    public void LoadingThePluginLogsRegistersAndPatchesTheOptionsMenu()
    {
        Host.Start();

        Assert.Contains("BelmeLix 1.1.0 loaded.", Host.Lines("BelmeLix"));
        Assert.IsType<BelmeLixPlugin>(Chainloader.PluginInfos["renbelia.mycopunk.belmelix"].Instance);
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerOptions), "Awake"));
        Assert.Contains(patches.Prefixes, p => p.owner == "MycopunkShared.ModsMenu");
    }
}
