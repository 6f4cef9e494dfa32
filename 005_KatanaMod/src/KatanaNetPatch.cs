using AK.Wwise;
using HarmonyLib;
using Pigeon;
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Netcode;

namespace KatanaMod
{
	// Harmony patches on Gun and every subclass override of the patched methods: the observer
	// shot-fired and start/stop-firing handlers, and the inspect animation.

	// ---------------------------------------------------------------- observer sync

	[HarmonyPatch]
	static class KatanaObserverShotPatch
	{
		static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
		{
			return KatanaNetPatchUtil.GunMethodAndOverrides("Event_OnShotFired");
		}

		/// KatanaNetSync.OnLegacySwing pairs the event with a named swing message when one arrived
		/// (swallowing the duplicate) and otherwise plays the swing itself after a short wait.
		[HarmonyPrefix]
		static bool Prefix(Gun __instance)
		{
			// Non-katana guns, or a run before the catalog exists, keep the stock behaviour.
			if (KatanaRegistry.Catalog == null || !KatanaBehaviour.TryGet(__instance, out var k)) return true;
			// Katana guns never run the stock handler.
			try { KatanaNetSync.OnLegacySwing(__instance, k); }
			catch (Exception e)
			{
				if (!loggedError) { loggedError = true; KatanaPlugin.Logger.LogWarning($"[Katana] Remote swing failed (logged once): {e}"); }
			}
			// Returning false skips the stock handler even when pairing threw.
			return false;
		}

		static bool loggedError;

		static Exception Cleanup(MethodBase original, Exception ex)
		{
			if (ex != null)
				KatanaPlugin.Logger.LogWarning($"[Katana] Patching {original?.DeclaringType?.Name}.{original?.Name} failed: {ex.Message}");
			// Returning null swallows a patch failure so one bad target does not stop the others
			// from patching.
			return null;
		}
	}

	/// <summary>
	/// Suppresses the stock start/stop-firing handlers (Gun.Event_OnStartFiring /
	/// Event_OnStopFiring) on katana guns. Suppress-only, no forwarding.
	/// </summary>
	[HarmonyPatch]
	static class KatanaObserverFiringPatch
	{
		static IEnumerable<MethodBase> TargetMethods()
		{
			return KatanaNetPatchUtil.GunMethodAndOverrides("Event_OnStartFiring", "Event_OnStopFiring");
		}

		[HarmonyPrefix]
		static bool Prefix(Gun __instance)
		{
			// False skips the stock handler; katanas with a loaded catalog never run it.
			return !(KatanaRegistry.Catalog != null && KatanaBehaviour.TryGet(__instance, out _));
		}

		static Exception Cleanup(MethodBase original, Exception ex)
		{
			if (ex != null)
				KatanaPlugin.Logger.LogWarning($"[Katana] Patching {original?.DeclaringType?.Name}.{original?.Name} failed: {ex.Message}");
			return null;
		}
	}

	/// <summary>
	/// Inspect on a katana: for the owner, with the InspectAnimation option on, the katana handler
	/// plays its own inspect and the stock inspect animation is skipped. Otherwise the stock one runs.
	/// </summary>
	[HarmonyPatch]
	static class KatanaInspectPatch
	{
		static bool loggedError;

		static IEnumerable<MethodBase> TargetMethods()
		{
			return KatanaNetPatchUtil.GunMethodAndOverrides("PlayInspectAnimation");
		}

		[HarmonyPrefix]
		static bool Prefix(Gun __instance)
		{
			if (KatanaRegistry.Catalog == null || !KatanaBehaviour.TryGet(__instance, out var k)) return true;
			// Non-owners, or the option missing or off, fall through to the stock animation.
			if (!__instance.IsOwner || KatanaPlugin.InspectAnimation == null || !KatanaPlugin.InspectAnimation.Value) return true;
			try { k.OnInspectRequested(); }
			catch (Exception e)
			{
				if (!loggedError) { loggedError = true; KatanaPlugin.Logger.LogWarning($"[Katana] Inspect failed (logged once): {e}"); }
			}
			// The stock animation is skipped even if the katana's own inspect threw.
			return false;
		}

		static Exception Cleanup(MethodBase original, Exception ex)
		{
			if (ex != null)
				KatanaPlugin.Logger.LogWarning($"[Katana] Patching {original?.DeclaringType?.Name}.{original?.Name} failed: {ex.Message}");
			return null;
		}
	}

