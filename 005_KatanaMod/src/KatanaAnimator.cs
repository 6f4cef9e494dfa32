using UnityEngine;

namespace KatanaMod
{
    /// <summary>What the player's body is doing this frame, for the procedural motion.</summary>
    internal struct KatanaMotionInput
    {
        public float planarSpeed;
        public float yVelocity;
        public bool grounded;
        public bool sprinting;
        public bool sliding;
        public bool crouching;
    }

    /// <summary>
    /// Procedural first-person motion of the blade, in camera space about the grip position: the
    /// equip draw, the combo swings (driven by progress), guard, plunge dive and slam, the inspect
    /// motion styles (with hand cues, the saya and the detached tosses) and the walk, sprint,
    /// slide, air and landing motion layered on top. Every change of action cross-fades from the
    /// pose on screen, so the blade never jumps.
    /// </summary>
    internal sealed class KatanaAnimator
    {
        /// <summary>Camera-space targets the inspect styles give the hands; weight 0 = no cue.</summary>
        internal struct HandCues
        {
            public Vector3 rightPos, leftPos;
            public Quaternion rightRot, leftRot;
            public float rightW, leftW;
            public bool rightLoose, leftLoose;
        }

        private enum Act { Idle, Equip, Swing, Guard, Plunge, Impact, Inspect, Tail }

        private struct Key
        {
            public float t;
            public Vector3 pos;
            public Vector3 euler;
            /// <summary>The rotation is absolute camera space (saya poses), not relative to rest.</summary>
            public bool abs;
        }

        private const float EquipTime = 0.45f;
        private const float TailTime = 0.5f;
        private const float AnticipationEnd = 0.14f;
        private const float SweepEnd = 0.5f;
        // Offsets are authored at the resting first-person size.
        private const float AuthoredScale = 0.6f;

        // Swing key rotations (camera space): horizontal, reverse diagonal, finisher, dash / whirl.
        private static readonly Vector3[] SwingStart =
            { new Vector3(-55f, 55f, -45f), new Vector3(0f, -80f, 90f), new Vector3(-95f, 5f, 0f), new Vector3(8f, -80f, -90f) };
        private static readonly Vector3[] SwingEnd =
            { new Vector3(35f, -55f, -45f), new Vector3(8f, 75f, 90f), new Vector3(55f, 0f, 0f), new Vector3(-6f, 75f, -90f) };

        // The saya is held low at the left, relative to the grip.
        private static readonly Vector3 SayaOffset = new Vector3(-0.18f, -0.06f, -0.05f);
        private static readonly Vector3 SayaEuler = new Vector3(10f, -5f, 0f);

        private static readonly float[] InspectSeconds = { 3.0f, 2.6f, 2.2f, 3.2f, 3.0f, 3.4f, 4.2f, 3.6f };
        private const float DefaultInspectSeconds = 2.2f;

        private static Key K(float t, float px, float py, float pz, float ex, float ey, float ez, bool abs = false)
        {
            return new Key { t = t, pos = new Vector3(px, py, pz), euler = new Vector3(ex, ey, ez), abs = abs };
        }

        // Saya keys: at the mouth (root 15 cm out along the saya) and sheathed.
        private static Key Mouth(float t) { Key k = K(t, 0f, 0f, 0f, SayaEuler.x, SayaEuler.y, SayaEuler.z, true); k.pos = SayaOffset + Quaternion.Euler(SayaEuler) * new Vector3(0f, 0f, 0.15f); return k; }
        private static Key Sheathed(float t) { Key k = K(t, 0f, 0f, 0f, SayaEuler.x, SayaEuler.y, SayaEuler.z, true); k.pos = SayaOffset; return k; }

        private static readonly Key[] DefaultKeys =
        {
            K(0f, 0f, 0f, 0f, 0f, 0f, 0f), K(0.25f, -0.06f, 0.06f, 0.02f, -25f, -40f, 70f),
            K(0.6f, -0.06f, 0.06f, 0.02f, -25f, -40f, -50f), K(0.85f, 0f, 0.01f, 0f, -5f, 0f, 0f), K(1f, 0f, 0f, 0f, 0f, 0f, 0f)
        };

