using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace KatanaMod
{
	// Multiplayer swing sync. The owner announces each swing twice: as a named swing message that
	// carries the move, and through the game's own shot-fired observer event (the legacy path).
	// Observers pair the two so every remote swing plays once: a legacy event right after a named
	// one is swallowed, and a legacy event whose named twin never arrives plays the swing itself.

	/// <summary>
	/// Client-side multiplayer helpers for katana swings: sending, pairing the two remote signals,
	/// and playing the remote swing effects.
	/// </summary>
	internal static class KatanaNetSync
	{
		static bool resolved;
		static MethodInfo invokeEventOnObservers;
		static object[] shotFiredArgs;

		/// <summary>
		/// Starts negative so the first send is never throttled.
		/// </summary>
		static float lastSendTime = -1f;
		static Gun lastGun;
		const float MinInterval = 0.08f;

		static bool loggedResolve, loggedSend, loggedRemote;

		static ConfigEntry<bool> teammateWavesCfg;
		static bool teammateWavesBound;

		internal static bool ShowTeammateWaves
		{
			get
			{
				if (!teammateWavesBound)
				{
					try
					{
						var plugin = KatanaPlugin.Instance;
						if (plugin != null)
						{
							// Set before Bind so a throwing Bind is not retried every read.
							teammateWavesBound = true;
							teammateWavesCfg = plugin.Config.Bind("Visuals", "ShowTeammateWaves", true,
								"Show the Slash Wave sword waves thrown by other players (visual only; needs the same mod version on both sides).");
						}
					}
					catch
					{
						teammateWavesBound = true; // no config object this time; fall back to on
					}
				}
				// Without a config entry the waves default to shown.
				return teammateWavesCfg == null || teammateWavesCfg.Value;
			}
		}

		// ---------------------------------------------------------------- sending

		public static void SendSwing(Gun gun)
		{
			SendSwing(gun, -1);
		}

		public static void SendSwing(Gun gun, int move)
		{
			try
			{
				// The plain null check comes first; the Unity cast then also rejects destroyed
				// guns.
				if (gun == null || (UnityEngine.Object)gun == null) return;
				if (KatanaPlugin.SyncSwingsToOthers != null && !KatanaPlugin.SyncSwingsToOthers.Value) return;
				if (!gun.IsSpawned || !gun.IsOwner) return;
				var netObj = gun.NetworkObject;
				// Both checks are needed: the network object must exist and be spawned before an
				// observer event can be sent.
				if ((UnityEngine.Object)netObj == null || !netObj.IsSpawned) return;
				var nm = gun.NetworkManager;
				if ((UnityEngine.Object)nm == null || !nm.IsListening) return;

				float now = Time.unscaledTime;
				// Repeated sends from the same gun are throttled; move 3 is never throttled.
				bool throttled = move != 3 && gun == lastGun
					&& now - lastSendTime >= 0f && now - lastSendTime < MinInterval;
				if (throttled) return;
				// Throttle is checked before reflection so rapid repeats never touch it; if
				// binding failed no message is sent at all.
				if (!Resolve()) return;

				// Recorded only after both checks pass, so a rejected send does not push back the
				// next allowed one.
				lastGun = gun;
				lastSendTime = now;
				// 1. The named swing message carrying the move.
				KatanaNetDetect.SendSwingMessage(gun, move);
				// 2. The game's shot-fired event to observers (legacy path).
				invokeEventOnObservers.Invoke(gun, shotFiredArgs);
			}
			catch (Exception e)
			{
				if (!loggedSend)
				{
					loggedSend = true;
					// Reflection wraps the real error in TargetInvocationException; the inner one
					// is logged when present.
					var ex = e is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e;
					KatanaPlugin.Logger.LogWarning($"[Katana] SendSwing failed (logged once): {ex}");
				}
			}
		}

		// ---------------------------------------------------------------- remote side

		sealed class RemoteState
		{
			/// <summary>
			/// Arrival times of legacy events still waiting for their named twin.
			/// </summary>
			public readonly Queue<float> legacyPending = new Queue<float>();
			/// <summary>
			/// Arrival times of named swings whose legacy twin has not arrived yet.
			/// </summary>
			public readonly Queue<float> namedPlayed = new Queue<float>();
		}

		/// <summary>Per-remote-gun correlation of the two parallel signals.</summary>
		static readonly Dictionary<Gun, RemoteState> remote = new Dictionary<Gun, RemoteState>();
		static readonly List<Gun> scratchGuns = new List<Gun>();

		/// <summary>
		/// How long a legacy event waits for its named twin before it plays the swing itself.
		/// </summary>
		const float LegacyWait = 0.12f;

		/// <summary>
		/// A named swing played this recently means a legacy event arriving now is its duplicate
		/// and is swallowed.
		/// </summary>
		const float SwallowWindow = 0.25f;

		internal static void OnNamedSwing(Gun gun, KatanaBehaviour k, int move)
		{
			if (gun == null || k == null) return;
			float now = Time.unscaledTime;
			var state = StateOf(gun);

			// Each named message pairs with at most one waiting legacy event, oldest first.
			if (state.legacyPending.Count > 0)
			{
				// The legacy event of this swing already arrived and waits: consume it.
				state.legacyPending.Dequeue();
			}
			else
			{
				// Drop old entries, then record this swing so its legacy twin gets swallowed.
				while (state.namedPlayed.Count > 0 && now - state.namedPlayed.Peek() > SwallowWindow)
					state.namedPlayed.Dequeue();
				// The timestamp is what the legacy side checks against the swallow window.
				state.namedPlayed.Enqueue(now);
			}

			PlayRemote(gun, k, move);
		}

		internal static void OnLegacySwing(Gun gun, KatanaBehaviour k)
		{
			if (gun == null || k == null) return;
			float now = Time.unscaledTime;
			var state = StateOf(gun);

			// A named swing played this recently is the same swing: swallow.
			while (state.namedPlayed.Count > 0 && now - state.namedPlayed.Peek() > SwallowWindow)
				state.namedPlayed.Dequeue();
			// Only one named entry is used per legacy event, so two quick swings still pair one to
			// one.
			if (state.namedPlayed.Count > 0) { state.namedPlayed.Dequeue(); return; }

			// Named message still expected: wait briefly for the pairing.
			state.legacyPending.Enqueue(now);
		}

		/// <summary>
		/// Per-frame flush: an unpaired legacy event whose named twin never arrives is still a
		/// swing - play it so the remote katana swings anyway.
		/// </summary>
		internal static void TickRemote()
		{
			if (remote.Count == 0) return;
			float now = Time.unscaledTime;
			scratchGuns.Clear();
			foreach (var kv in remote)
			{
				var gun = kv.Key;
				var state = kv.Value;
				// Destroyed guns are removed; their pending swings are dropped, not played.
				if (gun == null) { scratchGuns.Add(gun); continue; }
				// A legacy event waiting at least 0.12 s plays as a swing with no move, so only
				// the default effects run.
				while (state.legacyPending.Count > 0 && now - state.legacyPending.Peek() >= LegacyWait)
				{
					state.legacyPending.Dequeue();
					if (KatanaBehaviour.TryGet(gun, out var k)) PlayRemote(gun, k, -1);
				}
				while (state.namedPlayed.Count > 0 && now - state.namedPlayed.Peek() > SwallowWindow)
					state.namedPlayed.Dequeue();
				// Guns with nothing pending are dropped so the map does not grow with every remote
				// katana ever seen.
				if (state.legacyPending.Count == 0 && state.namedPlayed.Count == 0) scratchGuns.Add(gun);
			}
			// Removal is deferred to a buffer because the dictionary cannot change while being
			// enumerated.
			for (int i = 0; i < scratchGuns.Count; i++) remote.Remove(scratchGuns[i]);
		}

		internal static void ClearRemote()
		{
			remote.Clear();
		}

		static RemoteState StateOf(Gun gun)
		{
			if (!remote.TryGetValue(gun, out var state))
			{
				state = new RemoteState();
				remote[gun] = state;
			}
			return state;
		}

		/// <summary>Swing effects for a remote swing: handler animation, plus whoosh/dash sound per move.</summary>
		static void PlayRemote(Gun gun, KatanaBehaviour k, int move)
		{
			try
			{
				k.OnRemoteSwing(move);
				// Moves up to 3 and move 6 play the whoosh; move 3 also plays the dash sound.
				if (move <= 3 || move == 6)
					KatanaNetPatchUtil.PlayRemoteWhoosh(gun);
				if (move == 3)
					KatanaNetPatchUtil.PlayRemoteDash(gun);
			}
			catch (Exception e)
			{
				if (!loggedRemote)
				{
					loggedRemote = true;
					KatanaPlugin.Logger.LogWarning($"[Katana] Remote swing failed (logged once): {e}");
				}
			}
		}

		// ---------------------------------------------------------------- reflection bind

		static bool Resolve()
		{
			// Binding is tried only once; a failure disables sending for the rest of the session.
			if (resolved) return invokeEventOnObservers != null;
			resolved = true;
			try
			{
				var enumType = typeof(Gun).GetNestedType("EventID", BindingFlags.Public | BindingFlags.NonPublic);
				if (enumType == null || !enumType.IsEnum) throw new MissingMemberException("Gun.EventID enum not found");

				// Falls back to the enum's zero value when no member of that name exists.
				object onShotFired = Enum.IsDefined(enumType, "OnShotFired")
					? Enum.Parse(enumType, "OnShotFired")
					: Enum.ToObject(enumType, 0);

				var inv = typeof(Gun).GetMethod("InvokeEventOnObservers",
					BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
					new[] { enumType }, null);
				if (inv == null) throw new MissingMethodException("Gun.InvokeEventOnObservers(EventID) not found");

				// The argument array is built once and reused on every invoke.
				shotFiredArgs = new object[] { onShotFired };
				invokeEventOnObservers = inv;
				KatanaPlugin.Verbose("[Katana] NetSync: resolved Gun.InvokeEventOnObservers(EventID.OnShotFired).");
				return true;
			}
			catch (Exception e)
			{
				if (!loggedResolve)
				{
					loggedResolve = true;
					KatanaPlugin.Logger.LogWarning("[Katana] Swing sync disabled, reflection failed: " + e.Message);
				}
				invokeEventOnObservers = null;
				return false;
			}
		}
	}
}
