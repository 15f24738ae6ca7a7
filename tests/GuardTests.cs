/*
 * Checks that BelmeTia turns itself off when its config switch is false, when a plug-in it checks
 * is loaded at another version or is not loaded at all, or when another mod's transpiler hides an
 * entrance scan it expects. In each case the tests expect BelmeTia to own no patch, its instance
 * to be disabled and, where a level loads, the furniture pack's own level prefix to run. Every
 * host starts afresh, so nothing from an earlier case stays loaded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

[BepInPlugin("imabatby.lethallevelloader", "LethalLevelLoader", "1.7.14")]
public class NewerLethalLevelLoader : BaseUnityPlugin { }

public class GuardTests : Fresh
{
    [Fact]
    public void OffSwitchPatchesNothingAndTrueKeepsThePluginOn()
    {
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/TelriVan.BelmeTia.cfg", "[General]\nEnabled = false\n");
        Host.Load(Host.Plugins);
        Host.Build(1, 2);
        // The level load is called directly without landing, so the pack's prefix, left unpatched
        // by BelmeTia, prints its line.
        Host.Manager.LoadNewLevel();
        Assert.Contains("PreLevelLoad ran", Log);
        Assert.False(Harmony.HasAnyPatches(BelmeTia.Plugin.Id));

        File.WriteAllText("BepInEx/config/TelriVan.BelmeTia.cfg", "[General]\nEnabled = true\n");
        // A new Host unpatches everything and clears PluginInfos, so the plug-ins load again and
        // BelmeTia reads the rewritten file.
        new Host().Load(Host.Plugins);
        Assert.True(Harmony.HasAnyPatches(BelmeTia.Plugin.Id));
    }

    [Fact]
    public void AnotherVersionOrAMissingDependencyTurnsThePluginOff()
    {
        Host.Load(typeof(NewerLethalLevelLoader), typeof(Dawn.Plugin), typeof(MelanieMeliciousFurniture.Plugin), typeof(BelmeTia.Plugin));
        AssertTurnedOff("Expected imabatby.lethallevelloader 1.7.13.");
        // The furniture pack is left out, so the check fails on its missing GUID and version.
        new Host().Load(typeof(LethalLevelLoader.Plugin), typeof(Dawn.Plugin), typeof(BelmeTia.Plugin));
        AssertTurnedOff("Expected MelanieMelicious.furniturePack0 2.0.5.");
    }

    [Fact]
    public void AFailureAfterPatchingBeganRemovesEveryPatchAgain()
    {
        var cases = new[]
        {
            (AccessTools.Method(typeof(RoundManager), "SetExitIDs"), "Unexpected v81 SetExitIDs method: expected exactly one entrance scan, found 0."),
            (AccessTools.Method(typeof(Dawn.DungeonRegistrationHandler), "AdjustFireExits"), "Unexpected DawnLib AdjustFireExits layout: expected one entrance scan, found 0."),
        };
        var run = 0;
        foreach (var (target, message) in cases)
        {
            var host = new Host();
            // The patch is made after the Host constructor, which unpatches all, so it is in place
            // when the plug-ins load; Priority.First runs this transpiler ahead of other
            // transpilers on the method.
            new Harmony("another mod").Patch(target, transpiler: new HarmonyMethod(typeof(GuardTests), nameof(HideScan)) { priority = Priority.First });
            host.Load(Host.Plugins);
            host.Build(1, 2);
            AssertTurnedOff(message);
            host.Manager.LoadNewLevel();
            // The log is kept across cases, so the count grows by one per case: 1, then 2.
            Assert.Equal(++run, Count("PreLevelLoad ran"));
        }
    }

    void AssertTurnedOff(string reason)
    {
        Assert.Matches("BelmeTia could not initialize; original behavior retained: .*" + System.Text.RegularExpressions.Regex.Escape(reason), Log);
        Assert.False(Harmony.HasAnyPatches(BelmeTia.Plugin.Id));
        Assert.False(Chainloader.PluginInfos[BelmeTia.Plugin.Id].Instance.enabled);
    }

    /// <summary>Another mod's change to the method: its entrance scan is gone.</summary>
    static IEnumerable<CodeInstruction> HideScan(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            // Each FindObjects call is pointed at the NoDoors overload whose parameters match, so
            // the method finds no doors and BelmeTia counts no entrance scan.
            if (instruction.operand is MethodInfo method && method.Name.StartsWith("FindObjects"))
                instruction.operand = AccessTools.Method(typeof(GuardTests), nameof(NoDoors), method.GetParameters().Select(p => p.ParameterType).ToArray());
            yield return instruction;
        }
    }
    /// <summary>
    /// Matches the no-argument FindObjectsOfType call in SetExitIDs.
    /// </summary>
    static EntranceTeleport[] NoDoors() { return new EntranceTeleport[0]; }
    /// <summary>
    /// Matches the two-argument FindObjectsByType call in AdjustFireExits.
    /// </summary>
    static EntranceTeleport[] NoDoors(FindObjectsInactive inactive, FindObjectsSortMode sortMode) { return NoDoors(); }
}