        private static readonly Key[][] StyleKeys =
        {
            // 0 inspection: the blade held flat in front, turned over once
            new[] { K(0f, 0f, 0f, 0f, 0f, 0f, 0f), K(0.2f, -0.1f, 0.08f, 0f, -5f, -70f, 80f), K(0.5f, -0.12f, 0.1f, 0.02f, -15f, -80f, 95f),
                    K(0.7f, -0.1f, 0.08f, 0.02f, -10f, -70f, -25f), K(0.82f, 0f, 0.02f, 0f, -5f, 0f, 0f), K(1f, 0f, 0f, 0f, 0f, 0f, 0f) },
            // 1 hilt spin: raised, spun free (detach), caught
            new[] { K(0f, 0f, 0f, 0f, 0f, 0f, 0f), K(0.25f, 0f, 0.02f, 0f, -20f, 0f, 0f), K(0.76f, 0f, 0.02f, 0f, -20f, 0f, 0f),
                    K(0.9f, 0f, 0f, 0f, 0f, 0f, 0f), K(1f, 0f, 0f, 0f, 0f, 0f, 0f) },
            // 2 chiburi: raise, snap down to flick the blood off, hold, return
            new[] { K(0f, 0f, 0f, 0f, 0f, 0f, 0f), K(0.15f, 0.02f, 0.1f, -0.02f, -70f, 10f, 20f), K(0.24f, 0.08f, -0.06f, 0.05f, 30f, 35f, 40f),
                    K(0.45f, 0.08f, -0.06f, 0.05f, 30f, 35f, 40f), K(0.8f, 0f, 0f, 0f, 0f, 0f, 0f), K(1f, 0f, 0f, 0f, 0f, 0f, 0f) },
            // 3 blade wipe: flat across the view while the left hand runs along it
            new[] { K(0f, 0f, 0f, 0f, 0f, 0f, 0f), K(0.25f, -0.1f, 0.04f, 0f, 0f, -80f, 90f), K(0.8f, -0.1f, 0.04f, 0f, 0f, -80f, 90f),
                    K(0.92f, 0f, 0f, 0f, 0f, 0f, 0f), K(1f, 0f, 0f, 0f, 0f, 0f, 0f) },
            // 4 figure eight: four crossing cuts, a tap and a glint
            new[] { K(0f, 0f, 0f, 0f, 0f, 0f, 0f), K(0.12f, -0.05f, 0.03f, 0.03f, -10f, -40f, -60f), K(0.27f, 0.05f, -0.03f, 0.03f, 20f, 40f, 60f),
                    K(0.39f, -0.05f, -0.03f, 0.03f, 20f, -40f, -60f), K(0.51f, 0.05f, 0.03f, 0.03f, -10f, 40f, 60f),
                    K(0.61f, 0f, 0.02f, 0.06f, -30f, 0f, 0f), K(0.71f, 0f, 0.04f, 0.02f, -40f, 0f, 30f), K(0.9f, 0f, 0f, 0f, 0f, 0f, 0f), K(1f, 0f, 0f, 0f, 0f, 0f, 0f) },
            // 5 noto: into the saya, the click, and drawn again
            new[] { K(0f, 0f, 0f, 0f, 0f, 0f, 0f), Mouth(0.18f), Sheathed(0.47f), Sheathed(0.7f), K(0.78f, 0.06f, 0.02f, 0.04f, -10f, 30f, -30f),
                    K(0.92f, 0f, 0f, 0f, 0f, 0f, 0f), K(1f, 0f, 0f, 0f, 0f, 0f, 0f) },
            // 6 iaido: sheathed, breath, the flash draw across, back into the saya (the tail draws it again)
            new[] { K(0f, 0f, 0f, 0f, 0f, 0f, 0f), Mouth(0.06f), Sheathed(0.14f), Sheathed(0.38f), K(0.405f, 0.12f, 0.02f, 0.05f, 5f, 75f, -90f, true),
                    K(0.55f, 0.12f, 0.02f, 0.05f, 5f, 75f, -90f, true), Mouth(0.75f), Sheathed(0.88f), Sheathed(1f) },
            // 7 juggler: wind up, two tosses (detach), a flourish
            new[] { K(0f, 0f, 0f, 0f, 0f, 0f, 0f), K(0.15f, 0f, 0.03f, 0f, -25f, 0f, 0f), K(0.8f, 0f, 0.03f, 0f, -25f, 0f, 0f),
                    K(0.94f, 0f, 0.05f, 0f, -35f, -20f, 30f), K(1f, 0f, 0f, 0f, 0f, 0f, 0f) },
        };

        private Act act;
        private float actT;
        private Vector3 fromPos;
        private Quaternion fromRot = Quaternion.identity;
        private float fadeT, fadeLen;

