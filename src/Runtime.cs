/*
 * Finds the ship's door teleports, pairs each with the single interior teleport sharing its
 * entrance ID, and decides whether a use of either door may go through. The caller is expected to
 * call Prepare (or Reset), then Register or RegisterDawn, then CaptureIds once IDs are assigned,
 * then Resolve. After that, TryFind is called for each use of a door, and UpdateInteraction is
 * called as conditions change. All calls share the static pair list and the registered and
 * idsReady flags, which Reset clears. Ship doors stay non-interactable until a pair resolves and
 * the ship is landed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Netcode;

namespace BelmeTia
{
    internal static class Runtime
    {
        /// <summary>
        /// One entry per ship door found, in StableKey order. Each entry's Id stays -1 until
        /// CaptureIds copies the door's entranceId.
        /// </summary>
        private static readonly List<DoorPair> pairs = new List<DoorPair>();
        /// <summary>
        /// Every interior linked since the last Reset. TryFind uses it to keep clearing exits on
        /// those doors even after they drop out of a pair.
        /// </summary>
        private static readonly HashSet<EntranceTeleport> managedInteriors = new HashSet<EntranceTeleport>();
        /// <summary>
        /// These can be null if the private fields are absent. ClearExit checks each one before
        /// writing.
        /// </summary>
        private static readonly FieldInfo gotExit = typeof(EntranceTeleport).GetField("gotExitPoint", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo firstCheck = typeof(EntranceTeleport).GetField("checkedForFirstTime", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo noExit = typeof(EntranceTeleport).GetField("exitPointDoesntExist", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Set by Register or RegisterDawn only when at least one available ship door was included.
        /// idsReady is set by Resolve. TryFind and UpdateInteraction require both.
        /// </summary>
        private static bool registered;
        private static bool idsReady;

        /// <summary>
        /// Log and Warn do nothing unless replaced.
        /// </summary>
        internal static Action<string> Log = _ => { };
        internal static Action<string> Warn = _ => { };
        /// <summary>
        /// Is false when there is no StartOfRound instance, and also while the ship is leaving or
        /// in the ship phase.
        /// </summary>
        internal static Func<bool> Landed = () =>
        {
            var start = StartOfRound.Instance;
            return start != null && start.shipHasLanded && !start.shipIsLeaving && !start.inShipPhase;
        };
        internal static Func<EntranceTeleport, bool> Available = IsAvailable;
        /// <summary>
        /// Reads the static fireExit0Type field's Value property by reflection and returns 0 when
        /// the type, field or value is missing. TryFind treats 1 and 2 as one-way limits.
        /// </summary>
        internal static Func<int> Mode = () =>
        {
            var config = AccessTools.TypeByName("MelanieUtilFurnitureConfig");
            var field = config == null ? null : config.GetField("fireExit0Type", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            var value = field == null ? null : field.GetValue(null);
            return value == null ? 0 : Convert.ToInt32(value.GetType().GetProperty("Value").GetValue(value, null));
        };

        internal static bool IsShip(EntranceTeleport door) =>
            door != null && door.isEntranceToBuilding && door.gameObject.name == "EntranceTeleportShip0";

        /// <summary>
        /// Keeps newly created ship doors inert until a pair resolves.
        /// </summary>
        internal static void OnCreated(EntranceTeleport door)
        {
            if (IsShip(door)) SetInteraction(door, false);
        }

        /// <summary>
        /// Returns false for a missing, inactive or unloaded door, or for one without an enabled
        /// AutoParentToShip. When the unlockables data is absent or the ID is out of range, the
        /// door counts as available. Otherwise it is available only while not in storage.
        /// </summary>
        private static bool IsAvailable(EntranceTeleport door)
        {
            if (door == null || !door.gameObject.activeInHierarchy || !door.gameObject.scene.IsValid() || !door.gameObject.scene.isLoaded) return false;
            var parent = door.GetComponentInParent<AutoParentToShip>();
            if (parent == null || parent.disableObject) return false;
            var start = StartOfRound.Instance;
            return start == null || start.unlockablesList == null || parent.unlockableID < 0 ||
                   parent.unlockableID >= start.unlockablesList.unlockables.Count ||
                   !start.unlockablesList.unlockables[parent.unlockableID].inStorage;
        }

        /// <summary>
        /// Scans only active objects, and skips a scene whose handle was already seen. The
        /// StartOfRound scene is added as well, without being scanned twice. Results are sorted by
        /// instance ID.
        /// </summary>
        internal static EntranceTeleport[] FreshScan()
        {
            var result = new List<EntranceTeleport>();
            var scenes = new HashSet<int>();
            for (var index = 0; index < SceneManager.sceneCount; index++) AddScene(SceneManager.GetSceneAt(index), result, scenes);
            if (StartOfRound.Instance != null) AddScene(StartOfRound.Instance.gameObject.scene, result, scenes);
            return result.OrderBy(door => door.GetInstanceID()).ToArray();
        }

        private static void AddScene(Scene scene, List<EntranceTeleport> result, HashSet<int> scenes)
        {
            if (!scene.IsValid() || !scene.isLoaded || !scenes.Add(scene.handle)) return;
            foreach (var root in scene.GetRootGameObjects()) result.AddRange(root.GetComponentsInChildren<EntranceTeleport>(false));
        }

        internal static void Prepare()
        {
            Reset();
            // Ordinal StableKey ordering gives the ship doors the same order on every machine.
            foreach (var door in FreshScan().Where(IsShip).Where(Available).OrderBy(StableKey, StringComparer.Ordinal))
            {
                door.entranceId = 20;
                ClearExit(door);
                pairs.Add(new DoorPair { Ship = door, Id = -1 });
                SetInteraction(door, false);
            }
        }

        internal static void Register(List<EntranceTeleport> entrances)
        {
            if (entrances == null) return;
            // If Prepare found nothing or was skipped, the list is rebuilt here, without setting
            // IDs or disabling interaction.
            if (pairs.Count == 0)
            {
                foreach (var door in FreshScan().Where(IsShip).Where(Available).OrderBy(StableKey, StringComparer.Ordinal))
                    pairs.Add(new DoorPair { Ship = door, Id = -1 });
            }
            var ships = pairs.Where(p => p.Ship != null && Available(p.Ship)).Select(p => p.Ship).ToList();
            // Strips every ship door and puts the available ones first. For example, [A, Ship, B]
            // becomes [Ship, A, B].
            entrances.RemoveAll(d => d == null || IsShip(d));
            entrances.InsertRange(0, ships);
            registered = ships.Count > 0;
        }

        /// <summary>
        /// Builds the list from a scan instead: outside non-ship doors with a positive ID, followed
        /// by the available ship doors.
        /// </summary>
        internal static EntranceTeleport[] RegisterDawn()
        {
            var result = FreshScan().Where(d => d.isEntranceToBuilding && d.entranceId > 0 && !IsShip(d)).ToList();
            var ships = pairs.Where(p => p.Ship != null && Available(p.Ship)).Select(p => p.Ship).ToList();
            result.AddRange(ships);
            registered = ships.Count > 0;
            return result.ToArray();
        }

        internal static void CaptureIds()
        {
            // Must run after entrance IDs are assigned, or every pair keeps Id -1 and Resolve
            // blocks it.
            foreach (var pair in pairs) if (pair.Ship != null) pair.Id = pair.Ship.entranceId;
            if (registered) Log("Registered " + pairs.Count + " ship fire exit(s) for this landing: IDs=" + string.Join(",", pairs.Select(p => p.Id.ToString()).ToArray()) + ". Furniture parent preserved.");
        }

        internal static bool HasRegisteredShip { get { return registered; } }

        /// <summary>
        /// Re-pairs from scratch. It first unlinks any interior still pointing at its ship. A pair
        /// is linked only when its Id is positive, exactly one outside door carries that ID (ship
        /// doors count only if available), and exactly one interior does. For example, a ship door
        /// with Id 3 on a level whose main entrance is also 3 is left blocked.
        /// </summary>
        internal static void Resolve()
        {
            if (!registered) return;
            idsReady = true;
            var all = FreshScan();
            foreach (var pair in pairs)
            {
                if (pair.Interior != null && pair.Interior.exitScript == pair.Ship) ClearExit(pair.Interior);
                pair.Interior = null;
                if (pair.Ship == null) continue;
                var inside = all.Where(d => !d.isEntranceToBuilding && d.entranceId == pair.Id).ToArray();
                var unique = all.Count(d => d.isEntranceToBuilding && d.entranceId == pair.Id && (!IsShip(d) || Available(d))) == 1;
                if (pair.Id <= 0 || !unique || inside.Length != 1)
                {
                    ClearExit(pair.Ship);
                    // Reported limits each pair to one message until Reset clears the list.
                    if (!pair.Reported) Warn("Cannot pair ship fire exit ID=" + pair.Id + ": interior candidates=" + inside.Length + ", unique outside=" + unique + ". It remains blocked instead of using a moon's normal fire exit.");
                    pair.Reported = true;
                    continue;
                }
                pair.Interior = inside[0];
                managedInteriors.Add(pair.Interior);
                pair.Ship.exitScript = pair.Interior;
                pair.Interior.exitScript = pair.Ship;
                if (!pair.Reported) Log("Paired ID=" + pair.Id + ": " + StableKey(pair.Ship) + " <-> " + StableKey(pair.Interior) + "; spawned=" + pair.Ship.IsSpawned + "/" + pair.Interior.IsSpawned + ".");
                pair.Reported = true;
            }
            UpdateInteraction();
        }

        /// <summary>
        /// Returns false only for doors this class does not manage. For a managed door, found
        /// reports whether the linked exit may be used, and exitScript is set or cleared to match.
        /// </summary>
        internal static bool TryFind(EntranceTeleport source, out bool found)
        {
            found = false;
            var pair = pairs.FirstOrDefault(p => p.Ship == source || (p.Interior != null && p.Interior == source));
            if (pair == null)
            {
                // A ship door or former interior with no current pair is cut off.
                if (IsShip(source) || managedInteriors.Contains(source)) { ClearExit(source); return true; }
                return false;
            }
            var target = source == pair.Ship ? pair.Interior : pair.Ship;
            var mode = Mode();
            // Mode 2 blocks going from ship to interior, mode 1 blocks the reverse, and any other
            // value allows both.
            var direction = source == pair.Ship ? mode != 2 : mode != 1;
            // Also rechecks both entrance IDs, so a door whose ID changed after Resolve is
            // refused.
            found = registered && idsReady && Landed() && direction && Available(pair.Ship) && target != null && target.gameObject.activeInHierarchy && target.entrancePoint != null && source.entranceId == pair.Id && target.entranceId == pair.Id;
            source.exitScript = found ? target : null;
            return true;
        }

        internal static void Reset()
        {
            foreach (var pair in pairs)
            {
                // Ship doors are left non-interactable. Interiors are unlinked only if they still
                // point at their ship.
                if (pair.Ship != null) { ClearExit(pair.Ship); SetInteraction(pair.Ship, false); }
                if (pair.Interior != null && pair.Interior.exitScript == pair.Ship) ClearExit(pair.Interior);
            }
            pairs.Clear();
            managedInteriors.Clear();
            registered = false;
            idsReady = false;
        }

        internal static void UpdateInteraction()
        {
            foreach (var pair in pairs)
            {
                if (pair.Ship == null) continue;
                var active = registered && idsReady && Landed() && Available(pair.Ship) && pair.Interior != null;
                // SetInteraction runs only on a change, using Active as the last applied state.
                if (active != pair.Active) { SetInteraction(pair.Ship, active); pair.Active = active; }
            }
        }

        private static void ClearExit(EntranceTeleport door)
        {
            door.exitScript = null;
            // Each private flag that exists is reset to false along with exitScript.
            if (gotExit != null) gotExit.SetValue(door, false);
            if (firstCheck != null) firstCheck.SetValue(door, false);
            if (noExit != null) noExit.SetValue(door, false);
        }

        private static void SetInteraction(EntranceTeleport door, bool active)
        {
            door.enabled = active;
            var trigger = door.GetComponent<InteractTrigger>();
            if (trigger != null) trigger.enabled = active;
            var collider = door.GetComponent<BoxCollider>();
            if (collider != null) collider.enabled = active;
            if (door.transform.parent != null)
            {
                var warning = door.transform.parent.Find("EntranceTeleportWarning");
                var warningCollider = warning == null ? null : warning.GetComponent<BoxCollider>();
                // The sibling warning collider is toggled opposite to the door.
                if (warningCollider != null) warningCollider.enabled = !active;
            }
        }

        private static string StableKey(EntranceTeleport door)
        {
            var path = "";
            // Builds a path of names with sibling indices from the root down, such as
            // "/Ship[0]/Door[2]".
            for (Transform current = door.transform; current != null; current = current.parent) path = "/" + current.name + "[" + current.GetSiblingIndex() + "]" + path;
            var networked = door.GetComponentInParent<NetworkObject>();
            // A spawned network object's ID is zero-padded to 20 digits, so ordinal comparison
            // matches numeric order. Otherwise the scene name prefixes the path.
            return networked != null && networked.IsSpawned ? "net:" + networked.NetworkObjectId.ToString("D20") + path : door.gameObject.scene.name + path;
        }
    }

    internal static class VersionInfo
    {
        internal const string Version = "0.1.1";
    }
}
