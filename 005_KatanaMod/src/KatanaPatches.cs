/*
 * Harmony patches and a shared static helper that make a katana gear item work inside the game's
 * gear spawning, setup, firing, HUD and network sync paths. Registration is tried from several
 * load hooks (Global.LoadInstance, and the prefix and postfix of PlayerData.OnAwake), so the
 * registry, the subclass override patches and the net detection runner are set up whichever hook
 * runs first. On the server, a request for the katana's AllGear index is replaced by spawning a
 * clone of the base prefab and announcing it through SpawnGear_ClientRpc. On clients, the RPC
 * postfixes, Gun.Setup and SetupNonOwner attach the katana behaviour, keyed by the AllGear index,
 * the prefab, a known network id or a GunData marker sent through SyncData_ServerRpc. The helper
 * caches the reflected methods and the netcode's RPC execution stage, so that RPC postfixes act
 * only while the handler is actually executing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Shared reflection cache and registration entry point for the patch classes below; all of its
    /// state is static and resolved lazily on first use.
    /// </summary>
    internal static class KatanaPatches
    {
        /// <summary>
        /// Lets the private netcode field be found whether it is public or non-public.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        private static MethodInfo spawnGearClientRpc, despawnGearServer, syncDataServerRpc;
        /// <summary>
        /// Separates "not looked up yet" from "looked up and missing", which a null check on the
        /// cached method can't do by itself.
        /// </summary>
        private static bool syncDataServerRpcResolved;
        private static FieldInfo rpcExecStageField;
        private static bool rpcStageResolved;
        /// <summary>
        /// int.MinValue means the Execute value was never resolved; IsRpcExecuting returns null
        /// while it stays at that value.
        /// </summary>
        private static int rpcExecuteValue = int.MinValue;

        /// <summary>
        /// Matched by exact six-parameter signature; the server spawn patch invokes it with slot,
        /// network id, AllGear index, equip flag and two zeros, in that order.
        /// </summary>
        internal static MethodInfo SpawnGearClientRpc => spawnGearClientRpc ??= AccessTools.Method(
            typeof(Player), "SpawnGear_ClientRpc",
            new[] { typeof(int), typeof(ulong), typeof(int), typeof(bool), typeof(int), typeof(int) });

        /// <summary>Gun.SyncData_ServerRpc(GunData), which carries the katana GunData marker to the other clients.
        /// Called directly; null if missing (warned once).</summary>
        internal static MethodInfo SyncDataServerRpc
        {
            get
            {
                if (!syncDataServerRpcResolved)
                {
                    // The flag is set before the lookup, so after a failed lookup later calls
                    // return the cached null without logging again.
                    syncDataServerRpcResolved = true;
                    syncDataServerRpc = AccessTools.Method(typeof(Gun), "SyncData_ServerRpc", new[] { typeof(GunData) });
                    if (syncDataServerRpc == null)
                        KatanaPlugin.Logger.LogWarning("[Katana] Gun.SyncData_ServerRpc(GunData) not found; GunData marker sync disabled.");
                }
                return syncDataServerRpc;
            }
        }
        /// <summary>
        /// Used by the server spawn patch to clear a slot when its despawn flag is set.
        /// </summary>
        internal static MethodInfo DespawnGearServer => despawnGearServer ??= AccessTools.Method(
            typeof(Player), "DespawnGear_Server", new[] { typeof(int) });

        /// <summary>True while an RPC handler runs in its Execute stage; null when the netcode's stage field
        /// can't be resolved, so callers fall back to the vanilla path.</summary>
        internal static bool? IsRpcExecuting(NetworkBehaviour nb)
        {
            // The first call resolves the stage field and the numeric value of its Execute member;
            // later calls reuse that result, even when resolution failed.
            if (!rpcStageResolved)
            {
                rpcStageResolved = true;
                try
                {
                    rpcExecStageField = typeof(NetworkBehaviour).GetField("__rpc_exec_stage", AnyInstance);
                    // The field must be an enum with a member named Execute; that member's value
                    // is stored as an int, so the comparison needs no compile-time enum type.
                    if (rpcExecStageField != null && rpcExecStageField.FieldType.IsEnum && Enum.IsDefined(rpcExecStageField.FieldType, "Execute"))
                        rpcExecuteValue = Convert.ToInt32(Enum.Parse(rpcExecStageField.FieldType, "Execute"));
                    else
                        KatanaPlugin.Logger.LogWarning("[Katana] NetworkBehaviour.__rpc_exec_stage not found; RPC stage checks disabled.");
                }
                catch (Exception ex)
                {
                    KatanaPlugin.Logger.LogWarning("[Katana] RPC stage lookup failed: " + ex.Message);
                }
            }
            // Any unresolved piece, or a null behaviour, yields null, and each caller picks its
            // own fallback (the RPC postfixes treat null as true).
            if (rpcExecStageField == null || rpcExecuteValue == int.MinValue || nb == null)
                return null;
            // The boxed enum is converted to int for the comparison with the cached Execute value;
            // a failed read also maps to null.
            try { return Convert.ToInt32(rpcExecStageField.GetValue(nb)) == rpcExecuteValue; }
            catch { return null; }
        }

        /// <summary>
        /// Example: when AllGear has length 10, index -1 or 10 returns false before indexing, and
        /// an in-range entry is checked against the registry.
        /// </summary>
        internal static bool IsKatanaIndex(int allGearIndex)
        {
            var all = Global.Instance?.AllGear;
            if (all == null || allGearIndex < 0 || allGearIndex >= all.Length)
                return false;
            return KatanaRegistry.IsKatana(all[allGearIndex]);
        }

        /// <summary>
        /// Registration runs before EnsureSubclassPatches, which does nothing while
        /// KatanaRegistry.BasePrefab is null.
        /// </summary>
        internal static void Register(string reason)
        {
            KatanaRegistry.TryRegister(reason);
            EnsureSubclassPatches();
            KatanaNetDetect.EnsureRunner();
        }

        /// <summary>
        /// Harmony's <c>[HarmonyPatch(typeof(Gun), "Method")]</c> annotations bind to the
        /// declaring type, so they patch Gun's base implementation and never run for
        /// overrides in subclasses. This walks the base prefab's actual inheritance chain
        /// and patches every declared override between its concrete type and Gun.
        /// </summary>
        internal static void EnsureSubclassPatches()
        {
            var gun = KatanaRegistry.BasePrefab;
            if (gun == null)
                return;
            var concrete = gun.GetType();
            if (concrete == lastCheckedType)
                return; // already handled this exact type
            // The type is recorded before patching, so a type whose patching threw is not retried
            // on later calls.
            lastCheckedType = concrete;
            if (concrete == typeof(Gun))
                return; // base type: the annotations already cover it

            try
            {
                // The walk stops at Gun, whose methods the attribute patches already cover.
                // Example: for C : B : Gun, a Fire declared on C and a Fire declared on B are both
                // patched.
                for (var type = concrete; type != null && type != typeof(Gun); type = type.BaseType)
                {
                    // DeclaredOnly matches only a method declared on this exact type, so each
                    // override is found once, at the level that declares it.
                    var fire = type.GetMethod("Fire", BindingFlags.Instance | BindingFlags.NonPublic |
                        BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (fire != null)
                        PatchDynamic(fire, "Prefix", typeof(GunFirePatch));

                    // Matched on the char[] parameter, so only that overload is hooked.
                    var secondary = type.GetMethod("GetSecondaryHUDText", BindingFlags.Instance | BindingFlags.NonPublic |
                        BindingFlags.Public | BindingFlags.DeclaredOnly, null, new[] { typeof(char[]) }, null);
                    if (secondary != null)
                        PatchDynamic(secondary, "Prefix", typeof(GunSecondaryHudPatch));
                }
            }
            catch (Exception ex)
            {
                KatanaPlugin.Logger.LogError($"[Katana] Subclass override patching failed for {concrete.Name}: {ex}");
            }
        }

        /// <summary>
        /// Guards against patching the same method twice across calls, because Add returns false
        /// for a method that is already in the set.
        /// </summary>
        private static readonly HashSet<MethodBase> dynPatched = new HashSet<MethodBase>();
        private static Harmony dynHarmony;

        private static void PatchDynamic(MethodInfo target, string prefixName, Type prefixType)
        {
            // Abstract methods have no body for Harmony to patch, so they are skipped.
            if (target.IsAbstract || !dynPatched.Add(target))
                return;
            // The separate Harmony instance for dynamic patches is created on first use.
            dynHarmony ??= new Harmony("katana.mycopunk.melee.dyn");
            dynHarmony.Patch(target,
                prefix: new HarmonyMethod(AccessTools.Method(prefixType, prefixName)));
            KatanaPlugin.Logger.LogInfo($"[Katana] Patched override {target.DeclaringType?.Name}.{target.Name}.");
        }

        private static Type lastCheckedType;
    }

    /// <summary>Catalog becomes available once Global finishes loading.</summary>
    [HarmonyPatch(typeof(Global), "LoadInstance", new Type[] { })]
    internal static class GlobalLoadInstancePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // The try/catch logs a registration failure instead of letting it propagate into the
            // game's loading.
            try { KatanaPatches.Register("Global.LoadInstance"); }
            catch (Exception ex) { KatanaPlugin.Logger.LogError($"[Katana] Global.LoadInstance hook: {ex}"); }
        }
    }

    /// <summary>Further registration points around PlayerData.OnAwake, in case the LoadInstance hook was missed;
    /// the postfix also ensures the gear data and upgrades.</summary>
    [HarmonyPatch(typeof(PlayerData), "OnAwake", new Type[] { })]
    internal static class PlayerDataOnAwakePatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            try { KatanaPatches.Register("PlayerData.OnAwake.Prefix"); }
            catch (Exception ex) { KatanaPlugin.Logger.LogError($"[Katana] PlayerData.OnAwake prefix: {ex}"); }
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                // Registration is repeated here; EnsureSubclassPatches returns early for a type it
                // has already handled.
                KatanaPatches.Register("PlayerData.OnAwake.Postfix");
                // Gear data and upgrades are set up only after registration in this postfix.
                KatanaRegistry.EnsureGearData();
                KatanaUpgrades.AfterPlayerDataAwake();
            }
            catch (Exception ex) { KatanaPlugin.Logger.LogError($"[Katana] PlayerData.OnAwake postfix: {ex}"); }
        }
    }

    /// <summary>Loc hook: <see cref="KatanaLoc.OnGameTextsLoaded"/> runs after the game has loaded its texts.</summary>
    [HarmonyPatch(typeof(TextBlocks), "Initialize", new Type[] { })]
    internal static class TextBlocksInitializePatch
    {
        [HarmonyPostfix]
        private static void Postfix() => KatanaLoc.OnGameTextsLoaded();
    }

    /// <summary>Servers hand out AllGear items via Player.SpawnGear_Server; for the katana AllGear index this spawns
    /// a clone of the base prefab in its parked pose instead, stores it in the slot, and announces it to the
    /// clients through SpawnGear_ClientRpc.</summary>
    [HarmonyPatch(typeof(Player), "SpawnGear_Server", typeof(int), typeof(int), typeof(bool), typeof(bool), typeof(int), typeof(int))]
    internal static class PlayerSpawnGearServerPatch
    {
        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes; returning false skips the
        /// original method for katana indices.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance, int slot, int allGearIndex, bool equip, bool despawn)
        {
            // Any non-katana index returns true and runs the game's own method unchanged.
            if (!KatanaPatches.IsKatanaIndex(allGearIndex))
                return true;
            try
            {
                var proto = KatanaRegistry.BasePrefab;
                if (proto == null)
                {
                    KatanaPlugin.Logger.LogError("[Katana] SpawnGear_Server: no base prefab to spawn the katana from; ignoring request.");
                    return false;
                }
                var gear = __instance.Gear;
                if (gear == null || slot < 0 || slot >= gear.Length)
                {
                    KatanaPlugin.Logger.LogError($"[Katana] SpawnGear_Server: invalid slot {slot}.");
                    return false;
                }

                // Clears the slot's existing gear through the game's own despawn method before the
                // new object is stored in that slot.
                if (despawn)
                    KatanaPatches.DespawnGearServer.Invoke(__instance, new object[] { slot });

                // Spawn from the prefab and copy its parked pose.
                proto.transform.GetLocalPositionAndRotation(out var protoPos, out var protoRot);
                // The clone is instantiated without a parent and spawned first, then re-parented
                // under the player with the prefab's local pose, read above, applied.
                var katana = UnityEngine.Object.Instantiate(proto.gameObject, null).GetComponent<IGear>();
                // The network object is owned by the client that owns this player.
                katana.AsNetworkBehaviour().NetworkObject.SpawnWithOwnership(__instance.OwnerClientId);
                katana.transform.SetParent(__instance.transform, false);
                katana.transform.SetLocalPositionAndRotation(protoPos, protoRot);
                gear[slot] = katana;
                var netId = katana.AsNetworkBehaviour().NetworkObjectId;
                KatanaPlugin.Verbose($"[Katana] Spawned katana (base {proto.name}) slot={slot} netId={netId} index={allGearIndex}.");
                // The two trailing zeros fill the last two int parameters of the client RPC.
                KatanaPatches.SpawnGearClientRpc.Invoke(__instance, new object[] { slot, netId, allGearIndex, equip, 0, 0 });
                KatanaNetDetect.ServerSpawned(netId, __instance.OwnerClientId, slot);
            }
            catch (Exception ex)
            {
                // Reflection wraps an exception thrown inside an invoked method in
                // TargetInvocationException, so the inner exception is logged when there is one.
                KatanaPlugin.Logger.LogError($"[Katana] SpawnGear_Server failed: {((ex as TargetInvocationException)?.InnerException ?? ex)}");
            }
            // Returned after success and after failure, so the original SpawnGear_Server never
            // runs for the katana index.
            return false;
        }
    }

    /// <summary>Attaches the katana behaviour on clients once SpawnGear_ClientRpc has run for the katana AllGear index.</summary>
    [HarmonyPatch(typeof(Player), "SpawnGear_ClientRpc", typeof(int), typeof(ulong), typeof(int), typeof(bool), typeof(int), typeof(int))]
    internal static class PlayerSpawnGearClientRpcPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance, out bool __state)
        {
            // True when the RPC stage is Execute or can't be determined; the postfix ignores calls
            // that carry false.
            __state = KatanaPatches.IsRpcExecuting(__instance) ?? true;
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance, ulong gearID, int allGearIndex, bool __state)
        {
            if (!__state)
                return;
            try
            {
                if (!KatanaPatches.IsKatanaIndex(allGearIndex))
                    return;
                var manager = __instance.NetworkManager;
                // Requires a listening client or host with a spawn manager, because the gear id is
                // looked up among the spawned network objects.
                if (manager == null || !manager.IsListening || (!manager.IsClient && !manager.IsHost) || manager.SpawnManager == null)
                    return;
                if (!manager.SpawnManager.SpawnedObjects.TryGetValue(gearID, out var netObj) || netObj == null)
                    return;
                var gun = netObj.GetComponent<Gun>();
                if (gun != null)
                    KatanaNetDetect.AttachVia(gun, "SpawnGear_ClientRpc (katana AllGear index)");
            }
            catch (Exception ex) { KatanaPlugin.Logger.LogError($"[Katana] SpawnGear_ClientRpc postfix: {ex}"); }
        }
    }

    /// <summary>World drops of the katana fall back to its base gun.</summary>
    [HarmonyPatch(typeof(EquipGearInteractable), "Setup_Server", typeof(IGear), typeof(bool))]
    internal static class EquipGearInteractableSetupServerPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref IGear gearPrefab)
        {
            try
            {
                // Only a katana prefab is swapped; the ref parameter replaces the argument that
                // the original method receives.
                if (gearPrefab == null || !KatanaRegistry.IsKatana(gearPrefab))
                    return;
                // Without a base prefab the katana request passes through unchanged.
                if (KatanaRegistry.BasePrefab != null)
                {
                    KatanaPlugin.Logger.LogWarning("[Katana] World drop of the katana requested; dropping its base gun instead.");
                    gearPrefab = KatanaRegistry.BasePrefab;
                }
            }
            catch (Exception ex) { KatanaPlugin.Logger.LogError($"[Katana] EquipGearInteractable.Setup_Server prefix: {ex}"); }
        }
    }

    /// <summary>
    /// For katana prefabs this prefix replaces Info, disables aiming and attaches the katana
    /// behaviour; only the owner also announces the katana.
    /// </summary>
    [HarmonyPatch(typeof(Gun), "Setup", typeof(Player), typeof(PlayerAnimation), typeof(IGear))]
    internal static class GunSetupPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Gun __instance, IGear prefab)
        {
            try
            {
                if (__instance == null || prefab == null || !KatanaRegistry.IsKatana(prefab))
                    return;
                // The auto-property's backing field is written by name to replace Info.
                if (KatanaRegistry.Info != null)
                    KatanaRegistry.SetMember(__instance, "<Info>k__BackingField", KatanaRegistry.Info);
                __instance.IsAimEnabled = false;
                KatanaNetDetect.AttachVia(__instance, "Gun.Setup (katana prefab)");
                if (__instance.IsOwner)
                    KatanaNetDetect.AnnounceOwned(__instance);
            }
            catch (Exception ex) { KatanaPlugin.Logger.LogError($"[Katana] Gun.Setup prefix: {ex}"); }
        }
    }

    /// <summary>Katanas don't fire the base gun.</summary>
    [HarmonyPatch(typeof(Gun), "Fire", new Type[] { })]
    internal static class GunFirePatch
    {
        [HarmonyPrefix]
        internal static bool Prefix(Gun __instance)
        {
            // Returns false, skipping the shot, only when the catalog exists and the gun carries a
            // katana behaviour; without a catalog every gun fires normally.
            return KatanaRegistry.Catalog == null || !KatanaBehaviour.TryGet(__instance, out _);
        }
    }

    [HarmonyPatch(typeof(Gun), "GetSecondaryHUDText", typeof(char[]))]
    internal static class GunSecondaryHudPatch
    {
        [HarmonyPrefix]
        internal static bool Prefix(Gun __instance, char[] buffer, ref int __result)
        {
            if (KatanaRegistry.Catalog == null || !KatanaBehaviour.TryGet(__instance, out var katana))
                return true;
            try
            {
                // Returning false makes Harmony use the int from GetHudText as the method result;
                // an exception instead falls back to the original method.
                __result = katana.GetHudText(buffer);
                return false;
            }
            catch (Exception ex)
            {
                KatanaPlugin.Logger.LogError("[Katana] GetHudText: " + ex.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(GearSelectionWindow), "OnOpen", new Type[] { })]
    internal static class GearSelectionWindowOnOpenPatch
    {
        // Converts a NullReferenceException from OnOpen into a logged error by returning null; any
        // other exception is passed on unchanged.
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception is NullReferenceException nre)
            {
                KatanaPlugin.Logger.LogError("[Katana] GearSelectionWindow.OnOpen NRE swallowed:\n" + nre);
                return null;
            }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(GearSelectionWindow), "OnCloseCallback", new Type[] { })]
    internal static class GearSelectionWindowOnClosePatch
    {
        // Same handling as the OnOpen finalizer: only a NullReferenceException is swallowed.
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception is NullReferenceException nre)
            {
                KatanaPlugin.Logger.LogError("[Katana] GearSelectionWindow.OnCloseCallback NRE swallowed:\n" + nre);
                return null;
            }
            return __exception;
        }
    }

    /// <summary>Non-owners detect the katana from the GunData marker once SyncData_ClientRpc has run.</summary>
    [HarmonyPatch(typeof(Gun), "SyncData_ClientRpc")]
    internal static class GunSyncDataClientRpcPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Gun __instance, out bool __state)
        {
            // Captures the stage before the handler runs, using the same rule as the
            // SpawnGear_ClientRpc prefix.
            __state = KatanaPatches.IsRpcExecuting(__instance) ?? true;
        }

        [HarmonyPostfix]
        private static void Postfix(Gun __instance, bool __state)
        {
            if (!__state || KatanaRegistry.Catalog == null)
                return;
            try
            {
                // Owners are skipped; only non-owned copies whose GunData carries the marker get
                // the behaviour.
                if (__instance != null && !__instance.IsOwner && KatanaRegistry.HasNetMarker(__instance))
                    KatanaNetDetect.AttachVia(__instance, "SyncData_ClientRpc (GunData marker)");
            }
            catch (Exception ex) { KatanaPlugin.Logger.LogError("[Katana] SyncData_ClientRpc postfix: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Gun), "SetupNonOwner")]
    internal static class GunSetupNonOwnerPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Gun __instance)
        {
            if (KatanaRegistry.Catalog == null)
                return;
            try
            {
                if (__instance == null)
                    return;
                // The marker is checked first; a network id the detector already knows covers a
                // gun whose data lacks the marker.
                if (KatanaRegistry.HasNetMarker(__instance))
                    KatanaNetDetect.AttachVia(__instance, "SetupNonOwner (GunData marker)");
                else if (KatanaNetDetect.IsKnown(__instance))
                    KatanaNetDetect.AttachVia(__instance, "SetupNonOwner (known katana id)");
            }
            catch (Exception ex) { KatanaPlugin.Logger.LogError("[Katana] SetupNonOwner postfix: " + ex.Message); }
        }
    }

    /// <summary>Katanas never run out of ammo.</summary>
    [HarmonyPatch(typeof(Gun), "Setup", typeof(Player), typeof(PlayerAnimation), typeof(IGear))]
    internal static class GunSetupInfiniteAmmoPatch
    {
        /// <summary>
        /// Runs as a postfix, so it overwrites the ammo value that Setup assigned.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Gun __instance, IGear prefab)
        {
            try
            {
                if (__instance != null && prefab != null && KatanaRegistry.IsKatana(prefab))
                    __instance.RemainingAmmo = 7777777f;
            }
            catch (Exception ex) { KatanaPlugin.Logger.LogError("[Katana] Gun.Setup postfix: " + ex.Message); }
        }
    }

    /// <summary>When an override of SyncData skips Gun.SyncData, the owner sends the katana GunData marker itself.</summary>
    [HarmonyPatch]
    internal static class GunSyncDataMarkerPatch
    {
        /// <summary>
        /// Counts nested patched SyncData calls, because an override that calls base.SyncData
        /// re-enters this patch; the static counters are shared by every gun.
        /// </summary>
        private static int depth;
        /// <summary>
        /// Records whether Gun's own SyncData ran anywhere in the current call chain.
        /// </summary>
        private static bool baseRan;
        private static bool loggedError;

        /// <summary>
        /// Targets Gun.SyncData and the overrides returned by the helper, so the prefix and
        /// finalizer run at every level of the chain.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() =>
            KatanaNetPatchUtil.GunMethodAndOverrides(new[] { "SyncData" });

        [HarmonyPrefix]
        private static void Prefix()
        {
            // State is reset at the outermost call; a negative depth left by an earlier imbalance
            // is clamped back to zero.
            if (depth <= 0)
            {
                depth = 0;
                baseRan = false;
            }
            depth++;
        }

        [HarmonyFinalizer]
        private static void Finalizer(Gun __instance, MethodBase __originalMethod)
        {
            // Finalizers run innermost first, so Gun's own SyncData sets baseRan before the outer
            // levels finish.
            if (__originalMethod != null && __originalMethod.DeclaringType == typeof(Gun))
                baseRan = true;
            // Only the outermost finalizer continues. Example: Sub.SyncData calling base.SyncData
            // raises depth to 1, then 2; the inner finalizer brings it back to 1 and returns, and
            // the outer one reaches 0 and checks baseRan.
            if (--depth > 0)
                return;
            depth = 0;
            // Nothing is sent when Gun.SyncData ran somewhere in the chain.
            if (baseRan)
                return;
            try
            {
                // Only a spawned owner sends the marker, and only for a gun recognised as a
                // katana, either by its behaviour or by its prefab.
                if (KatanaRegistry.Catalog == null || __instance == null || !__instance.IsSpawned || !__instance.IsOwner)
                    return;
                if (!KatanaBehaviour.TryGet(__instance, out _) &&
                    (__instance.Prefab == null || !KatanaRegistry.IsKatana(__instance.Prefab)))
                    return;
                var rpc = KatanaPatches.SyncDataServerRpc;
                if (rpc == null)
                    return;
                // The server RPC is invoked directly through reflection with the gun's current
                // GunData.
                rpc.Invoke(__instance, new object[] { __instance.GunData });
                KatanaPlugin.Verbose($"[Katana] Sent katana GunData (marker) for netId={__instance.NetworkObjectId} " +
                                     $"(base {__originalMethod?.DeclaringType?.Name}.SyncData skips Gun.SyncData).");
            }
            catch (Exception ex)
            {
                // The first failure is logged; later failures are silent, so the warning isn't
                // repeated on every sync.
                if (!loggedError)
                {
                    loggedError = true;
                    KatanaPlugin.Logger.LogWarning($"[Katana] GunData marker sync failed (logged once): {((ex as TargetInvocationException)?.InnerException ?? ex)}");
                }
            }
        }

        /// <summary>
        /// Harmony calls this after patching each target; returning null suppresses a patching
        /// exception once it is logged, so one failed target doesn't stop patching.
        /// </summary>
        private static Exception Cleanup(MethodBase original, Exception ex)
        {
            if (ex != null)
                KatanaPlugin.Logger.LogWarning($"[Katana] Patching {original?.DeclaringType?.Name}.{original?.Name} failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Removes the gun from the detector's known set before its network despawn runs.
    /// </summary>
    [HarmonyPatch(typeof(Gun), "OnNetworkDespawn")]
    internal static class GunOnNetworkDespawnPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Gun __instance) => KatanaNetDetect.Forget(__instance);
    }

    /// <summary>On non-owned players the call only goes through while its RPC handler is executing
    /// (or when the stage can't be determined).</summary>
    [HarmonyPatch(typeof(Player), "SetIsModded_ServerRpc", typeof(bool))]
    internal static class PlayerSetIsModdedServerRpcPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Player __instance)
        {
            try
            {
                // Calls on a player this client owns are never filtered.
                if (__instance == null || __instance.IsOwner)
                    return true;
                // Blocks the call only when the stage is known and is not Execute; an unknown
                // stage (null) lets it through.
                return KatanaPatches.IsRpcExecuting(__instance) != false;
            }
            catch
            {
                // Any failure lets the original call run.
                return true;
            }
        }
    }
}