        private int swingMove;
        private float swingP;
        private Vector3 gripDir;
        private float flick;
        private float impactHold;
        private int inspectStyle = -1;
        private float inspectSpeed = 1f;
        private float inspectP;

        // Locomotion layer.
        private float phase, bobAmp, air, land, landVel, slide, crouch, sprint, lastYVelocity;
        private bool wasGrounded = true;

        public bool IsEquipping => act == Act.Equip;
        public bool IsInspecting => act == Act.Inspect;
        /// <summary>The playing inspect style, -1 when none (or the default inspect).</summary>
        public int InspectStyle => act == Act.Inspect ? inspectStyle : -1;
        public float InspectProgress => act == Act.Inspect ? inspectP : 0f;
        /// <summary>Progress of the draw that follows the iaido style, -1 when none.</summary>
        public float TailDrawProgress => act == Act.Tail ? Mathf.Clamp01(actT / TailTime) : -1f;

        /// <summary>While the blade is tossed free, the arms relax halfway to their animated pose.</summary>
        public float InspectArmBlend
        {
            get
            {
                if (!GetDetach(out _, out _, out _)) return 0f;
                return 0.5f * Mathf.Sin(Mathf.PI * DetachPhase());
            }
        }

        private static Vector3 Grip()
        {
            return KatanaPlugin.GripPosition != null ? KatanaPlugin.GripPosition.Value : new Vector3(0.16f, -0.26f, 0.40f);
        }

        private static Quaternion Rest()
        {
            return Quaternion.Euler(KatanaPlugin.RestAngles != null ? KatanaPlugin.RestAngles.Value : new Vector3(-14f, -6f, 4f));
        }

        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        // ---- actions ----

        public void Reset()
        {
            act = Act.Idle;
            actT = fadeT = fadeLen = 0f;
            swingP = flick = impactHold = inspectP = 0f;
            inspectStyle = -1;
            phase = bobAmp = air = land = landVel = slide = crouch = sprint = lastYVelocity = 0f;
            wasGrounded = true;
        }

        /// <summary>Starts an action, cross-fading over `fade` seconds from the pose on screen.</summary>
        private void Begin(Act a, float fade)
        {
            Compose(out fromPos, out fromRot);
            act = a;
            actT = 0f;
            fadeT = 0f;
            fadeLen = fade;
        }

        public void TriggerEquip()
        {
            // The draw starts low on purpose: equipping jumps to its first pose.
            act = Act.Equip;
            actT = 0f;
            fadeLen = 0f;
        }

        public void BeginSwing(int move)
        {
            Begin(Act.Swing, 0f);
            swingMove = Mathf.Clamp(move, 0, SwingStart.Length - 1);
            swingP = 0f;
            Vector3 d0 = Quaternion.Euler(SwingStart[swingMove]) * Vector3.forward;
            Vector3 d1 = Quaternion.Euler(SwingEnd[swingMove]) * Vector3.forward - d0;
            d1.z = 0f;
            gripDir = d1.sqrMagnitude > 1e-4f ? d1.normalized : Vector3.zero;
        }

        public void SetSwingProgress(float p)
        {
            swingP = Mathf.Clamp01(p);
        }

        public void EndSwing()
        {
            if (act == Act.Swing) Begin(Act.Idle, 0.12f);
        }

        public void BeginGuard()
        {
            Begin(Act.Guard, 0.1f);
            flick = 0f;
        }

        public void EndGuard()
        {
            if (act == Act.Guard) Begin(Act.Idle, 0.15f);
        }

        /// <summary>A parry kicks the guard; a perfect one harder.</summary>
        public void GuardFlick(bool perfect)
        {
            flick = perfect ? 1f : 0.6f;
        }

        public void BeginPlunge()
        {
            Begin(Act.Plunge, 0.12f);
        }

        public void CancelPlunge()
        {
            if (act == Act.Plunge) Begin(Act.Idle, 0.2f);
        }

        /// <summary>The slam: holds the impact pose for `stop` seconds, then recovers.</summary>
        public void PlungeImpact(float stop)
        {
            Begin(Act.Impact, 0.05f);
            impactHold = Mathf.Max(0f, stop);
        }

        /// <summary>Starts an inspect style (-1 = default) at a speed; a running inspect is not restarted.</summary>
        public void TriggerInspect(int style, float speed)
        {
            if (act == Act.Inspect) return;
            Begin(Act.Inspect, 0.15f);
            inspectStyle = style >= 0 && style < StyleKeys.Length ? style : -1;
            inspectSpeed = speed > 0f ? speed : 1f;
            inspectP = 0f;
        }