	// ---------------------------------------------------------------- game-code-match patches

	static class KatanaNetPatchUtil
	{
		/// <summary>
		/// DeclaredOnly makes each type return just its own override, so an inherited method is
		/// never listed twice.
		/// </summary>
		const BindingFlags AnyInstanceDeclared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		/// <summary>
		/// Patch targets: the named parameterless Gun methods plus every subclass's own override,
		/// found by scanning Gun's assembly. A type that fails to scan is skipped.
		/// </summary>
		internal static IEnumerable<MethodBase> GunMethodAndOverrides(params string[] names)
		{
			var result = new List<MethodBase>();
			foreach (var name in names)
			{
				// Only the parameterless overload is matched.
				var m = typeof(Gun).GetMethod(name, AnyInstanceDeclared, null, Type.EmptyTypes, null);
				if (m != null) result.Add(m);
				else KatanaPlugin.Logger.LogWarning($"[Katana] Gun.{name}() not found; its katana patch is inactive.");
			}
			try
			{
				var types = AccessTools.GetTypesFromAssembly(typeof(Gun).Assembly);
				foreach (var t in types)
				{
					try
					{
						// Gun itself was handled above; open generics cannot be patched, and
						// non-Gun types are skipped.
						if (t == null || t == typeof(Gun) || t.ContainsGenericParameters || !typeof(Gun).IsAssignableFrom(t)) continue;
						foreach (var name in names)
						{
							var m = t.GetMethod(name, AnyInstanceDeclared, null, Type.EmptyTypes, null);
							// Abstract declarations have no body to patch.
							if (m == null || m.IsAbstract || m.ContainsGenericParameters) continue;
							result.Add(m);
							KatanaPlugin.Verbose($"[Katana] Also patching override {t.Name}.{name}().");
						}
					}
					catch { /* a single concrete type may not support member scans */ }
				}
			}
			catch (Exception e)
			{
				KatanaPlugin.Logger.LogWarning("[Katana] Could not scan Gun subclasses: " + e.Message);
			}
			return result;
		}

		/// <summary>The remote wind-up whoosh: the katana handler's FireSound at the holder's position,
		/// positioned (not follow) so it stays pinned while the holder keeps moving.</summary>
		static AccessTools.FieldRef<Throwable, Event> fireSoundRef;
		static bool fireSoundRefFailed;

		internal static void PlayRemoteWhoosh(Gun gun)
		{
			try
			{
				var player = gun.Player;
				if (player == null) return;
				var gear = player.Gear;
				// The katana is taken from gear slot 4; players with fewer slots get no whoosh.
				if (gear == null || gear.Length <= 4) return;
				if (!(gear[4] is Throwable katana) || katana == null) return;
				if (fireSoundRef == null)
				{
					// After a failed accessor build, the game sound is never tried again.
					if (fireSoundRefFailed) return;
					try { fireSoundRef = AccessTools.FieldRefAccess<Throwable, Event>("fireSound"); }
					catch (Exception e) { fireSoundRefFailed = true; KatanaPlugin.Logger.LogWarning("[Katana] Throwable.fireSound accessor failed: " + e.Message); return; }
				}
				var e2 = fireSoundRef(katana);
				if (e2 != null && e2.IsValid())
					KatanaAudio.PlayAt(e2, gun.transform.position, true);
				// Plus the katana's custom swing sound at the same position, if there is one.
				KatanaCustomSound.RemoteSwing(gun.transform.position);
			}
			catch (Exception e3)
			{
				if (!loggedWhoosh) { loggedWhoosh = true; KatanaPlugin.Logger.LogWarning($"[Katana] Remote whoosh failed (logged once): {e3.Message}"); }
			}
		}

		static bool loggedWhoosh;

		/// <summary>The remote dash cue: the game's air-dash sound, following the remote player.</summary>
		internal static void PlayRemoteDash(Gun gun)
		{
			try
			{
				var player = gun != null ? gun.Player : null;
				if (player == null) return;
				var g = Global.Instance;
				var sound = g != null ? g.PlayerAirDashSound : null;
				if (sound != null && sound.IsValid())
					KatanaAudio.PlayFollow(sound, player.transform, true, 1f);
			}
			catch (Exception e)
			{
				if (!loggedDash) { loggedDash = true; KatanaPlugin.Logger.LogWarning($"[Katana] Remote dash sound failed (logged once): {e.Message}"); }
			}
		}

		static bool loggedDash;
	}
}
