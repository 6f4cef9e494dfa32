using BepInEx.Configuration;
using HarmonyLib;
using Pigeon.Movement;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KatanaMod
{
	// Katana upgrade: every kill by the owning player adds a stack that wears off over time. While
	// stacks remain, the wielder regenerates health; the rate comes from the regen stat, the
	// wielder's max health and the stack count. The stack count is shown on the player's HUD.
	// Own player only: nothing is synced.
	internal static class KatanaMuramasa
	{
		const int UpgradeId = 940324;

		/// <summary>Accumulated healing is applied at most this often (seconds).</summary>
		const float HealStep = 1f / 30f;

		static readonly object DisplayId = new();
		static readonly Color DisplayColor = new(1f, 0.36f, 0.42f, 1f);
		static string DisplayName => KatanaLoc.Ru ? "Регенерация" : "Regeneration";

		/// <summary>
		/// Tracking belongs to one gun at a time; a kill or tick from any other gun resets the
		/// stacks before it is tracked.
		/// </summary>
		static Gun gunRef;
		static int stacks;
		static float nextDrop;
		static float healAcc;
		static float healClock;
		/// <summary>Whose HUD the stack-display icon was put on.</summary>
		static Player shownOn;
		/// <summary>
		/// Stack count last pushed to the HUD; zero means no icon is up. Compared with stacks to
		/// skip redundant HUD updates.
		/// </summary>
		static int shown;

		/// <summary>
		/// One delegate per gun, kept so the exact same instance can be unsubscribed before
		/// resubscribing.
		/// </summary>
		static readonly Dictionary<Gun, KillCallback> hooks = new();
		static bool loggedKill, loggedTick, loggedHud, loggedHook;
		static float nextRehook;

		public static int Stacks => stacks;

		static KatanaStats StatsOf(Gun gun)
		{
			if (gun != null && KatanaBehaviour.TryGet(gun, out var k) && k != null) return k.Stats;
			return null;
		}

		static bool Enabled(KatanaStats s) => s != null && s.muramasa > 0 && s.muramasaRegen > 0f && !float.IsNaN(s.muramasaRegen);

		/// <summary>Subscribe to OnKillTarget of an owned katana (idempotent; re-checked every two
		/// seconds). The callback hands the kill to <see cref="OnTargetKilled"/>.</summary>
		public static void Hook(Gun gun)
		{
			try
			{
				if (gun == null || !gun.IsOwner) return;
				// Re-check often but cheaply: the game can reassign OnKillTarget after the wrap.
				if (hooks.TryGetValue(gun, out var bound) && Time.unscaledTime < nextRehook) return;
				nextRehook = Time.unscaledTime + 2f;
				if (bound == null)
				{
					// Captures gun so the kill report knows which katana scored; the data is
					// passed by in, so it is not copied into the lambda.
					bound = (in KillCallbackData data) => OnKillTarget(gun, data);
					hooks[gun] = bound;
					// Pruning only when a new gun is added keeps the scan off the per-tick path.
					PruneHooks();
				}
				// Removing first keeps the subscription single: the pair is a no-op duplicate-wise
				// if it was still attached, and re-attaches if it was dropped.
				gun.OnKillTarget -= bound;
				gun.OnKillTarget += bound;
			}
			catch (Exception e) { LogOnce(ref loggedHook, "kill hook", e); }
		}

		static void PruneHooks()
		{
			List<Gun> dead = null;
			// The Unity null check catches destroyed guns whose keys still sit in the map.
			foreach (var kv in hooks) if (kv.Key == null) (dead ??= new List<Gun>()).Add(kv.Key);
			if (dead != null) foreach (var d in dead) hooks.Remove(d);
		}

		static void OnKillTarget(Gun gun, in KillCallbackData data)
		{
			try
			{
				OnTargetKilled(gun, data.target);
			}
			catch (Exception e) { LogOnce(ref loggedKill, "kill callback", e); }
		}

		// The same death can be reported more than once (several hit parts of one enemy), so kills
		// are keyed by the enemy's brain where there is one and ignored within a short window.
		const float DedupWindow = 0.6f;
		static readonly Dictionary<object, float> recent = new();
		static readonly List<object> pruneBuf = new();

		/// <summary>Route a kill report: dedup per enemy, then stack.</summary>
		public static void OnTargetKilled(Gun gun, ITarget t)
		{
			try
			{
				// Player kills never grant stacks.
				if (t == null || t is Player) return;
				object key = t;
				try
				{
					// Hit parts of one enemy share a brain, so keying by brain collapses their
					// reports into one kill; a part without one keys by itself.
					if (t is EnemyPart part && part.Brain != null) key = part.Brain;
				}
				catch { key = t; }
				float now = Time.time;
				if (recent.TryGetValue(key, out float last) && now - last < DedupWindow) return;
				// Stale entries are only swept once the map passes 48 keys; below that they just
				// get overwritten.
				if (recent.Count > 48)
				{
					pruneBuf.Clear();
					foreach (var kv in recent) if (now - kv.Value >= DedupWindow) pruneBuf.Add(kv.Key);
					foreach (var k in pruneBuf) recent.Remove(k);
				}
				recent[key] = now;
				OnKill(gun);
			}
			catch (Exception e) { LogOnce(ref loggedKill, "kill", e); }
		}

		public static void OnKill(Gun gun)
		{
			try
			{
				if (gun == null || !gun.IsOwner) return;
				var s = StatsOf(gun);
				if (!Enabled(s)) return;
				// Switching katanas starts the count from zero on the new gun rather than carrying
				// stacks over.
				if (gun != gunRef) { Reset(); gunRef = gun; }
				stacks = KatanaMuramasaLogic.AddKill(stacks);
				nextDrop = KatanaMuramasaLogic.NextDropAfterKill(Time.time);
				Show(gun.Player);
			}
			catch (Exception e) { LogOnce(ref loggedKill, "kill stack", e); }
		}

		/// <summary>Per tick: drop tracking when the wielder stopped holding the katana,
		/// run the wear-off, drip the heal, keep the HUD marker current.</summary>
		public static void Tick(Gun gun, Player player, KatanaStats s, float dt)
		{
			// Hooking runs before the early return so a katana with no stacks yet still gets its
			// kill subscription.
			if (Enabled(s)) Hook(gun);
			// Nothing to decay, heal or hide, so the common idle case costs only this check.
			if (stacks <= 0 && shown <= 0) return;
			try
			{
				// The cast compares references without Unity's overloaded equality; any mismatch,
				// missing player or disabled upgrade drops the stacks.
				if ((object)gun != gunRef || player == null || !Enabled(s)) { Clear(gunRef); return; }
				float now = Time.time;
				stacks = KatanaMuramasaLogic.Decay(stacks, ref nextDrop, now);
				if (stacks <= 0) { Clear(gun); return; }
				if (player.IsAlive && player.Health < player.MaxHealth && player.MaxHealth > 0f)
				{
					// Healing accrues every tick but is paid out in chunks; for example at 60 fps
					// two ticks of about 0.0167 s reach the 1/30 s step and their sum is healed at
					// once.
					healAcc += KatanaMuramasaLogic.HealPerSecond(s.muramasaRegen, player.MaxHealth, stacks) * Mathf.Max(0f, dt);
					healClock += dt;
					if (healClock >= HealStep && healAcc > 0f)
					{
						float chunk = healAcc;
						healAcc = 0f;
						healClock = 0f;
						player.Heal(chunk, gun);
					}
				}
				else
				{
					// The accumulator is cleared while dead or at full health so no banked healing
					// lands later in one burst.
					healAcc = 0f;
					healClock = 0f;
				}
				Show(player);
			}
			catch (Exception e) { LogOnce(ref loggedTick, "regen tick", e); Reset(); }
		}

		/// <summary>Drop the stacks and the HUD marker, unless a different gun than the tracked
		/// one asks.</summary>
		public static void Clear(Gun gun)
		{
			// A stale or foreign gun cannot wipe stacks owned by the tracked one; a null gun or no
			// tracked gun always resets.
			if (gun != null && gunRef != null && gun != gunRef) return;
			Reset();
		}

		static void Reset()
		{
			stacks = 0;
			healAcc = healClock = 0f;
			gunRef = null;
			Hide();
		}

		static void Show(Player player)
		{
			try
			{
				if (player == null) return;
				// The icon lives on one player's HUD, so it is taken off the old one before being
				// shown on another.
				if (shownOn != null && shownOn != player) Hide(); // remount the icon on the current HUD
				if (shown == stacks && shownOn == player) return;
				if (stacks <= 0) { Hide(); return; }
				player.UpdateStackDisplay(DisplayId, DisplayName, KatanaUpgradeIcons.Get(UpgradeId), DisplayColor, stacks);
				shownOn = player;
				shown = stacks;
			}
			catch (Exception e) { LogOnce(ref loggedHud, "stack display", e); }
		}

		static void Hide()
		{
			// State is cleared before the remove call so a throwing RemoveStackDisplay still
			// leaves the marker counted as hidden.
			var was = shownOn;
			shownOn = null;
			shown = 0;
			try { if (was != null) was.RemoveStackDisplay(DisplayId); }
			catch (Exception e) { LogOnce(ref loggedHud, "stack display remove", e); }
		}

		static void LogOnce(ref bool flag, string where, Exception ex)
		{
			if (flag) return;
			flag = true;
			KatanaPlugin.Logger?.LogError($"[KatanaMuramasa] {where} failed (further errors suppressed): {ex}");
		}
	}
}