        // ---- time ----

        public void Update(float dt, KatanaMotionInput input)
        {
            if (!(dt > 0f) || float.IsInfinity(dt)) return;
            actT += dt;
            fadeT += dt;
            flick *= Mathf.Exp(-12f * dt);
            switch (act)
            {
                case Act.Equip:
                    if (actT >= EquipTime) act = Act.Idle;
                    break;
                case Act.Impact:
                    if (actT >= impactHold + 0.35f) { act = Act.Idle; fadeLen = 0f; }
                    break;
                case Act.Inspect:
                    float seconds = inspectStyle >= 0 ? InspectSeconds[inspectStyle] : DefaultInspectSeconds;
                    inspectP += dt * inspectSpeed / seconds;
                    if (inspectP >= 1f)
                    {
                        inspectP = 1f;
                        // The iaido style ends sheathed; the tail draws the blade again.
                        bool tail = inspectStyle == 6;
                        act = tail ? Act.Tail : Act.Idle;
                        actT = 0f;
                        fadeLen = 0f;
                    }
                    break;
                case Act.Tail:
                    if (actT >= TailTime) act = Act.Idle;
                    break;
            }
            Locomotion(dt, input);
        }

        private void Locomotion(float dt, KatanaMotionInput input)
        {
            float speed = Mathf.Max(0f, input.planarSpeed);
            bool walking = input.grounded && !input.sliding && speed > 0.2f;
            phase = Mathf.Repeat(phase + dt * speed * (input.sprinting ? 1.5f : 1.3f), Mathf.PI * 2f);
            float k8 = 1f - Mathf.Exp(-8f * dt);
            bobAmp = Mathf.Lerp(bobAmp, walking ? Mathf.Clamp01(speed / 7f) * (input.sprinting ? 1.4f : 1f) : 0f, k8);
            air = Mathf.Lerp(air, input.grounded ? 0f : Mathf.Clamp(-input.yVelocity * 0.003f, -0.025f, 0.03f), 1f - Mathf.Exp(-10f * dt));
            // Landing after a fall kicks a spring that dips the blade and settles.
            if (input.grounded && !wasGrounded && lastYVelocity < -3f)
                landVel -= Mathf.Min(0.06f, -lastYVelocity * 0.005f) * 12f;
            landVel += (-land * 180f - landVel * 22f) * dt;
            land += landVel * dt;
            slide = Mathf.Lerp(slide, input.sliding ? 1f : 0f, k8);
            crouch = Mathf.Lerp(crouch, input.crouching ? 1f : 0f, k8);
            sprint = Mathf.Lerp(sprint, input.sprinting && input.grounded && act == Act.Idle ? 1f : 0f, 1f - Mathf.Exp(-6f * dt));
            lastYVelocity = input.yVelocity;
            wasGrounded = input.grounded;
        }

        // ---- evaluation ----

        /// <summary>The blade's camera-space pose this frame: position about the grip and rotation.</summary>
        public bool Evaluate(out Vector3 pos, out Quaternion rot)
        {
            Compose(out pos, out rot);
            float sway = KatanaPlugin.MovementSway != null ? Mathf.Clamp(KatanaPlugin.MovementSway.Value, 0f, 3f) : 1f;
            float bob = (1f - Mathf.Cos(2f * phase)) * 0.5f;
            pos += new Vector3(Mathf.Sin(phase) * 0.008f * bobAmp * sway, (bob * 0.012f * bobAmp + air) * sway + land - 0.02f * crouch, 0f)
                 + new Vector3(0.02f, -0.03f, -0.03f) * sprint + new Vector3(0.02f, -0.02f, 0f) * slide;
            rot = Quaternion.Euler(14f * sprint + bob * 1.2f * bobAmp * sway, Mathf.Sin(phase) * 1.5f * bobAmp * sway, -12f * slide) * rot;
            return true;
        }

        /// <summary>The action pose with the running cross-fade, without the locomotion layer.</summary>
        private void Compose(out Vector3 pos, out Quaternion rot)
        {
            ActionPose(out pos, out rot);
            if (fadeLen > 0f && fadeT < fadeLen)
            {
                float w = Smooth(fadeT / fadeLen);
                pos = Vector3.Lerp(fromPos, pos, w);
                rot = Quaternion.Slerp(fromRot, rot, w);
            }
        }

