/*
 * Harmony patch that adds a postfix to each concrete implementation of IBullet.Initialize found in
 * IBullet's own assembly, plus SpikeProjectile.Initialize. The postfix hands each newly
 * initialized projectile to KatanaParry.Register. TargetMethods uses interface maps to find the
 * method that implements Initialize for each type, so explicit implementations are found too. A
 * HashSet drops duplicates, for example when subclasses inherit the same implementation or
 * SpikeProjectile's method was already found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Action = System.Action;
using AK.Wwise;

namespace KatanaMod
{
    [HarmonyPatch]
    internal static class KatanaParryRegisterPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var set = new HashSet<MethodBase>();
            try
            {
                Type iface = typeof(IBullet);
                MethodInfo initIface = iface.GetMethod("Initialize");

                foreach (Type t in AccessTools.GetTypesFromAssembly(iface.Assembly))
                {
                    // Failures on one type are swallowed so that scanning continues with the
                    // remaining types.
                    try
                    {
                        if (t == null || t.IsInterface || t.IsAbstract) continue;
                        if (!iface.IsAssignableFrom(t)) continue;
                        InterfaceMapping map = t.GetInterfaceMap(iface);
                        for (int i = 0; i < map.InterfaceMethods.Length; i++)
                        {
                            // Matches slots by the interface's declared Initialize, then takes the
                            // implementing method at the same index.
                            if (map.InterfaceMethods[i] != initIface) continue;
                            MethodInfo impl = map.TargetMethods[i];
                            if (impl == null || impl.IsAbstract) continue;
                            if (impl.GetMethodBody() == null) continue; // skip methods without a body
                            set.Add(impl);
                        }
                    }
                    catch { }
                }

                // SpikeProjectile's own `Initialize` is added explicitly.
                var spikeInit = AccessTools.Method(typeof(SpikeProjectile), "Initialize");
                if (spikeInit != null) set.Add(spikeInit);
            }
            catch (Exception e) { KatanaPlugin.Logger?.LogWarning("[Katana] Deflect: projectile hook lookup failed: " + e.Message); }
            // The count is logged after duplicates are removed.
            KatanaPlugin.Logger?.LogInfo("[Katana] Deflect: hooking " + set.Count + " projectile initialiser(s).");
            return set;
        }

        /// <summary>
        /// Runs after the original Initialize returns, with __instance being the projectile object.
        /// </summary>
        private static void Postfix(object __instance) { KatanaParry.Register(__instance); }
    }
}
