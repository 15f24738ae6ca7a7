/*
 * Runs as a BepInEx plugin that, when the config allows it and both required plugins report their
 * exact versions, installs Harmony patches that send fire-exit handling into Runtime. Two prefixes
 * from the furniture pack are made to skip their bodies and are then detached from the game
 * methods they patch. Hooks around LethalLevelLoader, SetExitIDs, FindExitPoint,
 * EntranceTeleport.Awake, ShipHasLeft and, if present, DawnLib call Runtime in a set order.
 * Transpilers swap one entrance scan for a Runtime-backed helper. Any setup failure removes every
 * patch and disables the component, and Update polls Runtime every half second.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BelmeTia
{
    [BepInPlugin(Id, "ObtaroFurniture Fix+", VersionInfo.Version)]
    [BepInDependency("imabatby.lethallevelloader", "1.7.13")]
    [BepInDependency("MelanieMelicious.furniturePack0", "2.0.5")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "TelriVan.BelmeTia";
        Harmony harmony;
        float nextCheck;

        void Awake()
        {
            // The setting is read only here, so changing it takes effect on the next start.
            bool enabled = Config.Bind("General", "Enabled", true, "Repair the Utility Furniture Pack ship fire exit. Install on ALL players. Restart required.").Value;
            if (!enabled) return;
            try
            {
                // Versions must match as exact strings; "2.0.6" would throw here and fall into the
                // catch below.
                RequireVersion("MelanieMelicious.furniturePack0", "2.0.5");
                RequireVersion("imabatby.lethallevelloader", "1.7.13");
                // The logging delegates are set before patching so hooks that log already have
                // somewhere to write.
                Runtime.Log = text => Logger.LogInfo(text);
                Runtime.Warn = text => Logger.LogWarning(text);
                harmony = new Harmony(Id);
                Patches.Install(harmony);
                Logger.LogInfo("BelmeTia 0.1.1 active: LLL and DawnLib generation paths, no furniture reparenting, fresh exit-ID scan and explicit ship/interior pairing. LethalPerformance can stay enabled. Same addon required on every player.");
            }
            catch (Exception error)
            {
                // harmony is null if the failure came before it was created; otherwise UnpatchSelf
                // removes every patch under this Id, so a partial install does not stay behind.
                if (harmony != null) harmony.UnpatchSelf();
                Logger.LogError("BelmeTia could not initialize; original behavior retained: " + error);
                // A disabled behaviour gets no Update calls, so Runtime is never polled.
                base.enabled = false;
            }
        }
        static void RequireVersion(string guid, string version)
        {
            BepInEx.PluginInfo info;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info) || info.Metadata.Version.ToString() != version)
                throw new NotSupportedException("Expected " + guid + " " + version + ".");
        }
        /// <summary>
        /// nextCheck starts at zero, so the first frame polls; unscaled time keeps polling going
        /// while the time scale is zero.
        /// </summary>
        void Update()
        {
            if (TimeNow() < nextCheck) return;
            nextCheck = TimeNow() + .5f;
            Runtime.UpdateInteraction();
        }
        static float TimeNow() { return Time.unscaledTime; }
    }

    static class Patches
    {
        /// <summary>
        /// Most lookups run before any patch is applied, so a missing method usually throws before
        /// anything changes; later failures are rolled back by the catch in Awake.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Type plugin = AccessTools.TypeByName("MelanieMeliciousFurniture.Plugin");
            Type fireExitPatch = plugin == null ? null : plugin.Assembly.GetType("FireExitPatch");
            Type dungeonLoader = AccessTools.TypeByName("LethalLevelLoader.DungeonLoader");
            MethodInfo preLevel = Required(fireExitPatch, "PreLevelLoad");
            MethodInfo preShip = Required(fireExitPatch, "PreShipLeft");
            MethodInfo getEntrances = Required(dungeonLoader, "GetEntranceTeleports");
            MethodInfo patchFireEscapes = Required(dungeonLoader, "PatchFireEscapes");
            MethodInfo setExitIds = Required(typeof(RoundManager), "SetExitIDs");
            MethodInfo findExitPoint = Required(typeof(EntranceTeleport), "FindExitPoint");
            MethodInfo shipHasLeft = Required(typeof(StartOfRound), "ShipHasLeft");
            // The furniture pack's own prefix method is patched so its body never runs, even where
            // it is still attached.
            harmony.Patch(preLevel, Hook("SkipOriginal"));
            harmony.Patch(preShip, Hook("SkipOriginal"));
            // Runtime.Prepare runs before LethalLevelLoader patches fire escapes and CaptureIds
            // runs after it.
            harmony.Patch(patchFireEscapes, Hook("Prepare"), Hook("CaptureIds"));
            harmony.Patch(getEntrances, postfix: Hook("Register"));
            harmony.Patch(setExitIds, postfix: Hook("Resolve"), transpiler: Hook("FreshExitScan"));
            harmony.Patch(findExitPoint, Hook("Find"));
            harmony.Patch(Required(typeof(EntranceTeleport), "Awake"), postfix: Hook("Created"));
            harmony.Patch(shipHasLeft, Hook("Reset"));
            Type dawn = AccessTools.TypeByName("Dawn.DungeonRegistrationHandler");
            // DawnLib is optional, but once its type is found a missing AdjustFireExits throws and
            // rolls back every patch.
            if (dawn != null)
            {
                MethodInfo adjust = Required(dawn, "AdjustFireExits");
                harmony.Patch(adjust, Hook("PrepareDawn"), Hook("CaptureDawnIds"), Hook("FreshDawnScan"));
            }

            // Unpatch removes the furniture pack's prefix from LoadNewLevel, and the next line
            // removes the other one from ShipHasLeft.
            harmony.Unpatch(Required(typeof(RoundManager), "LoadNewLevel"), preLevel);
            harmony.Unpatch(shipHasLeft, preShip);
        }
        static MethodInfo Required(Type type, string name)
        {
            MethodInfo result = type == null ? null : AccessTools.Method(type, name);
            if (result == null) throw new MissingMethodException(type == null ? "missing dependency type" : type.FullName, name);
            return result;
        }
        /// <summary>
        /// Hooks are looked up by name on this class, so renaming a method below breaks Install.
        /// Priority.First runs each hook ahead of others of the same kind.
        /// </summary>
        static HarmonyMethod Hook(string name) { return new HarmonyMethod(typeof(Patches), name) { priority = Priority.First }; }
        static bool SkipOriginal() { return false; }
        static void Prepare() { Runtime.Prepare(); }
        static void PrepareDawn() { Runtime.Prepare(); }
        static void CaptureIds() { Runtime.CaptureIds(); }
        /// <summary>
        /// The message appears only when a ship entrance was already registered.
        /// </summary>
        static void CaptureDawnIds() { if (Runtime.HasRegisteredShip) Runtime.Log("DawnLib fire-exit generation handled on this peer."); Runtime.CaptureIds(); }
        static void Register(List<EntranceTeleport> __result) { Runtime.Register(__result); }
        static void Resolve() { Runtime.Resolve(); }
        static void Reset() { Runtime.Reset(); }
        static void Created(EntranceTeleport __instance) { Runtime.OnCreated(__instance); }
        /// <summary>
        /// Returning false skips the original FindExitPoint and reports found as its result.
        /// Returning true lets the game handle doors that Runtime does not track.
        /// </summary>
        static bool Find(EntranceTeleport __instance, ref bool __result)
        {
            bool found;
            // A false TryFind means the door is not tracked, so the game's own search runs.
            if (!Runtime.TryFind(__instance, out found)) return true;
            __result = found;
            return false;
        }

        static EntranceTeleport[] ScanForExitIds()
        {
            // With no ship registered, this makes the same call the transpiler replaced, leaving
            // behaviour unchanged.
            if (!Runtime.HasRegisteredShip) return UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            return Runtime.FreshScan();
        }
        /// <summary>
        /// The parameters mirror FindObjectsByType's two arguments so the replaced call consumes
        /// the same stack values; they are ignored.
        /// </summary>
        static EntranceTeleport[] ScanForDawnIds(FindObjectsInactive inactive, FindObjectsSortMode sortMode)
        {
            return Runtime.RegisterDawn();
        }
        static IEnumerable<CodeInstruction> FreshDawnScan(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo helper = AccessTools.Method(typeof(Patches), "ScanForDawnIds");
            int count = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Operands that are not methods become null and fail the match.
                MethodInfo method = instruction.operand as MethodInfo;
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Call && method != null &&
                    method.DeclaringType == typeof(UnityEngine.Object) && method.Name == "FindObjectsByType" &&
                    method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(EntranceTeleport) &&
                    method.GetParameters().Length == 2)
                { instruction.operand = helper; count++; }
                yield return instruction;
            }
            // The count is checked only after every instruction has been yielded; the exception
            // reaches Awake and undoes all patches.
            if (count != 1) throw new NotSupportedException("Unexpected DawnLib AdjustFireExits layout: expected one entrance scan, found " + count + ".");
        }

        static IEnumerable<CodeInstruction> FreshExitScan(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo helper = AccessTools.Method(typeof(Patches), "ScanForExitIds");
            int count = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                MethodInfo method = instruction.operand as MethodInfo;
                if (instruction.opcode == System.Reflection.Emit.OpCodes.Call && method != null &&
                    method.DeclaringType == typeof(UnityEngine.Object) && method.Name == "FindObjectsOfType" &&
                    method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(EntranceTeleport) &&
                    method.GetParameters().Length == 0)
                {
                    instruction.operand = helper;
                    count++;
                }
                yield return instruction;
            }
            // Exactly one match is required: zero means the method changed shape, and two would
            // redirect both scans.
            if (count != 1) throw new NotSupportedException("Unexpected v81 SetExitIDs method: expected exactly one entrance scan, found " + count + ".");
        }
    }
}