        private void ActionPose(out Vector3 pos, out Quaternion rot)
        {
            Vector3 grip = Grip();
            Quaternion rest = Rest();
            pos = grip;
            rot = rest;
            switch (act)
            {
                case Act.Equip:
                {
                    // Drawn up from low and tilted, easing out onto the grip.
                    float u = Mathf.Clamp01(actT / EquipTime);
                    float e = 1f - (1f - u) * (1f - u) * (1f - u);
                    pos = Vector3.Lerp(grip + new Vector3(-0.04f, -0.25f, -0.1f), grip, e);
                    rot = Quaternion.Slerp(rest * Quaternion.Euler(55f, 0f, 0f), rest, e);
                    break;
                }
                case Act.Swing:
                    SwingPose(grip, rest, out pos, out rot);
                    break;
                case Act.Guard:
                    pos = grip + new Vector3(-0.1f, 0.06f, 0f);
                    rot = Quaternion.Euler(-10f - 8f * flick, -75f, 80f + 6f * flick);
                    break;
                case Act.Plunge:
                    pos = grip + new Vector3(-0.08f, 0.05f, 0.05f);
                    rot = Quaternion.Euler(80f, 0f, 0f);
                    break;
                case Act.Impact:
                {
                    Vector3 ip = grip + new Vector3(-0.04f, -0.05f, 0.1f);
                    Quaternion ir = Quaternion.Euler(95f, 0f, 0f);
                    float r = Smooth((actT - impactHold) / 0.35f);
                    pos = Vector3.Lerp(ip, grip, r);
                    rot = Quaternion.Slerp(ir, rest, r);
                    break;
                }
                case Act.Inspect:
                    KeyPose(inspectStyle >= 0 ? StyleKeys[inspectStyle] : DefaultKeys, inspectP, grip, rest, out pos, out rot);
                    break;
                case Act.Tail:
                {
                    float u = Smooth(actT / TailTime);
                    pos = Vector3.Lerp(grip + SayaOffset, grip, u);
                    rot = Quaternion.Slerp(Quaternion.Euler(SayaEuler), rest, u);
                    break;
                }
            }
        }

        private void SwingPose(Vector3 grip, Quaternion rest, out Vector3 pos, out Quaternion rot)
        {
            // Anticipation eases from where the blade was into the start pose, the sweep runs to
            // the end pose, and recovery returns to rest; the grip drifts 7 cm along the cut.
            Vector3 dStart = -gripDir * 0.07f;
            Vector3 dEnd = gripDir * 0.07f;
            Vector3 start = SwingStart[swingMove], end = SwingEnd[swingMove];
            float p = swingP;
            if (p < AnticipationEnd)
            {
                float i = Smooth(p / AnticipationEnd);
                rot = Quaternion.Slerp(fromRot, Quaternion.Euler(start), i);
                pos = Vector3.Lerp(fromPos, grip + dStart, i);
            }
            else if (p < SweepEnd)
            {
                float s = Mathf.Clamp01((p - AnticipationEnd) / (SweepEnd - AnticipationEnd));
                s = 1f - (1f - s) * (1f - s) * (1f - s);
                rot = Quaternion.Euler(Vector3.Lerp(start, end, s));
                pos = grip + Vector3.Lerp(dStart, dEnd, s) + Vector3.forward * (0.05f * Mathf.Sin(s * Mathf.PI));
            }
            else
            {
                float r = Smooth((p - SweepEnd) / (1f - SweepEnd));
                rot = Quaternion.Slerp(Quaternion.Euler(end), rest, r);
                pos = grip + Vector3.Lerp(dEnd, Vector3.zero, r);
            }
        }

        private static void KeyPose(Key[] keys, float t, Vector3 grip, Quaternion rest, out Vector3 pos, out Quaternion rot)
        {
            int i = 0;
            while (i < keys.Length - 2 && t > keys[i + 1].t) i++;
            Key a = keys[i], b = keys[i + 1];
            float u = Smooth((t - a.t) / Mathf.Max(1e-4f, b.t - a.t));
            pos = grip + Vector3.Lerp(a.pos, b.pos, u);
            Quaternion ra = a.abs ? Quaternion.Euler(a.euler) : rest * Quaternion.Euler(a.euler);
            Quaternion rb = b.abs ? Quaternion.Euler(b.euler) : rest * Quaternion.Euler(b.euler);
            rot = Quaternion.Slerp(ra, rb, u);
        }

