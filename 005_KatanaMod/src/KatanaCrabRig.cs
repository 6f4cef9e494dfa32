/*
 * Drives procedural animation for one crab model each LateUpdate. Init maps named child
 * transforms, takes a rest-pose snapshot the first time it runs, seeds per-crab timers from
 * personality, builds particle halos and an optional lantern light, and registers the rig in a
 * static live list. OnSwing, OnHit and OnKill, called directly or through Broadcast, only kick
 * springs and decaying envelopes. LateUpdate integrates those, then poses the body, eyes, mouth,
 * claws and legs before a kind-specific pass. Pose rebuilds each part from its rest pose, so poses
 * do not build up from frame to frame, and any exception clears ready and stops the rig.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Animates one instantiated crab model. Parts are transformed relative to the rest pose
    /// captured once in Init — scales compose, rotations multiply — so every animation stays
    /// deterministic and can't drift.
    /// </summary>
    [DefaultExecutionOrder(1100)]
    internal sealed partial class KatanaCrabRig : MonoBehaviour
    {
        /// <summary>
        /// Upper bound for the leg arrays; Init scans indices 0 to 3 on each of two sides, so a
        /// full model fills exactly eight slots.
        /// </summary>
        private const int MaxLegs = 8;

        private CrabKind kind;
        private Gun gun;
        private Transform modelRoot;
        /// <summary>
        /// Indexed by fixed slot: AnimateLantern reads slot 7 and AnimateGolden reads slots 0, 1, 5
        /// and 9.
        /// </summary>
        private Material[] mats;
        /// <summary>
        /// Phase offset added to every idle sine and used to stagger the first event timers, so
        /// crabs with different values move out of step.
        /// </summary>
        private float personality;
        private int layer;
        /// <summary>
        /// Passed only to KatanaCrabFx.Create.
        /// </summary>
        private uint mask;
        /// <summary>
        /// First-person flag; it selects particle density and, at effects level 1, turns the
        /// lantern light off.
        /// </summary>
        private bool fp;
        /// <summary>
        /// Set by Init only when both "crab" and "body" were found. An exception in LateUpdate
        /// clears it until the next Init.
        /// </summary>
        private bool ready;

        // named hierarchy
        private Transform crab, body, eyeL, eyeR, clawL, clawR, pincerL, pincerR, mouth;
        private Transform hat, sword, lantern, shell, coin, tail, tailTip, scarf;
        private readonly Transform[] hito = new Transform[2];
        private readonly Transform[] legs = new Transform[MaxLegs], knees = new Transform[MaxLegs], feet = new Transform[MaxLegs];
        /// <summary>
        /// Side of each leg slot. Init fills every left leg before any right leg, so left legs take
        /// the low indices.
        /// </summary>
        private readonly bool[] legLeft = new bool[MaxLegs];
        private int legCount;

        /// <summary>
        /// Keyed by transform. Pose silently skips any transform that has no entry here.
        /// </summary>
        private readonly Dictionary<Transform, RestPose> rest = new Dictionary<Transform, RestPose>();
        private KatanaCrabFx fx;
        /// <summary>
        /// Last KatanaFxLevel.Version applied; LateUpdate reapplies the level whenever the live
        /// version differs.
        /// </summary>
        private int fxVersion = -1;
        private Light lanternLight;
        /// <summary>
        /// Result of the effects-level rule. AnimateLantern only drives the light's intensity while
        /// this is true.
        /// </summary>
        private bool lanternLightAllowed = true;

        // state ----------------------------------------------------------------
        private float time;
        /// <summary>
        /// bob and flutter are damped springs with their velocities. cheer, raise, retract, flash
        /// and flare are set by triggers and decay linearly to 0 in LateUpdate.
        /// </summary>
        private float bob, bobV, cheer, raise, retract, flutter, flutterV, flash, flare;
        /// <summary>
        /// For each event, the ...T field is -1 while idle and elapsed seconds while the event
        /// plays. The ...Timer field counts down to the next start.
        /// </summary>
        private float snapTimer, snapT = -1f, snapSide, blinkTimer, blinkT = -1f;
        private float rippleTimer, rippleT = -1f, rippleSide, twinkleTimer, emberTimer, petalTimer;
        private float glintTimer, wispTimer, chewTimer, chewT = -1f;
        /// <summary>
        /// pend holds the lantern pendulum angles in degrees. eyeLook holds the smoothed eye pitch
        /// and yaw.
        /// </summary>
        private Vector2 pend, pendV, eyeLook;
        private Vector3 lastLanternPos, lastLanternVel;
        private bool lanternInit;
        private float walkPause, walkPhase, walkT = 0.13f, walkDir = 1f;
        private float facing = 1f;
        private float yaw = 125f;
        private readonly float[] lastLift = new float[MaxLegs];

        /// <summary>
        /// Shared by every rig. Broadcast prunes entries whose component has been destroyed.
        /// </summary>
        private static readonly List<KatanaCrabRig> live = new List<KatanaCrabRig>();
        /// <summary>
        /// -1 means the shader property IDs have not been resolved yet. The first Init resolves all
        /// three.
        /// </summary>
        private static int idColor = -1, idBaseColor, idEmission;

        /// <summary>
        /// Local position, rotation and scale captured by Init; Pose treats them as the baseline
        /// that every offset is added to.
        /// </summary>
        private struct RestPose
        {
            public Vector3 p;
            public Quaternion r;
            public Vector3 s;
        }

        /// <summary>Call a remote animation trigger on every live crab of this gun.</summary>
        internal static void Broadcast(Gun gun, Action<KatanaCrabRig> a)
        {
            // A null gun matches no crab, so the call does nothing.
            if (gun == null) return;
            // Walks backwards so RemoveAt never shifts an entry that is still to be visited.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                KatanaCrabRig r = live[i];
                // Unity's overloaded null check also catches destroyed components left in the
                // list.
                if (r == null) { live.RemoveAt(i); continue; }
                if (r.gun != gun || !r.isActiveAndEnabled) continue;
                // A throwing callback is swallowed, so one broken crab cannot stop the rest of the
                // crabs from getting the trigger.
                try { a(r); } catch { }
            }
        }

        public void Init(CrabKind k, Gun g, Transform root, Material[] instanceMats,
                         float pers, int lyr, uint msk, bool firstPerson)
        {
            kind = k; gun = g; modelRoot = root; mats = instanceMats; personality = pers;
            layer = lyr; mask = msk; fp = firstPerson;

            // Resolved once for the whole class; SetColor and the emission writes depend on these
            // IDs.
            if (idColor < 0)
            {
                idColor = Shader.PropertyToID("_Color");
                idBaseColor = Shader.PropertyToID("_BaseColor");
                idEmission = Shader.PropertyToID("_EmissionColor");
            }

            // Includes inactive children. If two transforms share a name, the later one in the
            // traversal overwrites the earlier. F returns null for names that are absent.
            var byName = new Dictionary<string, Transform>();
            Transform F(string n) => byName.TryGetValue(n, out var x) ? x : null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) byName[t.name] = t;

            crab = F("crab"); body = F("body");
            eyeL = F("eye_L"); eyeR = F("eye_R");
            clawL = F("claw_L"); clawR = F("claw_R");
            pincerL = F("pincer_L"); pincerR = F("pincer_R");
            mouth = F("mouth"); hat = F("hat"); sword = F("sword"); lantern = F("lantern");
            shell = F("shell"); coin = F("coin"); tail = F("tail"); tailTip = F("tail_tip");
            scarf = F("scarf");
            hito[0] = F("hito_0"); hito[1] = F("hito_1");
            legCount = 0;
            // Legs go into slots L0 to L3 and then R0 to R3, skipping missing indices. For
            // example, with leg_L0, leg_L1, leg_R0 and leg_R1, legCount is 4, slots 0 and 1 are
            // left and slots 2 and 3 are right. Knees and feet may be null.
            foreach (string side in new[] { "L", "R" })
                for (int i = 0; i < 4 && legCount < MaxLegs; i++)
                {
                    Transform leg = F($"leg_{side}{i}");
                    if (leg == null) continue;
                    legs[legCount] = leg;
                    knees[legCount] = F($"knee_{side}{i}");
                    feet[legCount] = F($"foot_{side}{i}");
                    legLeft[legCount] = side == "L";
                    legCount++;
                }

            // rest pose snapshot — only once per model, so reassembled models keep it
            if (rest.Count == 0)
            {
                List<Transform> all = new List<Transform>
                { crab, body, eyeL, eyeR, clawL, clawR, pincerL, pincerR, mouth, hat, sword,
                  lantern, shell, coin, tail, scarf, hito[0], hito[1] };
                for (int i = 0; i < legCount; i++) { all.Add(legs[i]); all.Add(knees[i]); }
                foreach (Transform t in all)
                    if (t != null && !rest.ContainsKey(t))
                        rest[t] = new RestPose { p = t.localPosition, r = t.localRotation, s = t.localScale };
            }

            // desynchronise everything so a parade of spares never moves in unison
            snapTimer = 1.5f + 3 * personality;
            blinkTimer = 1 + 2.5f * Frac(personality * 7.3f);
            rippleTimer = 2 + 4 * Frac(personality * 3.1f);
            chewTimer = 1 + 2 * Frac(personality * 5.7f);
            walkT = 0.1f + 0.5f * personality;
            // Makes AnimateLantern re-seed its finite differences, so a reinitialised crab does
            // not see a false jump in position.
            lanternInit = false;

            // particles & lights are per-instance
            if (fx != null) { Destroy(fx.gameObject); fx = null; }
            if (lanternLight != null) { Destroy(lanternLight.gameObject); lanternLight = null; }

            // Only these four kinds get a particle host, so trigger effects for the other kinds
            // stop at their fx null checks.
            if (kind == CrabKind.Golden || kind == CrabKind.Ghost ||
                kind == CrabKind.Lantern || kind == CrabKind.Ronin)
            {
                fx = KatanaCrabFx.Create(modelRoot, layer, mask);
                // halos bind to their named part so they move and fade with it for free
                var res = CrabResources.Peek(kind);
                if (fx != null && res != null && res.halos != null)
                    foreach (var h in res.halos)
                    {
                        Transform t = F(h.part);
                        // Each halo is attached to its named part, scaled up by 1.15. Parts that
                        // are missing are skipped.
                        if (t != null) fx.AddHalo(t, h.pos, h.size * 1.15f, h.color, h.flicker);
                    }
            }

            if (kind == CrabKind.Lantern && lantern != null)
            {
                try
                {
                    // a real light inside the lantern, so the crab carries light
                    // instead of just being a thing that glows
                    var go = new GameObject("[KatanaCrab] lantern light") { layer = layer };
                    go.transform.SetParent(lantern, false);
                    go.transform.localPosition = new Vector3(0, -0.0128f, 0);
                    lanternLight = go.AddComponent<Light>();
                    lanternLight.type = LightType.Point;
                    lanternLight.color = new Color(1f, 0.62f, 0.3f);
                    lanternLight.shadows = LightShadows.None;
                    lanternLight.renderMode = LightRenderMode.Auto;
                    // The range follows the model's world X scale, with a floor of 0.05 so a tiny
                    // or mirrored scale still gives a positive range. Scale 2 gives 0.22; scale
                    // 0.02 is floored to 0.05 and gives 0.0055.
                    lanternLight.range = 0.11f * Mathf.Max(0.05f, Mathf.Abs(modelRoot.lossyScale.x));
                    lanternLight.intensity = 0.7f;
                }
                catch { lanternLight = null; }
            }

            ready = crab != null && body != null;
            // The Contains guard stops a repeated Init from adding a second entry, which would
            // make Broadcast run its callback twice on the same crab.
            if (!live.Contains(this)) live.Add(this);
            // Brings the newly created fx and light in line with the current level straight away.
            ApplyFxLevel();
        }

        /// <summary>
        /// Level 2 hides halos and clears live particles. The lantern light is allowed at level 0,
        /// and at level 1 only in third person; it is off at any other level.
        /// </summary>
        private void ApplyFxLevel()
        {
            fxVersion = KatanaFxLevel.Version;
            int L = KatanaFxLevel.Level;
            if (fx != null)
            {
                fx.Density = KatanaFxLevel.ParticleMul(fp);
                fx.ShowHalos = L != 2;
                if (L == 2) fx.Clear();
            }
            lanternLightAllowed = L == 0 || (L == 1 && !fp);
            if (lanternLight != null) lanternLight.enabled = lanternLightAllowed;
        }

        /// <summary>
        /// Fractional part in [0, 1), also for negatives: Frac(-0.3) is 0.7.
        /// </summary>
        private static float Frac(float x) => x - Mathf.Floor(x);

        private void OnDestroy()
        {
            // Keeps Broadcast from reaching this rig. The lantern light is a child of the model
            // and goes with it.
            live.Remove(this);
            // particles are per-instance and live outside the model
            if (fx != null) { try { Destroy(fx.gameObject); } catch { } fx = null; }
        }

        // drop live particles whenever the crab is hidden
        private void OnDisable() { if (fx != null) fx.Clear(); }

        // ---- calls from KatanaPlugin, applied from the next LateUpdate -------

        public void OnSwing(int move)
        {
            // Moves of 3 and above kick harder, 13 against 8.5. Each case only sets an envelope or
            // spring velocity, which LateUpdate turns into motion.
            float add = move >= 3 ? 13f : 8.5f;
            bobV += add;
            switch (kind)
            {
                case CrabKind.Ronin: raise = 1f; flutterV += 10f; break;
                case CrabKind.Hermit: retract = 1f; break;
                case CrabKind.Paper: flutterV += move >= 3 ? 20f : 13f; break;
                case CrabKind.Lantern:
                    // The sideways push follows time, so successive swings knock the lantern in
                    // different directions while always adding the same forward kick of 9.
                    pendV += new Vector2(Mathf.Sin(time * 3.1f) * 6f, 9f);
                    flare = Mathf.Max(flare, 0.35f);
                    break;
                case CrabKind.Ghost: flash = 1f; break;
                case CrabKind.Golden:
                    // Three extra twinkles at once, tighter and shorter-lived than the idle ones.
                    if (fx != null) for (int i = 0; i < 3; i++) Twinkle(0.012f, 0.4f);
                    break;
            }
        }

        public void OnHit(bool heavy) { bobV += heavy ? 7f : 3.5f; }

        public void OnKill(int kills)
        {
            // cheer and bob are set before the fx check, so crabs without particles still
            // celebrate.
            cheer = 1f;
            bobV += 10f;
            // With no particles or body, the only kind-specific effect left is the Ghost flash.
            if (fx == null || body == null)
            {
                if (kind == CrabKind.Ghost) flash = 1.4f;
                return;
            }
            // Every Emit call in this file takes a point in fx's local space, so the body's world
            // position is converted first and nudged up by 0.01.
            Vector3 chest = fx.transform.InverseTransformPoint(body.position) + new Vector3(0, 0.01f, 0);
            switch (kind)
            {
                case CrabKind.Golden:
                    {
                        // Example: 1 kill gives 24 sparks, 3 kills give 40, and 4 kills would give
                        // 48 but are capped at 44.
                        int n = Mathf.Min(16 + 8 * kills, 44);
                        for (int i = 0; i < n; i++)
                        {
                            Vector3 d = UnityEngine.Random.onUnitSphere;
                            // Folds the direction into the upper hemisphere and lifts y by at
                            // least 0.25 before normalising, so the burst fountains upward and
                            // never goes down.
                            d.y = Mathf.Abs(d.y) * 1.3f + 0.25f;
                            d.Normalize();
                            float sp = UnityEngine.Random.Range(0.05f, 0.14f);
                            // About 35% of sparks are near-white; the rest get a random colour
                            // between gold and orange.
                            Color col = UnityEngine.Random.value < 0.35f
                                ? new Color(1f, 1f, 0.92f, 1f)
                                : Color.Lerp(new Color(1f, 0.82f, 0.28f, 1f), new Color(1f, 0.6f, 0.2f, 1f), UnityEngine.Random.value);
                            fx.Emit(chest + d * 0.006f, d * sp, UnityEngine.Random.Range(0.45f, 0.95f),
                                UnityEngine.Random.Range(0.005f, 0.011f), col,
                                UnityEngine.Random.value < 0.75f ? 1 : 0, -0.16f);
                        }
                        break;
                    }
                case CrabKind.Ronin:
                    for (int i = 0; i < 12; i++) Petal(chest + UnityEngine.Random.insideUnitSphere * 0.012f, 1.6f);
                    break;
                case CrabKind.Lantern:
                    flare = 1f;
                    for (int i = 0; i < 8; i++) Ember(1.2f);
                    break;
                case CrabKind.Ghost:
                    flash = 1.4f;
                    for (int i = 0; i < 10; i++)
                    {
                        Vector3 d = UnityEngine.Random.onUnitSphere;
                        // Upper hemisphere only, with an extra 0.03 upward drift so the wisps
                        // rise.
                        d.y = Mathf.Abs(d.y);
                        fx.Emit(chest + d * 0.008f, d * 0.04f + new Vector3(0, 0.03f, 0),
                            UnityEngine.Random.Range(0.6f, 1.1f), UnityEngine.Random.Range(0.006f, 0.012f),
                            new Color(0.55f, 0.92f, 1f, 0.7f), 0, 0.02f);
                    }
                    break;
            }
        }

        private void LateUpdate()
        {
            // pick up a changed effects level
            if (fxVersion != KatanaFxLevel.Version) ApplyFxLevel();
            if (!ready) return;
            // Capping dt at 0.05 keeps the explicit springs stable through a frame hitch. A zero
            // dt, as when the game is paused, skips the frame, so AnimateLantern never divides by
            // zero.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;
            time += dt;
            try
            {
                // spring for the body bounce
                bobV += (-190f * bob - 11f * bobV) * dt;
                bob += bobV * dt;
                bob = Mathf.Clamp(bob, -1.2f, 1.2f);

                // From 1, cheer is gone in about 0.77 s, raise in 0.625 s, retract in 0.91 s and
                // flare in 0.56 s. A flash of 1.4 lasts about 0.64 s.
                cheer = Mathf.Max(0f, cheer - dt * 1.3f);
                raise = Mathf.Max(0f, raise - dt * 1.6f);
                retract = Mathf.Max(0f, retract - dt * 1.1f);
                flash = Mathf.Max(0f, flash - dt * 2.2f);
                flare = Mathf.Max(0f, flare - dt * 1.8f);
                // A softer spring (stiffness 160, damping 7) with more overshoot, used for the
                // scarf, hat and paper flutter.
                flutterV += (-160f * flutter - 7f * flutterV) * dt;
                flutter += flutterV * dt;

                // The order matters. The kind pass is the only writer of claws that hold a prop,
                // and AnimatePaper multiplies onto the claw rotation that AnimateClaws has just
                // rebuilt from rest.
                AnimateBody();
                AnimateEyes(dt);
                AnimateMouth(dt);
                AnimateClaws(dt);
                AnimateLegs(dt);

                switch (kind)
                {
                    case CrabKind.Lantern: AnimateLantern(dt); break;
                    case CrabKind.Ronin: AnimateRonin(dt); break;
                    case CrabKind.Golden: AnimateGolden(dt); break;
                    case CrabKind.Ghost: AnimateGhost(dt); break;
                    case CrabKind.Hermit: AnimateHermit(); break;
                    case CrabKind.Paper: AnimatePaper(); break;
                }
            }
            catch (Exception e)
            {
                ready = false;   // a part went missing (model swapped) — fail quiet
                KatanaPlugin.Logger?.LogError($"[Katana] crab animation stopped: {e}");
            }
        }

        // ---- infra ------------------------------------------------------------

        private void Pose(Transform t, Vector3 dp, Quaternion dr, Vector3 scale)
        {
            // Position is added, rotation is applied after the rest rotation, and scale is
            // multiplied per axis. Everything is recomputed from the snapshot, so nothing
            // accumulates between frames.
            if (t == null || !rest.TryGetValue(t, out var rp)) return;
            t.localPosition = rp.p + dp;
            t.localRotation = rp.r * dr;
            t.localScale = Vector3.Scale(rp.s, scale);
        }

        // ---- procedural channels ----------------------------------------------

        /// <summary>A half-sine bump over [0,w]; 0 outside.</summary>
        private static float Bump(float t, float w) => t <= 0 || t >= w ? 0 : Mathf.Sin(t / w * Mathf.PI);

        private void AnimateBody()
        {
            // The idle phase matches the mott term in AnimateLegs, so body and legs breathe
            // together.
            float idle = Mathf.Sin(time * 2.1f + personality * 6f);
            // Example with lift 1 and idle 0: sxz is 1.10 and sy is 0.84, and the body also drops
            // by 0.0012.
            float lift = Mathf.Clamp(bob, -0.6f, 1f);
            // Only a negative bob sinks the body, at 0.0025 per unit of dip.
            float sink = Mathf.Max(0f, -bob) * 0.0025f;
            // happy bounce: a fast little hop that decays with cheer
            float hop = cheer * Mathf.Abs(Mathf.Sin(time * 14f)) * 0.0022f;

            // squash & stretch around the rest pose (volume roughly conserved)
            float sxz = 1f + 0.10f * lift + 0.012f * idle;
            float sy = 1f - 0.16f * lift + 0.025f * idle;
            Vector3 scale = new Vector3(sxz, sy, sxz);

            float sway = Mathf.Sin(time * 0.9f + personality) * 1.2f;
            float look = Mathf.Sin(time * 0.55f + personality * 9f);
            look = look * look * look;   // mostly centred, lingers at either end
            Quaternion tilt = CrabDesigns.Q(sway, look * 4f, Mathf.Sin(time * 1.3f + personality * 4f) * 2.5f + look * 2f);

            Pose(body, new Vector3(look * 0.0006f, sink + hop - 0.0012f * lift, 0f), tilt, scale);
        }

        /// <summary>Where a watching player's camera is, for the eyes' lookAt.</summary>
        private bool LookTarget(out Vector3 at)
        {
            // For a spawned gun that another player owns, the eyes aim at that player's look
            // transform, or at 1.6 above the player's root. Otherwise they aim at the main camera,
            // and the method returns false when there is none.
            at = default;
            Pigeon.Movement.Player who = null;
            try
            {
                if (gun != null && gun.IsSpawned && !gun.IsOwner) who = gun.Player;
            }
            catch { who = null; }
            if (who != null)
            {
                var look = who.PlayerLook;
                at = look != null ? look.transform.position : who.transform.position + Vector3.up * 1.6f;
                return true;
            }
            var cam = Camera.main;
            if (cam == null) return false;
            at = cam.transform.position;
            return true;
        }

        private void AnimateEyes(float dt)
        {
            // blinking: a quick squash on Y that mostly closes the sockets
            blinkTimer -= dt;
            // A new blink starts only once the previous one has finished; blinks are spaced 2 to
            // 5.5 s apart.
            if (blinkTimer <= 0 && blinkT < 0) { blinkT = 0; blinkTimer = 2f + UnityEngine.Random.value * 3.5f; }
            float blink = 1f;
            if (blinkT >= 0)
            {
                blinkT += dt;
                float u = blinkT / 0.16f;
                // Over 0.16 s the Y scale dips to 0.55 at the midpoint and comes back to 1.
                blink = 1f - 0.45f * Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI);
                if (u >= 1f) blinkT = -1f;
            }

            // lookAt: yaw + pitch toward whoever is watching, clamped to a wide cone,
            // smoothed — the crab never whips around instantly
            Vector2 target = Vector2.zero;
            if (body != null && eyeL != null && LookTarget(out Vector3 look))
            {
                // The target is put in the body's local space, so the angles are relative to where
                // the crab faces.
                Vector3 p = body.InverseTransformPoint(look);
                Vector3 eyeMid = (eyeL.localPosition + (eyeR != null ? eyeR.localPosition : eyeL.localPosition)) * 0.5f;
                Vector3 dir = p - eyeMid;
                float flat = Mathf.Sqrt(dir.x * dir.x + dir.z * dir.z);
                // Pitch is clamped to between -26 and 18 degrees and yaw to ±32. Example: dir =
                // (0, 1, 1) gives a pitch of -45, clamped to -26, and a yaw of 0.
                if (flat > 1e-5f || Mathf.Abs(dir.y) > 1e-5f)
                    target = new Vector2(
                        Mathf.Clamp(-Mathf.Atan2(dir.y, flat) * Mathf.Rad2Deg, -26f, 18f),
                        Mathf.Clamp(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, -32f, 32f));
                if (dir.z < 0f) target = Vector2.zero;   // it's behind the crab: look ahead of it
            }
            // Frame-rate-independent smoothing that closes about 63% of the gap every 0.25 s; at
            // dt 0.016 each frame moves about 6% of the way.
            eyeLook = Vector2.Lerp(eyeLook, target, 1f - Mathf.Exp(-dt * 4f));

            float skamp = kind == CrabKind.River ? 1.6f : 1f;   // river crabs' eyes wander more
            float follow = kind == CrabKind.Paper ? 0.35f : 0.7f;   // paper eyes track less

            for (int i = 0; i < 2; i++)
            {
                Transform e = i == 0 ? eyeL : eyeR;
                if (e == null) continue;
                float phase = i * 1.7f + personality * 5f;
                // roll: idle wander, mirrored per eye when retracting or cheering
                float sx = Mathf.Sin(time * 1.9f + phase) * 3f * skamp
                         + (i == 0 ? -1f : 1f) * (retract * 25f + cheer * 10f * Mathf.Sin(time * 15f));
                float py = eyeLook.x * follow
                         + Mathf.Sin(time * 1.1f + phase) * 4f * skamp + cheer * -14f;   // eyes tip up on a kill
                float yw = eyeLook.y * follow
                         + Mathf.Sin(time * 0.7f + phase * 0.6f) * 6f * skamp;
                // A full retract shrinks the eyes to 0.35 scale.
                float squeeze = 1f - retract * 0.65f;
                Pose(e, Vector3.zero, CrabDesigns.Q(py, yw, sx),
                     new Vector3(squeeze, blink * squeeze, squeeze));
            }
        }

        private void AnimateMouth(float dt)
        {
            if (mouth == null) return;
            chewTimer -= dt;
            // Chews last 0.7 s and start 1.5 to 4.5 s apart.
            if (chewTimer <= 0 && chewT < 0) { chewT = 0; chewTimer = 1.5f + UnityEngine.Random.value * 3f; }
            float chew = 0f;
            if (chewT >= 0)
            {
                chewT += dt;
                // a few quick champs, fading out
                chew = Mathf.Sin(chewT * 34f) * 9f * Bump(chewT, 0.7f);
                if (chewT > 0.7f) chewT = -1f;
            }
            Pose(mouth, Vector3.zero, CrabDesigns.Q(chew + cheer * 12f * Mathf.Sin(time * 30f), 0, 0), Vector3.one);
        }

        /// <summary>A claw snap: a quick open-and-bite triggered at random a few seconds apart.</summary>
        private float SnapAngle(float t)
        {
            // open, bite, open again, bite, settle back to rest
            if (t < 0.10f) return Mathf.Lerp(0f, -34f, t / 0.10f);              // open
            if (t < 0.16f) return Mathf.Lerp(-34f, 8f, (t - 0.10f) / 0.06f);    // bite
            if (t < 0.30f) return Mathf.Lerp(8f, -26f, (t - 0.16f) / 0.14f);    // open
            if (t < 0.36f) return Mathf.Lerp(-26f, 8f, (t - 0.30f) / 0.06f);    // bite
            if (t < 0.55f) return Mathf.Lerp(8f, 0f, (t - 0.36f) / 0.19f);
            return 0f;
        }

        private void AnimateClaws(float dt)
        {
            snapTimer -= dt;
            if (snapTimer <= 0 && snapT < 0)
            {
                snapT = 0;
                // snapSide is 0 (left) with 50% chance, 1 (right) with 35% and 2 (both) with 15%.
                snapSide = UnityEngine.Random.value < 0.5f ? 0 : (UnityEngine.Random.value < 0.7f ? 1 : 2);
                snapTimer = 2.5f + UnityEngine.Random.value * 4.5f;
            }
            float snap = 0f;
            if (snapT >= 0)
            {
                snapT += dt;
                snap = SnapAngle(snapT);
                if (snapT > 0.55f) snapT = -1f;
            }

            // claws hang lower when the crab is dipped, lifted when it hops
            float drop = Mathf.Clamp01(bob) * 22f;
            float idle = Mathf.Sin(time * 1.4f + personality * 3f) * 4f;
            float squeeze = 1f - retract * 0.6f;

            for (int i = 0; i < 2; i++)
            {
                Transform arm = i == 0 ? clawL : clawR;
                Transform nip = i == 0 ? pincerL : pincerR;
                float side = i == 0 ? -1f : 1f;

                // claws that hold a prop are posed by their kind's own animation
                bool pumps = (kind == CrabKind.Golden && i == 0) || (kind == CrabKind.Ronin && i == 1)
                             || (kind == CrabKind.Lantern && i == 1);
                if (!pumps)
                {
                    float pump = cheer * (40f + 25f * Mathf.Sin(time * 16f + i * 1.5f));
                    Pose(arm, Vector3.zero, CrabDesigns.Q(-(drop + pump) + idle * (i == 0 ? 1f : -1f), 0, side * cheer * 25f), Vector3.one * squeeze);
                }

                // snapSide 2 snaps both pincers; otherwise the cast picks slot 0 or 1.
                bool sn = snapSide == 2 || (int)snapSide == i;
                // Only the negative half of the sine is kept, so during a cheer the pincers flick
                // one way only.
                float cheerNip = cheer > 0 ? Mathf.Min(0f, Mathf.Sin(time * 22f + i) * 30f) * cheer : 0f;
                float nipAngle = (sn ? snap : 0f) - Mathf.Clamp01(bob) * 18f + cheerNip;
                Pose(nip, Vector3.zero, CrabDesigns.Q(nipAngle, 0, 0), Vector3.one);
            }
        }

        private void AnimateLegs(float dt)
        {
            // Returns before posing, so a ghost's legs keep their last transforms.
            if (kind == CrabKind.Ghost) return;   // too serene to walk

            rippleTimer -= dt;
            if (rippleTimer <= 0 && rippleT < 0)
            {
                rippleT = 0;
                // rippleSide is 0 (left) with 50% chance, 1 (right) with 37.5% and 2 (both) with
                // 12.5%.
                rippleSide = UnityEngine.Random.value < 0.5f ? 0 : (UnityEngine.Random.value < 0.75f ? 1 : 2);
                rippleTimer = 2.2f + UnityEngine.Random.value * 4f;
            }
            if (rippleT >= 0)
            {
                rippleT += dt;
                if (rippleT > 1.4f) rippleT = -1f;
            }

            float lift = Mathf.Clamp01(bob) * 10f;
            float mott = Mathf.Sin(time * 2.1f + personality * 6f);   // the body's own bounce, for a little fuss
            // With 8 legs, half is 4, so right legs at indices 4 to 7 get rows 0 to 3, matching
            // the left rows.
            int half = Mathf.Max(1, legCount / 2);

            for (int i = 0; i < legCount; i++)
            {
                bool left = legLeft[i];
                int row = left ? i : i - half;
                // Side 0 ripples the left legs, 1 the right and 2 both.
                bool gotHit = rippleSide == 2 || (rippleSide == 0) == left;
                // a ripple lifts each leg once, offset front→back
                float forward = rippleT >= 0 && gotHit
                    ? Bump(rippleT - row * 0.13f, 0.32f)
                    : 0f;

                float upper = forward * 16f - lift + retract * 30f
                              + cheer * 8f * Mathf.Sin(time * 14f + i) + mott * 0.8f;
                float lower = -forward * 22f + lift * 1.2f - retract * 25f;

                // hermits pull their legs right in
                float tuck = 1f - retract * 0.25f;
                Pose(legs[i], Vector3.zero, CrabDesigns.Q(0, 0, upper), Vector3.one * tuck);
                Pose(knees[i], Vector3.zero, CrabDesigns.Q(0, 0, lower), Vector3.one);
            }
        }

        // ---- lantern -----------------------------------------------------------

        private void AnimateLantern(float dt)
        {
            // the flame: a slow lantern breath with a faster flicker riding on it,
            // plus a rare dim — and the emission colour IS the light (glows under Bloom)
            float flick = 0.82f + 0.12f * Mathf.Sin(time * 7.3f) + 0.08f * Mathf.Sin(time * 17.9f + 1.3f) + 0.06f * Mathf.Sin(time * 31.7f);
            // The dim covers 4% of a 2.7 s cycle, about 0.11 s, at 65% brightness.
            if (Frac(time * 0.37f + personality) < 0.04f) flick *= 0.65f;
            flick += flare * 0.8f;   // a kill flares it up

            // The length check guards slot 7; without it the emission write could index past the
            // array.
            if (mats != null && mats.Length > 7 && mats[7] != null)
                mats[7].SetColor(idEmission, new Color(2.1f, 1f, 0.34f) * flick);
            if (lanternLight != null && lanternLightAllowed) lanternLight.intensity = 0.7f * flick;
            if (fx != null) fx.HaloGain = flick;

            // the lantern hangs from the claw: a pendulum spring that
            // swings as the crab hops, moves and turns
            if (lantern != null && lantern.parent != null)
            {
                Vector3 at = lantern.position;
                // The first frame after Init has zero velocity, so the pendulum does not start
                // with a false kick.
                if (!lanternInit) { lastLanternPos = at; lastLanternVel = Vector3.zero; lanternInit = true; }
                // Position, velocity and acceleration come from finite differences over frames; dt
                // is always positive here.
                Vector3 vel = (at - lastLanternPos) / dt;
                Vector3 acc = (vel - lastLanternVel) / dt;
                lastLanternPos = at;
                lastLanternVel = vel;
                acc = Vector3.ClampMagnitude(acc, 40f);   // a spawn/teleport would swing it, not flick it

                // the string relaxes toward the direction of (gravity − acceleration),
                // in the claw's own local frame, so at rest it hangs straight down
                Vector3 pull = Vector3.down * 9.81f - acc * 0.6f;      // accelerometer mix
                Vector3 ls = lantern.parent.InverseTransformDirection(pull).normalized;
                // At rest, ls is (0, -1, 0) in the claw's frame, so both angles are 0. A forward
                // acceleration tips the target the other way.
                Vector2 target = new Vector2(Mathf.Atan2(-ls.z, -ls.y), Mathf.Atan2(ls.x, -ls.y)) * Mathf.Rad2Deg;
                const float k = 60f, bd = 4.5f;    // stiff swing, lightly damped
                // Stiffness 60 with damping 4.5 gives a lively swing. OnSwing adds its kick to
                // pendV directly.
                pendV += ((target - pend) * k - pendV * bd) * dt;
                pend += pendV * dt;
                // Only the angle is clamped to ±70 degrees; the velocity is not.
                pend.x = Mathf.Clamp(pend.x, -70f, 70f);
                pend.y = Mathf.Clamp(pend.y, -70f, 70f);
                Pose(lantern, Vector3.zero, CrabDesigns.Q(pend.x, 0, pend.y), Vector3.one);
            }

            // the claw that holds it cocks back through a step (the bob) and lifts on a hop
            float cock = Mathf.Sin(time * 1.2f + personality) * 3f
                         - Mathf.Clamp01(bob) * 10f - cheer * 20f * Mathf.Abs(Mathf.Sin(time * 9f));
            Pose(clawR, Vector3.zero, CrabDesigns.Q(cock, 0, 0), Vector3.one);

            emberTimer -= dt;
            if (emberTimer <= 0f)
            {
                // Idle embers come 0.45 to 1.15 s apart.
                emberTimer = 0.45f + UnityEngine.Random.value * 0.7f;
                Ember(1f);
            }
        }

        private void Ember(float speed)
        {
            if (fx == null || lantern == null) return;
            // the flame's real height above the body origin
            Vector3 at = fx.transform.InverseTransformPoint(lantern.TransformPoint(new Vector3(0, -0.0128f, 0)));
            Vector3 jitter = UnityEngine.Random.insideUnitSphere * 0.006f;
            Vector3 v = new Vector3(UnityEngine.Random.Range(-0.010f, 0.010f),
                                    UnityEngine.Random.Range(0.012f, 0.026f),
                                    UnityEngine.Random.Range(-0.010f, 0.010f)) * speed;
            Color c = Color.Lerp(new Color(1f, 0.85f, 0.45f, 1f), new Color(1f, 0.55f, 0.2f, 1f), UnityEngine.Random.value);
            fx.Emit(at + jitter, v, UnityEngine.Random.Range(0.9f, 1.6f), UnityEngine.Random.Range(0.0018f, 0.003f), c, 0, 0.004f);
        }

        // ---- ronin -------------------------------------------------------------

        private void AnimateRonin(float dt)
        {
            // the draw: the claw lifts the sword quickly, holds at the ready, eases back
            float spin = raise > 0
                ? Mathf.Sin(Mathf.Min(1f, (1f - raise) * 3f + 0.0001f) * Mathf.PI * 0.5f) * Mathf.Min(1f, raise * 2.2f)
                : 0f;
            float idle = Mathf.Sin(time * 1.1f + personality * 2f) * 3f;

            // right claw holds the sword
            Pose(clawR, new Vector3(0, spin * 0.002f, 0),
                 CrabDesigns.Q(-95f * spin + idle - cheer * 35f, -10f * spin, -28f * spin), Vector3.one);
            if (sword != null && rest.TryGetValue(sword, out var rp))
                Pose(sword, rp.r * new Vector3(0, 0.0028f * spin, 0), CrabDesigns.I, Vector3.one);   // and it slides out of the claw

            // hat: lifts on a hop, mostly still with an occasional sway
            float sway = Mathf.Sin(time * 0.6f + personality * 5f);
            // Raising the sine to the fourth power keeps the sway near 0 most of the time, with
            // brief peaks of ±7 degrees.
            sway = Mathf.Sign(sway) * Mathf.Pow(Mathf.Abs(sway), 4f) * 7f;   // mostly still, sometimes a sway
            Pose(hat, new Vector3(0, Mathf.Max(0f, bob) * 0.0012f, 0),
                 CrabDesigns.Q(-4f * spin, 0, sway + flutter * 3f), Vector3.one);

            // scarf: an idle two-frequency flutter, plus a whip on swings/kills
            float scarfIdle = Mathf.Sin(time * 2.3f + personality * 3f) * 6f + Mathf.Sin(time * 5.1f) * 2.5f;
            Pose(scarf, Vector3.zero, CrabDesigns.Q(scarfIdle * 0.5f - flutter * 9f, scarfIdle + flutter * 6f, Mathf.Sin(time * 3.7f) * 4f), Vector3.one);

            // sakura: a couple of petals idling off the hat/shoulder, falling and drifting
            petalTimer -= dt;
            if (petalTimer <= 0 && fx != null && body != null)
            {
                // Petals come 1.1 to 2.7 s apart and start 0.035 above the body.
                petalTimer = 1.1f + UnityEngine.Random.value * 1.6f;
                Vector3 at = fx.transform.InverseTransformPoint(body.position)
                             + new Vector3(UnityEngine.Random.Range(-0.025f, 0.025f), 0.035f, UnityEngine.Random.Range(-0.02f, 0.02f));
                Petal(at, 1f);
            }

            // a gleam on the sword's edge
            glintTimer -= dt;
            if (glintTimer <= 0 && fx != null && sword != null)
            {
                // Glints come 2.5 to 5.5 s apart and sit at a fixed point on the blade, with no
                // velocity.
                glintTimer = 2.5f + UnityEngine.Random.value * 3f;
                Vector3 a = fx.transform.InverseTransformPoint(sword.TransformPoint(new Vector3(0, 0.0097f, 0.0004f)));
                fx.Emit(a, Vector3.zero, 0.45f, 0.0075f, new Color(1f, 0.97f, 0.85f, 1f), 1, 0f);
            }
        }

        private void Petal(Vector3 at, float speed)
        {
            if (fx == null) return;
            // The speed is always downward and the sideways drift is small, so petals fall slowly.
            Vector3 v = new Vector3(UnityEngine.Random.Range(-0.012f, 0.012f), -UnityEngine.Random.Range(0.006f, 0.012f), UnityEngine.Random.Range(-0.012f, 0.012f)) * speed;
            Color c = Color.Lerp(new Color(1f, 0.74f, 0.84f, 1f), new Color(1f, 0.9f, 0.94f, 1f), UnityEngine.Random.value);
            fx.Emit(at, v, UnityEngine.Random.Range(1.8f, 2.8f), UnityEngine.Random.Range(0.0026f, 0.0036f), c, 2, -0.002f);
        }

        // ---- golden ---------------------------------------------------------------

        private void AnimateGolden(float dt)
        {
            // a brief surge every few seconds: light and colour only, nothing that moves
            float bloom = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(time * 1.15f), 12f);

            // the whole body shimmers between golds, warmer and more emissive
            // during a surge
            if (mats != null)
            {
                float shine = 0.5f + 0.5f * Mathf.Sin(time * 2.3f + personality * 4f);
                float warm  = 0.5f + 0.5f * Mathf.Sin(time * 3.7f + 1f);
                Color heart = Color.Lerp(new Color(1f, 0.74f, 0.2f), new Color(1f, 0.88f, 0.42f), shine);
                heart = Color.Lerp(heart, new Color(1f, 0.66f, 0.42f), 0.25f * warm);
                heart = Color.Lerp(heart, new Color(1f, 0.97f, 0.82f), bloom * 0.6f);
                SetColor(mats[0], heart);                                      // shell
                SetColor(mats[9], Color.Lerp(heart, new Color(1f, 0.92f, 0.6f), 0.15f));  // underside
                SetColor(mats[1], Color.Lerp(heart, new Color(1f, 0.95f, 0.7f), 0.6f));   // pincers: lighter
                Color glow = heart * (0.1f + 0.1f * shine + 0.45f * bloom);
                // Alpha is reset because multiplying heart also scaled its alpha.
                glow.a = 1f;
                if (mats[0] != null) mats[0].SetColor(idEmission, glow);       // subtle everywhere...
                if (mats[9] != null) mats[9].SetColor(idEmission, glow);
                if (mats[5] != null) mats[5].SetColor(idEmission, glow * 1.4f); // ...eyes read as always-on
                if (fx != null) fx.HaloGain = 0.8f + 0.4f * shine + bloom;     // the halos swell in a surge
            }

            // coin-wave: a claw rocking, raised further on a kill
            float wave = Mathf.Sin(time * 3.2f + personality);
            wave = wave * wave * wave;
            Pose(clawL, Vector3.zero, CrabDesigns.Q(-cheer * 30f + wave * 16f, 0, -cheer * 15f), Vector3.one);

            // coin: a lazy idle turn, plus a fast spin after a kill
            Pose(coin, Vector3.zero, CrabDesigns.Q(0, Mathf.Sin(time * 2f) * 25f + cheer * 720f * (1f - cheer), 0), Vector3.one);

            // shell twinkles
            twinkleTimer -= dt;
            if (twinkleTimer <= 0 && fx != null)
            {
                // Idle twinkles come 0.22 to 0.52 s apart.
                twinkleTimer = 0.22f + UnityEngine.Random.value * 0.30f;
                Twinkle(0.018f, 0.55f);
            }
        }

        private void Twinkle(float radius, float life)
        {
            if (fx == null || body == null || modelRoot == null) return;
            Vector3 chest = fx.transform.InverseTransformPoint(body.position);
            // keep the sparkle on the upper half, above the body
            Vector3 v = UnityEngine.Random.insideUnitSphere * radius;
            // The absolute value plus 0.006 keeps every sparkle above the chest.
            v.y = Mathf.Abs(v.y) + 0.006f;
            fx.Emit(chest + v, new Vector3(0.0f, 0.010f, 0f), life, UnityEngine.Random.Range(0.006f, 0.010f), new Color(1f, 0.93f, 0.6f, 1f), 1, 0f);
        }

        // ---- hermit ------------------------------------------------------------

        private void AnimateHermit()
        {
            // the shell idles gently; a swing pulls the crab into it
            float idle = Mathf.Sin(time * 0.9f + personality * 3f) * 1.5f;
            // Quarter-sine easing of the tuck. Example: retract 0.5 gives sin(π/4) ≈ 0.71 of the
            // full pull into the shell.
            float tuck = Mathf.Sin(Mathf.Clamp01(retract) * Mathf.PI * 0.5f);
            Pose(shell, new Vector3(0, -0.0026f * tuck, 0.0035f * tuck), CrabDesigns.Q(idle * 0.5f, 0, idle), Vector3.one);
        }

        // ---- paper -------------------------------------------------------------

        private void AnimatePaper()
        {
            // scurry: a constant gentle flutter, snapping with a swing
            Pose(crab, Vector3.zero, CrabDesigns.Q(Mathf.Sin(time * 25f) * flutter * 3f, 0, flutter * 9f), Vector3.one);

            // claws flap a little now and then
            float flap = Mathf.Max(0f, Mathf.Sin(time * 0.8f + personality * 5f));
            // Raising to the 6th power keeps the flap near 0 except close to the peaks of a 7.85 s
            // cycle, then scales an 18 rad/s wobble of up to 18 degrees.
            flap = Mathf.Pow(flap, 6f) * Mathf.Sin(time * 18f) * 18f;
            if (flap != 0f)
            {
                // Multiplies onto the rotation AnimateClaws rebuilt from rest this frame, so the
                // flap does not build up.
                if (clawL != null) clawL.localRotation *= CrabDesigns.Q(0, 0, -flap);
                if (clawR != null) clawR.localRotation *= CrabDesigns.Q(0, 0, flap);
            }
        }

        // ---- materials ---------------------------------------------------------

        private static void SetColor(Material m, Color c)
        {
            if (m == null) return;
            // Writes whichever of the two colour property names the shader has, so both naming
            // conventions work.
            if (m.HasProperty(idColor)) m.SetColor(idColor, c);
            if (m.HasProperty(idBaseColor)) m.SetColor(idBaseColor, c);
        }
    }
}
