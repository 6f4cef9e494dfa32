/*
 * Keeps a per-session set of network object ids that belong to katana guns and keeps each peer's
 * copy in step with Netcode named messages, alongside relaying swing and wave events. Update runs
 * every frame on a hidden runner object. It notices when the session starts and stops, registers
 * the message handlers again whenever the CustomMessagingManager instance changes, flushes queued
 * waves, runs scheduled pushes and queries, and every half second runs a self-heal tick. The
 * server learns ids from its own spawns and from owner announcements and rebroadcasts them;
 * clients learn ids from the server and attach the katana behaviour to spawned guns they do not
 * own. The shared `known` dictionary loses an entry when its gun despawns, when a gun once seen
 * spawned is gone, or when an id has never matched a spawned object for 30 seconds.
 */
using System;
using System.Collections.Generic;
using Pigeon.Movement;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace KatanaMod
{
    // Tracks katana guns on the network by their NetworkObject ids and keeps every peer's set in step
    // through named messages:
    //
    //   * Owner-side announce: a client that owns a spawned katana sends { netId, ownerClientId, gearSlot }
    //     to the server.
    //   * Server relay: the server records the id, broadcasts it to the other clients and answers
    //     joiners (and their queries) with the current set.
    //   * Server-side detection: guns spawned on the server are recorded directly.
    //   * Clients attach on announcements, on spawn, or via a periodic self-heal scan of the players' gear
    //     while a gun is still unattached.
    //   * Swings and waves are sent owner -> server -> everyone else.
    internal static class KatanaNetDetect
    {
        internal const string MsgEquip = "katana.equip";
        internal const string MsgQuery = "katana.query";
        internal const string MsgSwing = "katana.swing";
        internal const string MsgWave = "katana.wave";

        /// <summary>
        /// PushAllTo splits the known set into messages of at most this many entries; for example
        /// 100 spawned ids go out as 48, 48 and 4.
        /// </summary>
        private const int MaxPerMessage = 48;
        private const int MaxAccepted = 256;
        /// <summary>
        /// Tick runs at most once per this many seconds of unscaled time, while scheduled pushes
        /// and queries are checked every frame.
        /// </summary>
        private const float TickInterval = 0.5f;
        /// <summary>
        /// The gear scan inside Tick runs at most every 2 seconds, less often than the id self-heal
        /// pass.
        /// </summary>
        private const float ScanInterval = 2f;
        /// <summary>
        /// An id that has never matched a spawned object is dropped this many seconds after it was
        /// first recorded; for example since=100 is removed on the first tick after 130.
        /// </summary>
        private const float UnseenExpiry = 30f;

        /// <summary>
        /// Per-id record: owner client, time first recorded, whether the gun was ever found spawned
        /// locally, and its gear slot.
        /// </summary>
        private sealed class Entry
        {
            public ulong owner;
            public float since;
            public bool seenSpawned;
            /// <summary>
            /// -1 means unknown; Remember only overwrites with a non-negative slot, so a later
            /// report without a slot keeps the earlier one.
            /// </summary>
            public int slot = -1;
        }

        /// <summary>
        /// Keyed by NetworkObjectId and shared by every detection path, the message handlers and
        /// Tick; ResetSession clears it when the network stops.
        /// </summary>
        private static readonly Dictionary<ulong, Entry> known = new Dictionary<ulong, Entry>();
        /// <summary>
        /// Reused buffer: Tick collects ids to remove here and deletes them after the foreach ends,
        /// because removing from `known` while enumerating it would throw; PushAllTo reuses it for
        /// its snapshot.
        /// </summary>
        private static readonly List<ulong> scratchIds = new List<ulong>();
        /// <summary>
        /// Pairs of (client id, due time) for the repeated pushes that the server schedules after a
        /// client connects.
        /// </summary>
        private static readonly List<KeyValuePair<ulong, float>> pendingPushes = new List<KeyValuePair<ulong, float>>();
        /// <summary>
        /// Due times for the client's repeated queries to the server; each one sends at most one
        /// query.
        /// </summary>
        private static readonly List<float> pendingQueries = new List<float>();

        /// <summary>
        /// Manager that currently has OnClientConnected attached, kept so the callback can be
        /// detached when a different manager appears.
        /// </summary>
        private static NetworkManager hookedNm;
        /// <summary>
        /// Messaging manager that currently holds the four handlers; EnsureHooks registers again
        /// whenever the live instance differs by reference.
        /// </summary>
        private static CustomMessagingManager hookedCmm;
        /// <summary>
        /// Edge flag so ResetSession runs once on the change from listening to stopped, not on
        /// every idle frame.
        /// </summary>
        private static bool wasListening;
        private static float nextTick;
        private static float nextScan;
        private static GameObject runnerGo;
        private static bool loggedError;
        private static bool loggedSwingSend;

        // Wave relay: directions fired from the same origin, roll, move and element in one frame are
        // batched under one wave header, up to MaxWaveFan directions, and flushed at the end of the frame.
        private static readonly List<Vector3> waveDirs = new List<Vector3>(MaxWaveFan);
        /// <summary>
        /// Gun the pending wave batch belongs to; FlushWaves sets it back to null.
        /// </summary>
        private static Gun waveGun;
        /// <summary>
        /// Header shared by every direction in the current batch; only the first direction's speed
        /// and range are kept.
        /// </summary>
        private static WavePacket wavePending;
        private static bool loggedWaveSend;
        private static bool loggedWaveRecv;

        /// <summary>
        /// Written as a raw byte right after the gun id; receivers drop any message whose byte
        /// IsKnownWaveFormat rejects.
        /// </summary>
        private const byte WaveFormat = 1;
        private const int MaxWaveFan = 8;

        /// <summary>
        /// True only while the live manager's CustomMessagingManager is the exact instance
        /// EnsureHooks registered on; after ResetSession sets hookedCmm to null it stays false
        /// until hooks are registered again.
        /// </summary>
        internal static bool HandlersRegistered(NetworkManager nm)
        {
            return nm != null && nm.CustomMessagingManager != null && nm.CustomMessagingManager == hookedCmm;
        }

        // Hosts the periodic tick from a MonoBehaviour's Update.
        internal static void EnsureRunner()
        {
            // Idempotent: once the runner object exists every later call returns at once, so the
            // many callers can invoke it freely.
            try
            {
                if (runnerGo != null) return;
                runnerGo = new GameObject("[Katana] net detect");
                // Kept across scene loads and hidden from the hierarchy and from saving, so the
                // tick keeps running through level changes.
                UnityEngine.Object.DontDestroyOnLoad(runnerGo);
                runnerGo.hideFlags = HideFlags.HideAndDontSave;
                runnerGo.AddComponent<KatanaNetDetectRunner>();
            }
            catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] Net detect runner failed: " + e.Message); }
        }

        /// <summary>
        /// Order per frame: handle start or stop, make sure hooks are in place, send the queued
        /// waves, tick audio and remote sync, run due schedules, then the throttled Tick.
        /// </summary>
        internal static void Update()
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening)
                {
                    // Only the change from listening to stopped clears session state; later idle
                    // frames just return.
                    if (wasListening)
                    {
                        KatanaPlugin.Verbose("[Katana] NetDetect: network stopped; clearing katana ids.");
                        ResetSession();
                    }
                    wasListening = false;
                    return;
                }
                wasListening = true;
                // When nothing has changed this costs two reference comparisons, so calling it
                // every frame picks up a new manager or messaging instance promptly.
                EnsureHooks(nm);
                FlushWaves();          // sends the waves queued during this frame

                KatanaAudio.Tick();
                KatanaNetSync.TickRemote();

                // Unscaled time keeps the schedules and expiry independent of Time.timeScale and
                // pauses.
                float now = Time.unscaledTime;
                ProcessScheduled(nm, now);
                // Example: at now=10.2 with nextTick=10.5 it returns; at 10.5 Tick runs and
                // nextTick becomes 11.0.
                if (now < nextTick) return;
                nextTick = now + TickInterval;
                Tick(nm, now);
            }
            catch (Exception e)
            {
                // The flag is never reset, so only the first failure of the process is logged and
                // later ones are silent.
                if (!loggedError)
                {
                    loggedError = true;
                    KatanaPlugin.Logger.LogWarning("[Katana] NetDetect update failed (logged once): " + e);
                }
            }
        }

        /// <summary>
        /// Setting hookedCmm to null forces the handlers to be registered again next session even
        /// if the same messaging instance returns; hookedNm is kept so the connect callback is not
        /// added a second time.
        /// </summary>
        private static void ResetSession()
        {
            known.Clear();
            pendingPushes.Clear();
            pendingQueries.Clear();
            KatanaNetSync.ClearRemote();
            hookedCmm = null;
        }

        private static void EnsureHooks(NetworkManager nm)
        {
            if (nm == null) return;
            // The connect callback moves to the new manager; detaching from the old one is wrapped
            // so a torn-down manager cannot stop the new hook.
            if (nm != hookedNm)
            {
                try { if (hookedNm != null) hookedNm.OnClientConnectedCallback -= OnClientConnected; }
                catch { }
                nm.OnClientConnectedCallback += OnClientConnected;
                hookedNm = nm;
            }
            var cmm = nm.CustomMessagingManager;
            if (cmm == null || cmm == hookedCmm) return;
            // Each name is unregistered in its own try so a failure on one still lets the rest
            // proceed before all four handlers are registered.
            try { cmm.UnregisterNamedMessageHandler(MsgEquip); } catch { }
            try { cmm.UnregisterNamedMessageHandler(MsgQuery); } catch { }
            try { cmm.UnregisterNamedMessageHandler(MsgSwing); } catch { }
            try { cmm.UnregisterNamedMessageHandler(MsgWave); } catch { }
            cmm.RegisterNamedMessageHandler(MsgEquip, OnEquipMessage);
            cmm.RegisterNamedMessageHandler(MsgQuery, OnQueryMessage);
            cmm.RegisterNamedMessageHandler(MsgSwing, OnSwingMessage);
            cmm.RegisterNamedMessageHandler(MsgWave, OnWaveMessage);
            hookedCmm = cmm;
            // Schedules from the previous messaging instance are dropped, so a client starts fresh
            // with the queries scheduled just below.
            pendingPushes.Clear();
            pendingQueries.Clear();
            KatanaPlugin.Verbose("[Katana] NetDetect: named-message handlers registered (" + Role(nm) +
                ", local client " + nm.LocalClientId + ").");
            // A client asks three times, at +2, +5 and +12 seconds, so ids the server knew before
            // this client was ready still arrive.
            if (!nm.IsServer) ScheduleQueries(2f, 5f, 12f);
        }

        /// <summary>
        /// Server side: pushes the spawned known ids to the joiner now and again at +2 and +6
        /// seconds, since PushAllTo only sends guns that are currently spawned and more may spawn
        /// shortly. Client side: reacts only to its own connection by scheduling queries.
        /// </summary>
        private static void OnClientConnected(ulong clientId)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening) return;
                EnsureHooks(nm);
                float now = Time.unscaledTime;
                if (nm.IsServer)
                {
                    // The host's own local client shares the server's state and needs no push.
                    if (clientId == nm.LocalClientId) return;
                    KatanaPlugin.Verbose("[Katana] NetDetect: client " + clientId + " connected; pushing " +
                        known.Count + " katana id(s) (now, +2 s, +6 s).");
                    PushAllTo(nm, clientId);
                    pendingPushes.Add(new KeyValuePair<ulong, float>(clientId, now + 2f));
                    pendingPushes.Add(new KeyValuePair<ulong, float>(clientId, now + 6f));
                }
                else if (clientId == nm.LocalClientId) ScheduleQueries(1f, 4f, 10f);
            }
            catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] NetDetect OnClientConnected: " + e.Message); }
        }

        /// <summary>
        /// Converts relative delays into absolute due times; for example now=30 with delays 2, 5,
        /// 12 adds 32, 35 and 42.
        /// </summary>
        private static void ScheduleQueries(params float[] delays)
        {
            float now = Time.unscaledTime;
            for (int i = 0; i < delays.Length; i++) pendingQueries.Add(now + delays[i]);
        }

        private static void ProcessScheduled(NetworkManager nm, float now)
        {
            if (pendingPushes.Count > 0)
            {
                // Walking backwards lets RemoveAt drop a due entry without skipping the one after
                // it.
                for (int i = pendingPushes.Count - 1; i >= 0; i--)
                {
                    if (pendingPushes[i].Value > now) continue;
                    ulong client = pendingPushes[i].Key;
                    pendingPushes.RemoveAt(i);
                    // A due entry is removed even if the role changed meanwhile; it then sends
                    // nothing.
                    if (nm.IsServer) PushAllTo(nm, client);
                }
            }
            if (pendingQueries.Count > 0)
            {
                for (int i = pendingQueries.Count - 1; i >= 0; i--)
                {
                    if (pendingQueries[i] > now) continue;
                    pendingQueries.RemoveAt(i);
                    // Queries only go out from a connected non-server client; otherwise the due
                    // entry is simply dropped.
                    if (!nm.IsServer && nm.IsConnectedClient) SendQuery(nm);
                }
            }
        }

        // Server-side detection on the server's own gear spawn.
        internal static void ServerSpawned(ulong gunId, ulong ownerId, int slot)
        {
            // Called for server-side gear spawns; Learn broadcasts only when the id is new,
            // because forceBroadcast is false.
            EnsureRunner();
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening || !nm.IsServer) return;
                EnsureHooks(nm);
                Learn(nm, gunId, ownerId, slot, "SpawnGear_Server", 0UL, false);
            }
            catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] NetDetect ServerSpawned: " + e.Message); }
        }

        // Announces a spawned gun owned by the local client to the server. On the host the gun is
        // recorded (and broadcast) directly.
        internal static void AnnounceOwned(Gun gun)
        {
            EnsureRunner();
            try
            {
                // Only the owning peer of a spawned gun announces it.
                if (gun == null || !gun.IsSpawned || !gun.IsOwner) return;
                var nm = gun.NetworkManager;
                if (nm == null || !nm.IsListening) return;
                EnsureHooks(nm);
                ulong id = gun.NetworkObjectId;
                int slot = SlotOf(gun);
                if (nm.IsServer)
                {
                    // On the host the owner is also the server, so it records, attaches where
                    // needed and broadcasts without sending itself a message.
                    Learn(nm, id, gun.OwnerClientId, slot, "owner (host) Gun.Setup", 0UL, false);
                }
                else
                {
                    // The client also records its own gun as seen spawned, so IsKnown is true for
                    // it and Tick keeps it until it despawns.
                    Remember(id, gun.OwnerClientId, slot, true);
                    var cmm = nm.CustomMessagingManager;
                    if (cmm == null) return;
                    using (var w = WriteOne(id, gun.OwnerClientId, slot))
                        cmm.SendNamedMessage(MsgEquip, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
                    KatanaPlugin.Verbose("[Katana] NetDetect: announced own katana netId=" + id + " slot=" + slot + " to the server.");
                }
            }
            catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] NetDetect announce failed: " + e.Message); }
        }

        /// <summary>
        /// Any exception while reading the gun's network state counts as not known.
        /// </summary>
        internal static bool IsKnown(Gun gun)
        {
            try { return gun != null && gun.IsSpawned && known.ContainsKey(gun.NetworkObjectId); }
            catch { return false; }
        }

        // Passive, log-free record of a spawned gun.
        internal static void Remember(Gun gun, string via)
        {
            // On the server this can broadcast a newly seen id through Learn; on a client it only
            // records. Every error is swallowed with no log.
            try
            {
                if (gun == null || !gun.IsSpawned) return;
                var nm = gun.NetworkManager;
                if (nm == null || !nm.IsListening) return;
                if (nm.IsServer) Learn(nm, gun.NetworkObjectId, gun.OwnerClientId, SlotOf(gun), via, 0UL, false);
                else Remember(gun.NetworkObjectId, gun.OwnerClientId, SlotOf(gun), true);
            }
            catch { }
        }

        // Forgets the netId of a gun that is being despawned.
        internal static void Forget(Gun gun)
        {
            try
            {
                // The plain reference check, rather than Unity's overloaded ==, lets a gun that is
                // being destroyed still have its id read and removed; any exception is swallowed.
                if ((object)gun == null) return;
                ulong id = gun.NetworkObjectId;
                if (known.Remove(id))
                    KatanaPlugin.Verbose("[Katana] NetDetect: katana netId=" + id + " despawned.");
            }
            catch { }
        }

        // `via` names the detection path. Returns true when the behaviour was attached fresh by this call.
        // Owner attaches log at Verbose, observer attaches at Info.
        internal static bool AttachVia(Gun gun, string via)
        {
            // Attach is called even when the behaviour already exists, but the return value and
            // the log line reflect only a fresh attach.
            if (gun == null) return false;
            EnsureRunner();
            bool alreadyAttached = KatanaBehaviour.TryGet(gun, out _);
            KatanaBehaviour.Attach(gun);
            if (!alreadyAttached)
            {
                bool owner = SafeIsOwner(gun);
                string m = "[Katana] " + (owner ? "owner" : "observer") + " attach via " + via + " for player " + Describe(gun);
                if (owner) KatanaPlugin.Verbose(m); else KatanaPlugin.Logger.LogInfo(m);
            }
            // Also records the gun, which on the server can broadcast it when its id is new.
            Remember(gun, via);
            return !alreadyAttached;
        }

        /// <summary>
        /// Inserts or updates an entry and returns true only on first insert. `since` is set once
        /// at insertion and seenSpawned only ever goes from false to true; for example (id, owner
        /// 3, slot -1, false) after an earlier slot 2 keeps slot 2.
        /// </summary>
        private static bool Remember(ulong id, ulong owner, int slot, bool seenSpawned)
        {
            bool added = !known.TryGetValue(id, out var e);
            if (added)
            {
                e = new Entry { since = Time.unscaledTime };
                known[id] = e;
            }
            e.owner = owner;
            if (slot >= 0) e.slot = slot;
            e.seenSpawned |= seenSpawned;
            return added;
        }

        // Add + attach + (server) broadcast.
        private static void Learn(NetworkManager nm, ulong id, ulong owner, int slot, string via, ulong fromClient, bool forceBroadcast)
        {
            // Whether the gun is spawned locally right now decides seenSpawned and whether it can
            // be attached; locally owned guns are never attached from here.
            bool spawned = TryGetGun(nm, id, out var gun);
            bool newlySeen = Remember(id, owner, slot, spawned);
            // observe a known katana as soon as it is spawned
            if (spawned && !SafeIsOwner(gun)) TryAttach(gun, via);
            // The broadcast uses the stored slot, so a -1 argument still sends a slot learned
            // earlier, and it skips the client the report came from.
            if (nm.IsServer && (newlySeen || forceBroadcast))
                Broadcast(nm, id, owner, known[id].slot, fromClient);
        }

        private static void TryAttach(Gun gun, string via)
        {
            if (KatanaBehaviour.TryGet(gun, out _)) return;
            // Guns without a player yet are skipped; a later Tick or message retries.
            if (gun.Player == null) return;
            AttachVia(gun, via);
        }

        private static bool TryGetGun(NetworkManager nm, ulong id, out Gun gun)
        {
            gun = null;
            var sm = nm.SpawnManager;
            // Looks the id up among the objects this peer has spawned; a missing object or a
            // missing Gun component both give false.
            if (sm == null || !sm.SpawnedObjects.TryGetValue(id, out var no) || no == null) return false;
            gun = no.GetComponent<Gun>();
            return gun != null;
        }

        /// <summary>
        /// Step 1 for each known id: spawned means it is marked seen and attached if needed; not
        /// spawned and seen before means it was despawned and is removed; never seen and older than
        /// UnseenExpiry means it is removed.
        /// </summary>
        private static void Tick(NetworkManager nm, float now)
        {
            // 1. self-heal: known-id guns -- attach if missing, forget if gone for good
            if (known.Count > 0)
            {
                scratchIds.Clear();
                foreach (var kv in known)
                {
                    if (TryGetGun(nm, kv.Key, out var gun))
                    {
                        kv.Value.seenSpawned = true;
                        if (!SafeIsOwner(gun)) TryAttach(gun, "self-heal (known katana id)");
                    }
                    else if (kv.Value.seenSpawned || now - kv.Value.since > UnseenExpiry)
                    {
                        scratchIds.Add(kv.Key);
                    }
                }
                for (int i = 0; i < scratchIds.Count; i++) known.Remove(scratchIds[i]);
            }

            // 2. scan loaded players' gear for unattached katanas.
            if (now < nextScan || KatanaRegistry.Catalog == null) return;
            // The next scan time is set before the players are checked, so a missing player list
            // still waits a full interval.
            nextScan = now + ScanInterval;
            var players = GameManager.players;
            if (players == null) return;
            for (int p = 0; p < players.Count; p++)
            {
                var player = players[p];
                if (player == null) continue;
                var gear = player.Gear;
                if (gear == null) continue;
                for (int g = 0; g < gear.Length; g++)
                {
                    // The second null test also catches Unity objects that were destroyed but are
                    // still referenced in the gear array.
                    if (!(gear[g] is Gun gun) || gun == null) continue;
                    if (KatanaBehaviour.TryGet(gun, out _)) continue;
                    if (gun.Player == null) continue;

                    string reason = null;
                    // The prefab or info check applies to any gun, owned or not; the GunData
                    // marker is only trusted for guns owned by other peers.
                    if (IsKatanaPrefabOrInfo(gun))
                        reason = "self-heal (Prefab/Info)";
                    else if (!SafeIsOwner(gun) && KatanaRegistry.HasNetMarker(gun))
                        reason = "self-heal (GunData marker)";
                    if (reason != null) AttachVia(gun, reason);
                }
            }
        }

        private static bool IsKatanaPrefabOrInfo(Gun g)
        {
            try
            {
                // Errors from either registry check count as not a katana.
                if (g.Prefab != null && KatanaRegistry.IsKatana(g.Prefab)) return true;
                return KatanaRegistry.IsKatana(g);
            }
            catch { return false; }
        }

        /// <summary>
        /// Uses the same layout as PushAllTo, a count followed by (id, owner, slot) entries, so
        /// OnEquipMessage reads single and batched reports the same way; here the count is 1.
        /// </summary>
        private static FastBufferWriter WriteOne(ulong id, ulong owner, int slot)
        {
            var w = new FastBufferWriter(32, Allocator.Temp, -1);
            BytePacker.WriteValueBitPacked(w, 1);
            BytePacker.WriteValueBitPacked(w, id);
            BytePacker.WriteValueBitPacked(w, owner);
            BytePacker.WriteValueBitPacked(w, slot);
            return w;
        }

        /// <summary>
        /// A separate writer is built for each recipient. Using 0 for no exclusion loses no one,
        /// because 0 is the server's own client id, which the local-client check already skips.
        /// </summary>
        private static void Broadcast(NetworkManager nm, ulong id, ulong owner, int slot, ulong exceptClient)
        {
            var cmm = nm.CustomMessagingManager;
            if (cmm == null) return;
            var clients = nm.ConnectedClientsIds;
            if (clients == null) return;
            int sent = 0;
            for (int i = 0; i < clients.Count; i++)
            {
                ulong c = clients[i];
                if (c == nm.LocalClientId || (exceptClient != 0 && c == exceptClient)) continue;
                using (var w = WriteOne(id, owner, slot))
                    cmm.SendNamedMessage(MsgEquip, c, w, NetworkDelivery.ReliableSequenced);
                sent++;
            }
            KatanaPlugin.Verbose("[Katana] NetDetect: broadcast katana netId=" + id + " owner=" + owner + " slot=" + slot + " to " + sent + " client(s).");
        }

        /// <summary>
        /// Only ids whose gun is currently spawned on the server are sent, so expired or
        /// not-yet-spawned entries do not reach the client.
        /// </summary>
        private static void PushAllTo(NetworkManager nm, ulong client)
        {
            var cmm = nm.CustomMessagingManager;
            if (cmm == null || client == nm.LocalClientId) return;
            scratchIds.Clear();
            foreach (var kv in known)
                if (TryGetGun(nm, kv.Key, out _)) scratchIds.Add(kv.Key);
            if (scratchIds.Count == 0) return;
            for (int i = 0; i < scratchIds.Count; i += MaxPerMessage)
            {
                int count = Math.Min(MaxPerMessage, scratchIds.Count - i);
                // Capacity is a fixed 8 bytes plus 24 per entry; for a full message of 48 that is
                // 1160 bytes.
                using (var w = new FastBufferWriter(8 + count * 24, Allocator.Temp, -1))
                {
                    BytePacker.WriteValueBitPacked(w, count);
                    for (int k = 0; k < count; k++)
                    {
                        ulong id = scratchIds[i + k];
                        var e = known[id];
                        BytePacker.WriteValueBitPacked(w, id);
                        BytePacker.WriteValueBitPacked(w, e.owner);
                        BytePacker.WriteValueBitPacked(w, e.slot);
                    }
                    cmm.SendNamedMessage(MsgEquip, client, w, NetworkDelivery.ReliableSequenced);
                }
            }
            KatanaPlugin.Verbose("[Katana] NetDetect: sent " + scratchIds.Count + " katana id(s) to client " + client + ".");
        }

        /// <summary>
        /// The payload is a single value of 1 that OnQueryMessage never reads; only the message
        /// name matters.
        /// </summary>
        private static void SendQuery(NetworkManager nm)
        {
            var cmm = nm.CustomMessagingManager;
            if (cmm == null) return;
            using (var w = new FastBufferWriter(8, Allocator.Temp, -1))
            {
                BytePacker.WriteValueBitPacked(w, 1);
                cmm.SendNamedMessage(MsgQuery, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            }
            KatanaPlugin.Verbose("[Katana] NetDetect: asked the server for katana ids.");
        }

        // --- Swing: owner -> server -> everyone else ---
        // A swing from a remote gun that is not attached yet attaches it instead of being dropped.

        internal static void SendSwingMessage(Gun gun, int move)
        {
            try
            {
                // Only the owner of a spawned gun sends; on the host the swing goes straight to
                // every other client, with 0 meaning no client is excluded.
                if (gun == null || !gun.IsSpawned || !gun.IsOwner) return;
                var nm = gun.NetworkManager;
                if (nm == null || !nm.IsListening) return;
                EnsureHooks(nm);
                var cmm = nm.CustomMessagingManager;
                if (cmm == null) return;
                ulong id = gun.NetworkObjectId;
                if (nm.IsServer)
                    RelaySwing(nm, cmm, id, move, 0UL);
                else
                    using (var w = WriteSwing(id, move))
                        cmm.SendNamedMessage(MsgSwing, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception e)
            {
                if (!loggedSwingSend)
                {
                    loggedSwingSend = true;
                    KatanaPlugin.Logger.LogWarning("[Katana] Swing message send failed (logged once): " + e.Message);
                }
            }
        }

        /// <summary>
        /// Layout is the gun id followed by the move, both bit-packed, and OnSwingMessage reads
        /// them in the same order.
        /// </summary>
        private static FastBufferWriter WriteSwing(ulong id, int move)
        {
            var w = new FastBufferWriter(16, Allocator.Temp, -1);
            BytePacker.WriteValueBitPacked(w, id);
            BytePacker.WriteValueBitPacked(w, move);
            return w;
        }

        /// <summary>
        /// Mirrors Broadcast: the local client and the original sender are skipped and each
        /// recipient gets its own writer.
        /// </summary>
        private static void RelaySwing(NetworkManager nm, CustomMessagingManager cmm, ulong id, int move, ulong exceptClient)
        {
            var clients = nm.ConnectedClientsIds;
            if (clients == null) return;
            for (int i = 0; i < clients.Count; i++)
            {
                ulong c = clients[i];
                if (c == nm.LocalClientId || (exceptClient != 0 && c == exceptClient)) continue;
                using (var w = WriteSwing(id, move))
                    cmm.SendNamedMessage(MsgSwing, c, w, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Runs on the server and on clients. The server first relays the swing to everyone but the
        /// sender and then, like any peer, plays it on guns it does not own. The move is sanitized
        /// before the relay, so forwarded values are already cleaned.
        /// </summary>
        private static void OnSwingMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening) return;
                ByteUnpacker.ReadValueBitPacked(reader, out ulong id);
                ByteUnpacker.ReadValueBitPacked(reader, out int move);
                move = KatanaNetCodec.SanitizeMove(move);
                bool spawned = TryGetGun(nm, id, out var gun);
                if (nm.IsServer)
                {
                    // only the owner client may drive its katana
                    if (!spawned || gun.OwnerClientId != sender) return;
                    var cmm = nm.CustomMessagingManager;
                    if (cmm != null) RelaySwing(nm, cmm, id, move, sender);
                }
                // Nothing is played on the owner's own gun, since the owner already performed the
                // swing.
                if (!spawned || SafeIsOwner(gun)) return;
                if (!KatanaBehaviour.TryGet(gun, out var kb))
                {
                    if (gun.Player == null) return;
                    AttachVia(gun, "named message '" + MsgSwing + "'");
                    // If attaching still left no behaviour, the swing is dropped.
                    if (!KatanaBehaviour.TryGet(gun, out kb)) return;
                }
                KatanaNetSync.OnNamedSwing(gun, kb, move);
            }
            catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] Swing message handler: " + e.Message); }
        }

        // --- Wave: owner -> server -> everyone else ---

        private struct WavePacket
        {
            /// <summary>
            /// element holds the EffectType cast to sbyte and widened to int, and the receiver
            /// casts back through sbyte.
            /// </summary>
            public ulong id;
            public int move;
            public int element;
            public float roll, speed, range;
            public Vector3 origin;
        }

        // Send side: queue one wave direction; a change of gun, origin, roll, move or element (or a full
        // batch) flushes the pending batch first.
        internal static void QueueWave(Gun gun, Vector3 origin, Vector3 dir, float roll,
            int move, EffectType element, float speed, float range)
        {
            try
            {
                // The first test rejects a null reference and the second also rejects a destroyed
                // Unity object.
                if ((object)gun == null || gun == null) return;
                // When the setting exists and is off, nothing is queued; a missing setting does
                // not block sending.
                if (KatanaPlugin.SyncSwingsToOthers != null && !KatanaPlugin.SyncSwingsToOthers.Value) return;
                if (!gun.IsSpawned || !gun.IsOwner) return;
                var nm = gun.NetworkManager;
                if (nm == null || !nm.IsListening) return;
                EnsureRunner();
                // The direction joins the current batch only if it is for the same gun, the batch
                // has room, and origin, roll, move and element match; otherwise the old batch is
                // flushed and a new header starts. For example, three directions in a frame make
                // one message of three, and a ninth matching direction flushes eight and starts a
                // new batch.
                if (!(waveDirs.Count > 0 && gun == waveGun && waveDirs.Count < MaxWaveFan
                      && (wavePending.origin - origin).sqrMagnitude < 1e-6f
                      && Mathf.Abs(wavePending.roll - roll) < 0.01f
                      && wavePending.move == move && wavePending.element == (sbyte)element))
                {
                    FlushWaves();
                    waveGun = gun;
                    wavePending = new WavePacket
                    {
                        id = gun.NetworkObjectId, move = move, element = (sbyte)element,
                        roll = roll, speed = speed, range = range, origin = origin
                    };
                }
                waveDirs.Add(dir);
            }
            catch (Exception e)
            {
                if (!loggedWaveSend)
                {
                    loggedWaveSend = true;
                    KatanaPlugin.Logger.LogWarning("[Katana] Wave message queue failed (logged once): " + e.Message);
                }
            }
        }

        // Called from Update and whenever a new batch starts.
        internal static void FlushWaves()
        {
            // waveGun is cleared and the finally block empties waveDirs on every path, so a batch
            // whose gun is gone or no longer owned is dropped rather than sent later.
            if (waveDirs.Count == 0) return;
            var gun = waveGun;
            var p = wavePending;
            waveGun = null;
            try
            {
                if (gun == null || !gun.IsSpawned || !gun.IsOwner) return;
                var nm = gun.NetworkManager;
                if (nm == null || !nm.IsListening) return;
                EnsureHooks(nm);
                var cmm = nm.CustomMessagingManager;
                if (cmm == null) return;
                // On the host the batch is relayed straight to every other client.
                if (nm.IsServer)
                    RelayWave(nm, cmm, p, waveDirs, 0UL);
                else
                    using (var w = WriteWave(p, waveDirs))
                        cmm.SendNamedMessage(MsgWave, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception e)
            {
                if (!loggedWaveSend)
                {
                    loggedWaveSend = true;
                    KatanaPlugin.Logger.LogWarning("[Katana] Wave message send failed (logged once): " + e.Message);
                }
            }
            finally { waveDirs.Clear(); }
        }

        /// <summary>
        /// Header order is id, format byte, move and element, followed by the codec tail; the
        /// capacity is 64 bytes plus 6 per direction, with at most 8 directions counted.
        /// </summary>
        private static FastBufferWriter WriteWave(WavePacket p, List<Vector3> dirs)
        {
            int fan = Math.Min(dirs.Count, MaxWaveFan);
            var w = new FastBufferWriter(64 + fan * 6, Allocator.Temp, -1);
            BytePacker.WriteValueBitPacked(w, p.id);
            w.WriteByteSafe(WaveFormat);
            BytePacker.WriteValueBitPacked(w, p.move);
            BytePacker.WriteValueBitPacked(w, p.element);
            // the codec writes the rest of the wave
            var sink = new NgoSink { w = w };
            KatanaNetCodec.WriteWaveTail(ref sink, p.roll, p.speed, p.range, p.origin, dirs);
            return w;
        }

        /// <summary>
        /// Same recipient rules as RelaySwing, building a new writer for each client.
        /// </summary>
        private static void RelayWave(NetworkManager nm, CustomMessagingManager cmm, WavePacket p, List<Vector3> dirs, ulong exceptClient)
        {
            var clients = nm.ConnectedClientsIds;
            if (clients == null) return;
            for (int i = 0; i < clients.Count; i++)
            {
                ulong c = clients[i];
                if (c == nm.LocalClientId || (exceptClient != 0 && c == exceptClient)) continue;
                using (var w = WriteWave(p, dirs))
                    cmm.SendNamedMessage(MsgWave, c, w, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Reused receive buffer for the decoded directions of one message.
        /// </summary>
        private static readonly List<Vector3> waveRecvDirs = new List<Vector3>(MaxWaveFan);

        private static void OnWaveMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening) return;
                // Fields are read in the order WriteWave writes them.
                WavePacket p = default;
                ByteUnpacker.ReadValueBitPacked(reader, out p.id);
                reader.ReadByteSafe(out byte fmt);
                // drop messages in a format this decoder cannot read
                if (!KatanaNetCodec.IsKnownWaveFormat(fmt)) return;
                ByteUnpacker.ReadValueBitPacked(reader, out p.move);
                ByteUnpacker.ReadValueBitPacked(reader, out p.element);
                var source = new NgoSource { r = reader };
                KatanaNetCodec.ReadWaveTail(ref source, out p.roll, out p.speed, out p.range,
                    out p.origin, waveRecvDirs);
                // A rejected message is dropped whole before the server relay, so the server never
                // forwards values that fail sanitizing.
                if (!KatanaNetCodec.SanitizeWave(waveRecvDirs.Count, ref p.roll, ref p.speed, ref p.range,
                        ref p.origin, ref p.move, ref p.element)) return;
                bool spawned = TryGetGun(nm, p.id, out var gun);
                if (nm.IsServer)
                {
                    // only the owner client may drive a katana wave
                    if (!spawned || gun.OwnerClientId != sender) return;
                    var cmm = nm.CustomMessagingManager;
                    if (cmm != null) RelayWave(nm, cmm, p, waveRecvDirs, sender);
                }
                if (!spawned || SafeIsOwner(gun)) return;
                // Turning teammate waves off only skips local visuals; the server has already
                // relayed the wave above.
                if (!KatanaNetSync.ShowTeammateWaves) return;
                for (int i = 0; i < waveRecvDirs.Count; i++)
                    KatanaMechanics.LaunchRemoteCrescent(gun, p.origin, waveRecvDirs[i],
                        p.roll, p.move, (EffectType)(sbyte)p.element, p.speed, p.range);
                // One whoosh sound per message, not per direction.
                KatanaMechanics.RemoteWaveWhoosh(p.origin);
            }
            catch (Exception e)
            {
                if (!loggedWaveRecv)
                {
                    loggedWaveRecv = true;
                    KatanaPlugin.Logger.LogWarning("[Katana] Wave message handler failed (logged once): " + e.Message);
                }
            }
        }

        /// <summary>
        /// The payload is ignored; the server answers by pushing its spawned known ids to the
        /// sender.
        /// </summary>
        private static void OnQueryMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening || !nm.IsServer) return;
                KatanaPlugin.Verbose("[Katana] NetDetect: client " + sender + " asked for katana ids (" + known.Count + " known).");
                PushAllTo(nm, sender);
            }
            catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] NetDetect query handler: " + e.Message); }
        }

        /// <summary>
        /// Reads a count that the codec must accept, then that many (id, owner, slot) entries. On
        /// the server a report is only taken when its owner equals the sender and, if the gun is
        /// spawned, its OwnerClientId too; forceBroadcast then forwards even known ids to other
        /// clients. Clients learn entries without broadcasting.
        /// </summary>
        private static void OnEquipMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                var nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening) return;
                ByteUnpacker.ReadValueBitPacked(reader, out int count);
                if (!KatanaNetCodec.EquipCountValid(count)) return;
                for (int i = 0; i < count; i++)
                {
                    ByteUnpacker.ReadValueBitPacked(reader, out ulong id);
                    ByteUnpacker.ReadValueBitPacked(reader, out ulong owner);
                    ByteUnpacker.ReadValueBitPacked(reader, out int slot);
                    if (nm.IsServer)
                    {
                        // anti-spoof (best effort): only the owner client may announce its gun
                        if (owner != sender) continue;
                        // A gun not yet spawned on the server passes on the owner field alone.
                        if (TryGetGun(nm, id, out var gun) && gun.OwnerClientId != sender) continue;
                        KatanaPlugin.Verbose("[Katana] NetDetect: client " + sender + " announced katana netId=" + id + " slot=" + slot + ".");
                        Learn(nm, id, owner, slot, "named message '" + MsgEquip + "' from owner client " + sender, sender, true);
                    }
                    else
                    {
                        KatanaPlugin.Verbose("[Katana] NetDetect: server says netId=" + id + " (owner " + owner + ", slot " + slot + ") is a katana.");
                        Learn(nm, id, owner, slot, "named message '" + MsgEquip + "'", 0UL, false);
                    }
                }
            }
            catch (Exception e) { KatanaPlugin.Logger.LogWarning("[Katana] NetDetect equip handler: " + e.Message); }
        }

        // --- helpers ---

        private static int SlotOf(Gun gun)
        {
            // Finds the gun's index in its player's gear by reference; no player, no match or an
            // exception gives -1.
            try
            {
                var gear = gun.Player != null ? gun.Player.Gear : null;
                if (gear != null)
                    for (int i = 0; i < gear.Length; i++)
                        if ((object)gear[i] == (object)gun) return i;
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Treats any exception while reading ownership as not owner.
        /// </summary>
        private static bool SafeIsOwner(Gun g)
        {
            try { return g != null && g.IsOwner; }
            catch { return false; }
        }

        private static string Role(NetworkManager nm)
        {
            if (nm == null) return "offline";
            // Host is tested first because a host also reports IsServer and IsClient.
            return nm.IsHost ? "host" : (nm.IsServer ? "server" : (nm.IsClient ? "client" : "?"));
        }

        /// <summary>
        /// Builds a log description; a gun that is not spawned shows netId 0, and any exception
        /// gives "?".
        /// </summary>
        private static string Describe(Gun gun)
        {
            try
            {
                var nm = gun.NetworkManager;
                string who = gun.Player != null ? gun.Player.Name : null;
                return "'" + (who ?? "?") + "' (owner client " + gun.OwnerClientId +
                    ", gun netId " + (gun.IsSpawned ? gun.NetworkObjectId : 0UL) +
                    ", local client " + (nm != null ? nm.LocalClientId : 0UL) + " as " + Role(nm) + ")";
            }
            catch { return "?"; }
        }

        // IKatanaByteSink/IKatanaByteSource adapters over the NGO fast buffers.
        private struct NgoSink : IKatanaByteSink
        {
            public FastBufferWriter w;
            /// <summary>
            /// Writes one byte per call for the codec.
            /// </summary>
            public void Put(byte b) { w.WriteByteSafe(b); }
        }

        private struct NgoSource : IKatanaByteSource
        {
            public FastBufferReader r;
            /// <summary>
            /// Reads one byte per call for the codec.
            /// </summary>
            public byte Take() { r.ReadByteSafe(out byte b); return b; }
        }
    }
}