        // ---- cues ----

        /// <summary>Saya weight of the sheathing styles (5 noto, 6 iaido and its tail).</summary>
        private float SayaWeight()
        {
            if (act == Act.Tail) return 1f - Smooth((actT / TailTime - 0.4f) / 0.4f);
            if (act != Act.Inspect) return 0f;
            if (inspectStyle == 5) return Smooth(inspectP / 0.12f) * (1f - Smooth((inspectP - 0.85f) / 0.1f));
            if (inspectStyle == 6) return Smooth(inspectP / 0.04f);
            return 0f;
        }

        /// <summary>Camera-space pose of the saya and its placement weight, false when hidden.</summary>
        public bool GetSaya(out Vector3 pos, out Quaternion rot, out float w)
        {
            w = SayaWeight();
            Evaluate(out Vector3 bladePos, out Quaternion bladeRot);
            // The saya sits where the blade sheathes, moving with the body like the blade.
            Compose(out Vector3 keyPos, out _);
            pos = Grip() + SayaOffset + (bladePos - keyPos);
            rot = Quaternion.Euler(SayaEuler);
            return w > 0.01f;
        }

        private float DetachPhase()
        {
            if (act != Act.Inspect) return -1f;
            float t = inspectP;
            if (inspectStyle == 1 && t >= 0.3f && t <= 0.76f) return (t - 0.3f) / 0.46f;
            if (inspectStyle == 7 && t >= 0.2f && t <= 0.34f) return (t - 0.2f) / 0.14f;
            if (inspectStyle == 7 && t >= 0.5f && t <= 0.64f) return (t - 0.5f) / 0.14f;
            return -1f;
        }

        /// <summary>
        /// The blade leaving the hands (hilt spin, juggler tosses): camera-space offset, rotation and
        /// the pivot's distance along the blade, all at the authored size.
        /// </summary>
        public bool GetDetach(out Vector3 offset, out Quaternion rot, out float pivot)
        {
            offset = Vector3.zero;
            rot = Quaternion.identity;
            pivot = 0f;
            float s = DetachPhase();
            if (s < 0f) return false;
            if (inspectStyle == 1)
            {
                // Two turns in the screen plane about a point just above the grip.
                rot = Quaternion.AngleAxis(720f * Smooth(s), Vector3.forward);
                pivot = 0.1f;
            }
            else
            {
                // A toss: up and back down on a parabola, one turn about the view's right axis.
                offset = new Vector3(0f, 4f * s * (1f - s) * 0.35f, 0f);
                rot = Quaternion.AngleAxis(360f * s, Vector3.right);
                pivot = 0.35f;
            }
            return true;
        }

        /// <summary>Hand targets of the inspect styles: the left hand on the blade's spine, along it, or on the saya.</summary>
        public bool GetHandCues(out HandCues cues)
        {
            cues = default(HandCues);
            cues.rightRot = cues.leftRot = Quaternion.identity;
            if (act != Act.Inspect && act != Act.Tail) return false;
            Evaluate(out Vector3 pos, out Quaternion rot);
            float t = inspectP;
            if (act == Act.Inspect && inspectStyle == 0)
            {
                // Supporting the spine mid-blade.
                cues.leftW = Smooth((t - 0.1f) / 0.12f) * (1f - Smooth((t - 0.72f) / 0.12f));
                cues.leftPos = pos + rot * new Vector3(0f, 0.02f, 0.45f * AuthoredScale);
                cues.leftRot = rot;
            }
            else if (act == Act.Inspect && inspectStyle == 3)
            {
                // Wiping from the guard to the tip.
                float along = Mathf.Lerp(0.1f, 0.85f, Smooth((t - 0.3f) / 0.5f));
                cues.leftW = Smooth((t - 0.2f) / 0.1f) * (1f - Smooth((t - 0.8f) / 0.1f));
                cues.leftPos = pos + rot * new Vector3(0f, 0.015f, along * AuthoredScale);
                cues.leftRot = rot;
            }
            else if (GetSaya(out Vector3 sp, out Quaternion sr, out float w))
            {
                // Holding the saya at its mouth.
                cues.leftW = w;
                cues.leftPos = sp + sr * new Vector3(0f, 0f, KatanaSaya.MouthZ * AuthoredScale);
                cues.leftRot = sr;
            }
            return cues.leftW > 0.001f || cues.rightW > 0.001f;
        }
    }
}
