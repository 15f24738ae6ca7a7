// Stand-ins for the game's own classes: only the fields and methods the plug-in and the host's part use, with the
// game's rules for exits and IDs played plainly. NoInlining keeps each patched method a call Harmony can reach.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public EntranceTeleport exitScript;
    public Transform entrancePoint;
#pragma warning disable CS0414 // the game reads these elsewhere; the plug-in clears them by reflection
    bool gotExitPoint, checkedForFirstTime, exitPointDoesntExist;
#pragma warning restore CS0414

    /// <summary>The game's own set-up is not played here; the plug-in hooks the call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { }

    /// <summary>Finds the door of the same ID on the other side (outside or inside).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindExitPoint()
    {
        checkedForFirstTime = true;
        exitScript = FindObjectsOfType<EntranceTeleport>().FirstOrDefault(door => door.entranceId == entranceId && door.isEntranceToBuilding != isEntranceToBuilding);
        gotExitPoint = exitScript != null;
        exitPointDoesntExist = !gotExitPoint;
        return gotExitPoint;
    }
}

public class RoundManager : MonoBehaviour
{
    /// <summary>The host's part builds the level itself; the call is here for the patches on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel() { }

    /// <summary>Numbers the interior fire exits (inside doors other than the main entrance, ID 0) 1, 2, … in scan order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetExitIDs()
    {
        var next = 1;
        foreach (var door in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            if (!door.isEntranceToBuilding && door.entranceId != 0) door.entranceId = next++;
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public bool shipHasLanded, shipIsLeaving, inShipPhase = true;
    public UnlockablesList unlockablesList = new UnlockablesList();

    void Awake() { Instance = this; }

    /// <summary>Puts the ship back in orbit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipHasLeft()
    {
        shipHasLanded = false;
        shipIsLeaving = false;
        inShipPhase = true;
    }
}

public class UnlockablesList { public List<UnlockableItem> unlockables = new List<UnlockableItem>(); }
public class UnlockableItem { public bool inStorage; }

public class AutoParentToShip : MonoBehaviour
{
    public bool disableObject;
    public int unlockableID;
}

public class InteractTrigger : MonoBehaviour { }
