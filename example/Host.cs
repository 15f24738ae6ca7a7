// The host's part, played on the stand-ins in stubs/: BepInEx loads the plug-ins, the game builds the ship and a
// moon, lands, runs frames and leaves.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class Host
{
    public static readonly Type[] Plugins = { typeof(LethalLevelLoader.Plugin), typeof(Dawn.Plugin), typeof(MelanieMeliciousFurniture.Plugin), typeof(BelmeTia.Plugin) };
    public readonly List<EntranceTeleport> ShipDoors = new List<EntranceTeleport>(), Interiors = new List<EntranceTeleport>();
    public StartOfRound Round;
    public RoundManager Manager;
    public Scene Ship, Moon;

    /// <summary>Starts afresh: the patches, scenes and plug-ins of an earlier start are gone.</summary>
    public Host()
    {
        new Harmony("host").UnpatchAll();
        while (SceneManager.sceneCount > 0) SceneManager.UnloadSceneAsync(SceneManager.GetSceneAt(0));
        Chainloader.PluginInfos.Clear();
    }

    public void Load(params Type[] plugins) { Chainloader.LoadPlugins(plugins); }

    /// <summary>The ship with its placed fire-exit items, then the moon: main entrance and one fire exit outside,
    /// the main entrance and the interior fire exits inside.</summary>
    public void Build(int shipDoors, int interiorExits)
    {
        Ship = SceneManager.CreateScene("SampleSceneRelay");
        SceneManager.SetActiveScene(Ship);
        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Manager = new GameObject("RoundManager").AddComponent<RoundManager>();
        for (var index = 0; index < shipDoors; index++)
        {
            Round.unlockablesList.unlockables.Add(new UnlockableItem());
            var root = new GameObject("FireExitDoor");
            root.SetActive(false);
            root.AddComponent<NetworkObject>().Spawn();
            root.AddComponent<AutoParentToShip>().unlockableID = index;
            var door = Door(root.transform, "EntranceTeleportShip0", true, 0);
            door.gameObject.AddComponent<InteractTrigger>();
            door.gameObject.AddComponent<BoxCollider>();
            Child(root.transform, "EntranceTeleportWarning").AddComponent<BoxCollider>();
            root.SetActive(true);
            ShipDoors.Add(door);
        }
        Moon = SceneManager.CreateScene("Level");
        SceneManager.SetActiveScene(Moon);
        Door(null, "EntranceTeleportA", true, 0);
        Door(null, "EntranceTeleportB", true, 1);
        Door(null, "EntranceTeleportA", false, 0);
        for (var index = 0; index < interiorExits; index++) Interiors.Add(Door(null, "EntranceTeleportB", false, 1));
    }

    public EntranceTeleport Door(Transform parent, string name, bool outside, int id)
    {
        var door = Child(parent, name).AddComponent<EntranceTeleport>();
        door.isEntranceToBuilding = outside;
        door.entranceId = id;
        door.entrancePoint = Child(door.transform, "EntrancePoint").transform;
        return door;
    }

    static GameObject Child(Transform parent, string name)
    {
        var child = new GameObject(name);
        if (parent != null) child.transform.SetParent(parent);
        return child;
    }

    /// <summary>The level loads, the fire exits are generated and numbered, the ship lands and a frame runs.</summary>
    public void Land(bool dawn)
    {
        Manager.LoadNewLevel();
        if (dawn) Dawn.DungeonRegistrationHandler.AdjustFireExits();
        else LethalLevelLoader.DungeonLoader.PatchFireEscapes(Moon);
        Manager.SetExitIDs();
        Round.inShipPhase = false;
        Round.shipHasLanded = true;
        Frame();
    }

    /// <summary>One frame: Update on each enabled plug-in.</summary>
    public void Frame()
    {
        foreach (var info in Chainloader.PluginInfos.Values.Where(info => info.Instance.enabled)) info.Instance.gameObject.SendMessage("Update");
    }

    public void Report()
    {
        foreach (var door in ShipDoors)
        {
            var inside = Interiors.FirstOrDefault(d => d.entranceId == door.entranceId);
            Console.WriteLine("Ship door ID=" + door.entranceId + ": from the ship door " + Route(door) + "; from its interior door " + Route(inside) + "; usable=" + door.GetComponent<InteractTrigger>().enabled);
        }
    }

    static string Route(EntranceTeleport door)
    {
        if (door == null) return "(none has this ID)";
        return door.FindExitPoint() ? "-> " + door.exitScript.name + " ID=" + door.exitScript.entranceId : "-> no exit";
    }
}
