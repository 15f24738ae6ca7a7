using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

public class LandingTests : Fresh
{
    [Fact]
    public void LoadedPluginIsActiveAndSwitchesThePacksLevelPatchOff()
    {
        Host.Load(Host.Plugins);
        Host.Build(1, 2);
        Host.Manager.LoadNewLevel();
        FireExitPatch.PreLevelLoad();
        Assert.Contains("[Info:ObtaroFurniture Fix+] BelmeTia 0.1.1 active", Log);
        Assert.DoesNotContain("PreLevelLoad ran", Log);
        // Besides the log, no prefix on LoadNewLevel may remain owned by the pack's Harmony ID.
        Assert.DoesNotContain(HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(RoundManager), "LoadNewLevel")).Prefixes, patch => patch.owner == "MelanieMelicious.furniturePack0");
    }

    [Fact]
    public void LethalLevelLoaderLandingPutsAvailableShipDoorsFirstAndNumbersThemAfterTheMoonsExits()
    {
        Host.Load(Host.Plugins);
        Host.Build(4, 3);
        // Unlockable 1 belongs to ship door 1, since Build gives each door its index as
        // unlockableID.
        Host.Round.unlockablesList.unlockables[1].inStorage = true;
        Host.ShipDoors[2].GetComponentInParent<AutoParentToShip>().disableObject = true;
        Host.Land(dawn: false);
        Assert.Contains("Registered 2 ship fire exit(s) for this landing: IDs=2,3.", Log);
        // With 4 doors and 3 interior exits, doors 0 and 3 are available and get 2 and 3, after
        // the moon's 0 and 1; stored door 1 and disabled door 2 keep 0.
        Assert.Equal(new[] { 2, 0, 0, 3 }, Host.ShipDoors.Select(door => door.entranceId));
        var entrances = LethalLevelLoader.DungeonLoader.GetEntranceTeleports(Host.Moon);
        // The available ship doors are expected to come first among the outside doors under the
        // moon's roots, ahead of the moon's own entrances.
        Assert.Equal(new[] { Host.ShipDoors[0], Host.ShipDoors[3] }, entrances.Take(2));
    }

    [Fact]
    public void DawnLibLandingNumbersShipDoorsAfterTheMoonsExits()
    {
        Land(2, 3, dawn: true);
        Assert.Contains("DawnLib fire-exit generation handled on this peer.", Log);
        Assert.Contains("Registered 2 ship fire exit(s) for this landing: IDs=2,3.", Log);
        // One pairing line per ship door, here 2.
        Assert.Equal(2, Count("Paired ID="));
    }

    [Fact]
    public void SetExitIDsPairsEachShipDoorBothWaysWithTheInteriorDoorOfItsId()
    {
        // With 3 interior exits, ship doors 2 and 3 each find an interior door of their ID.
        Land(2, 3);
        foreach (var ship in Host.ShipDoors)
        {
            var inside = Host.Interiors.Single(door => door.entranceId == ship.entranceId);
            Assert.Same(inside, ship.exitScript);
            Assert.Same(ship, inside.exitScript);
        }
        Assert.Contains("Paired ID=2", Log);
        Assert.Contains("Paired ID=3", Log);
    }

    [Fact]
    public void PairingIsRefusedOncePerLandingWithoutItsInteriorDoorOrWhenAnotherOutsideDoorHoldsTheId()
    {
        Host.Load(Host.Plugins);
        Host.Build(2, 2);
        // An extra outside door with ID 2 sits under StartOfRound in the ship scene, so
        // LethalLevelLoader's renumbering of the moon does not reach it.
        Host.Door(Host.Round.transform, "EntranceTeleportB", true, 2);
        Host.Land(dawn: false);
        // A second SetExitIDs in the same landing must not log the refusals again.
        Host.Manager.SetExitIDs();
        // ID 2 has its interior door but shares the ID with the extra outside door; ID 3 has no
        // interior door, since 2 interior exits only reach ID 2.
        Assert.Contains("Cannot pair ship fire exit ID=2: interior candidates=1, unique outside=False.", Log);
        Assert.Contains("Cannot pair ship fire exit ID=3: interior candidates=0, unique outside=True.", Log);
        Assert.Equal(2, Count("Cannot pair"));
        foreach (var ship in Host.ShipDoors)
        {
            Assert.False(ship.FindExitPoint());
            AssertUsable(ship, false);
        }
        Host.Land(dawn: false);
        // A new landing logs both refusals again: 2 more.
        Assert.Equal(4, Count("Cannot pair"));
    }

    [Fact]
    public void FindExitPointRoutesByThePacksDirectionSettingAndLeavesMoonExitsToTheGame()
    {
        Land(1, 2);
        var ship = Host.ShipDoors[0];
        var inside = ship.exitScript;
        // Mode 1 blocks the way from inside, mode 2 the way from the ship, and 7, an unknown
        // value, acts as 0.
        foreach (var (mode, fromShip, fromInside) in new[] { (0, true, true), (1, true, false), (2, false, true), (7, true, true) })
        {
            MelanieUtilFurnitureConfig.fireExit0Type.Value = mode;
            Assert.Equal(fromShip, ship.FindExitPoint());
            Assert.Same(fromShip ? inside : null, ship.exitScript);
            Assert.Equal(fromInside, inside.FindExitPoint());
        }
        // The moon's own fire exit, ID 1, still pairs with interior ID 1 through the game's
        // search.
        var moonExit = Host.Moon.GetRootGameObjects().Select(root => root.GetComponent<EntranceTeleport>()).Single(door => door.isEntranceToBuilding && door.entranceId == 1);
        Assert.True(moonExit.FindExitPoint());
        Assert.Same(Host.Interiors.Single(door => door.entranceId == 1), moonExit.exitScript);
    }

    [Fact]
    public void FindExitPointIsRefusedWhenTheShipIsNotLandedOrTheFurnitureIsStoredOrDisabled()
    {
        Land(1, 2);
        var ship = Host.ShipDoors[0];
        var inside = ship.exitScript;
        var furniture = ship.GetComponentInParent<AutoParentToShip>();
        Host.Round.shipIsLeaving = true;
        Assert.False(ship.FindExitPoint());
        Assert.False(inside.FindExitPoint());
        Host.Round.shipIsLeaving = false;
        Host.Round.unlockablesList.unlockables[0].inStorage = true;
        Assert.False(ship.FindExitPoint());
        Host.Round.unlockablesList.unlockables[0].inStorage = false;
        furniture.disableObject = true;
        Assert.False(ship.FindExitPoint());
        furniture.disableObject = false;
        Assert.True(ship.FindExitPoint());
    }

    [Fact]
    public void ShipDoorIsUsableOnlyWhilePairedAndLandedCheckedEveryHalfSecond()
    {
        Host.Load(Host.Plugins);
        Host.Build(2, 2);
        AssertUsable(Host.ShipDoors[0], false);
        Host.Land(dawn: false);
        AssertUsable(Host.ShipDoors[0], true);
        // Door 1 holds ID 3, and with 2 interior exits no interior door has it.
        AssertUsable(Host.ShipDoors[1], false);
        Host.Round.shipIsLeaving = true;
        Host.Frame();
        // The frame right after landing falls within half a second of the last check, so the door
        // stays usable.
        AssertUsable(Host.ShipDoors[0], true);
        // After 600 ms the next frame checks again and sees the ship leaving.
        Thread.Sleep(600);
        Host.Frame();
        AssertUsable(Host.ShipDoors[0], false);
    }

    [Fact]
    public void ShipHasLeftUndoesThePairsAndTurnsTheShipDoorOff()
    {
        Land(1, 2);
        var ship = Host.ShipDoors[0];
        var inside = ship.exitScript;
        Host.Round.ShipHasLeft();
        Assert.Null(ship.exitScript);
        Assert.Null(inside.exitScript);
        AssertUsable(ship, false);
        Assert.False(ship.FindExitPoint());
        // The pack's own prefix on ShipHasLeft must neither run nor stay patched.
        Assert.DoesNotContain("PreShipLeft ran", Log);
        Assert.DoesNotContain(HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(StartOfRound), "ShipHasLeft")).Prefixes, patch => patch.owner == "MelanieMelicious.furniturePack0");
    }

    /// <summary>
    /// Usable means trigger and door collider on and the warning's collider off; unusable is the
    /// reverse.
    /// </summary>
    static void AssertUsable(EntranceTeleport door, bool usable)
    {
        Assert.Equal(usable, door.GetComponent<InteractTrigger>().enabled);
        Assert.Equal(usable, door.GetComponent<BoxCollider>().enabled);
        Assert.Equal(!usable, door.transform.parent.Find("EntranceTeleportWarning").GetComponent<BoxCollider>().enabled);
    }
}
