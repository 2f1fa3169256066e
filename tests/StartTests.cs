/*
 * Starts the plug-in in a fresh temporary folder through Session and checks one sequence: the
 * loaded line in the captured console log, the defaults written to the BepInEx config file, that
 * Harmony patches owned by the plug-in's Guid cover each type with a HarmonyPatch attribute, and
 * that Play leaves no player until StartRun picks a kit.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using MineKnuckle;
using Xunit;

public class StartTests
{
    [Fact]
    public void LoadingWritesDefaultsAppliesEveryPatchAndHoldsPlayForTheKit()
    {
        Session.Start();
        Assert.Contains("MineKnuckle: Tools & Luck 1.4.5 loaded.", Session.Log.ToString());
        string config = File.ReadAllText(Path.Combine(Session.Folder, "BepInEx", "config", MineKnucklePlugin.Guid + ".cfg"));
        Assert.Contains("Reach = 6", config);
        Assert.Contains("StarterKit = builder", config);

        // Every patch class of the plug-in has its methods applied under the plug-in's id.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Where(patch => patch.owner == MineKnucklePlugin.Guid).Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
        var classes = typeof(MineKnucklePlugin).Assembly.GetTypes()
            .Where(type => type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
        // Without this floor, a scan that found few or no patch types would let the empty check
        // below pass with nothing tested.
        Assert.True(classes.Count > 90);
        Assert.Empty(classes.Where(type => !applied.Contains(type)).Select(type => type.FullName));

        // Play is held by the starter-kit picker; the start button lets the run begin.
        Host.Play();
        Assert.Null(ENT_Player.GetPlayer());
        Assert.True(Session.Plugin.KitMenuOpen);
        Session.StartRun("miner");
        Assert.NotNull(ENT_Player.GetPlayer());
        Assert.False(Session.Plugin.KitMenuOpen);
        Assert.DoesNotContain("[Error", Session.Log.ToString());
    }
}
