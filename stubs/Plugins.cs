// Stand-ins for the other plug-ins the fix works with: LethalLevelLoader's and DawnLib's fire-exit generation, and
// the furniture pack's config and fire-exit patches, each loaded under the GUID and version the fix asks for.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LethalLevelLoader
{
    [BepInPlugin("imabatby.lethallevelloader", "LethalLevelLoader", "1.7.13")]
    public class Plugin : BaseUnityPlugin { }

    public static class DungeonLoader
    {
        /// <summary>The outside doors under the scene's root objects.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<EntranceTeleport> GetEntranceTeleports(Scene scene)
        {
            return scene.GetRootGameObjects().SelectMany(root => root.GetComponentsInChildren<EntranceTeleport>(true)).Where(door => door.isEntranceToBuilding).ToList();
        }

        /// <summary>Gives each outside door, ordered by its ID, its index as ID: the main entrance keeps 0, and a
        /// door holding the placeholder 20 comes after the moon's own exits.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PatchFireEscapes(Scene scene)
        {
            var doors = GetEntranceTeleports(scene).OrderBy(door => door.entranceId).ToList();
            for (var index = 0; index < doors.Count; index++) doors[index].entranceId = index;
        }
    }
}

namespace Dawn
{
    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin { }

    public static class DungeonRegistrationHandler
    {
        /// <summary>Numbers the outside fire exits it finds (ID above 0) 1, 2, … in that order.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AdjustFireExits()
        {
            var next = 1;
            foreach (var door in UnityEngine.Object.FindObjectsByType<EntranceTeleport>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                if (door.isEntranceToBuilding && door.entranceId > 0) door.entranceId = next++;
        }
    }
}

namespace MelanieMeliciousFurniture
{
    [BepInPlugin("MelanieMelicious.furniturePack0", "Furniture Pack", "2.0.5")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            MelanieUtilFurnitureConfig.fireExit0Type = Config.Bind("General", "fireExit0Type", 0, "Ship fire exit direction: 0 both ways, 1 not from inside, 2 not from the ship.");
            var harmony = new Harmony("MelanieMelicious.furniturePack0");
            harmony.Patch(AccessTools.Method(typeof(RoundManager), "LoadNewLevel"), new HarmonyMethod(typeof(FireExitPatch), "PreLevelLoad"));
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "ShipHasLeft"), new HarmonyMethod(typeof(FireExitPatch), "PreShipLeft"));
        }
    }
}

public static class MelanieUtilFurnitureConfig
{
    public static ConfigEntry<int> fireExit0Type;
}

/// <summary>The pack's own fire-exit patches: each only says that it ran.</summary>
public static class FireExitPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PreLevelLoad() { Console.WriteLine("[Furniture Pack] FireExitPatch.PreLevelLoad ran"); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PreShipLeft() { Console.WriteLine("[Furniture Pack] FireExitPatch.PreShipLeft ran"); }
}
