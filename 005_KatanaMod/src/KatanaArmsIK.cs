using System;
using System.Text;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Two-bone IK for the first-person arms: the right hand carries the weapon root onto the
    /// blade's grip (through the calibrated grip frame), the left hand holds the handle below it
    /// when TwoHandedGrip is on. Motion cues (inspect styles) can pull either hand to its own
    /// target; InspectBlend eases the hands back to their animated pose.
    /// </summary>
    internal sealed class KatanaArmsIK
    {
        /// <summary>One arm: upper arm, forearm and hand with the animated rotations captured this frame.</summary>
        private sealed class Chain
        {
            public Transform upper, fore, hand;
            public Quaternion upperAnim, foreAnim, handAnim;
            /// <summary>Used share of the full reach (1 = straight arm).</summary>
            public float reachUse;
            /// <summary>Target minus the reached hand position.</summary>
            public Vector3 reachError;

            public bool Valid => upper != null && fore != null && hand != null;

            public void Capture()
            {
                upperAnim = upper.localRotation;
                foreAnim = fore.localRotation;
                handAnim = hand.localRotation;
            }

            public void Restore(float w)
            {
                upper.localRotation = Quaternion.Slerp(upper.localRotation, upperAnim, w);
                fore.localRotation = Quaternion.Slerp(fore.localRotation, foreAnim, w);
                hand.localRotation = Quaternion.Slerp(hand.localRotation, handAnim, w);
            }

            /// <summary>Analytic two-bone solve keeping the elbow on its current side; then turns the hand.</summary>
            public void Solve(Vector3 target, Quaternion handRot, float weight)
            {
                if (!(weight > 0f)) return;
                Vector3 a = upper.position, b = fore.position, c = hand.position;
                float l1 = (b - a).magnitude, l2 = (c - b).magnitude;
                if (l1 < 1e-5f || l2 < 1e-5f) return;
                Vector3 goal = Vector3.Lerp(c, target, weight);
                Vector3 toGoal = goal - a;
                // The reach is clamped just short of straight, so the elbow never locks or flips.
                float dist = Mathf.Clamp(toGoal.magnitude, Mathf.Abs(l1 - l2) + 1e-4f, (l1 + l2) * 0.999f);
                Vector3 dir = toGoal.sqrMagnitude > 1e-10f ? toGoal.normalized : (c - a).normalized;
                // Bend plane: keep the current elbow side.
                Vector3 pole = Vector3.ProjectOnPlane(b - a, dir);
                if (pole.sqrMagnitude < 1e-8f) pole = Vector3.ProjectOnPlane(Vector3.down, dir);
                if (pole.sqrMagnitude < 1e-8f) pole = Vector3.ProjectOnPlane(Vector3.right, dir);
                pole.Normalize();
                // Law of cosines: distance of the elbow along dir and off it.
                float along = (l1 * l1 - l2 * l2 + dist * dist) / (2f * dist);
                float off = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - along * along));
                Vector3 elbow = a + dir * along + pole * off;

                upper.rotation = FromTo(b - a, elbow - a) * upper.rotation;
                Vector3 handNow = hand.position;
                Vector3 reached = a + dir * dist;
                fore.rotation = FromTo(handNow - fore.position, reached - fore.position) * fore.rotation;
                hand.rotation = Quaternion.Slerp(hand.rotation, handRot, weight);
                reachUse = dist / (l1 + l2);
                reachError = goal - hand.position;
            }
        }

        private readonly Chain right = new Chain();
        private readonly Chain left = new Chain();
        private Transform weaponRoot;

        /// <summary>The blade's rotation in weapon-root space (see KatanaBehaviour.CalibrateGripFrame).</summary>
        public Quaternion GripFrame = Quaternion.identity;
        public bool GripFrameCalibrated;
        /// <summary>0 = hands on the blade, 1 = hands fully back on their animated pose.</summary>
        public float InspectBlend;

        public Vector3 RightCuePos, LeftCuePos;
        public Quaternion RightCueRot = Quaternion.identity, LeftCueRot = Quaternion.identity;
        public float RightCueWeight, LeftCueWeight;
        public bool RightCueLoose, LeftCueLoose;

        public Transform WeaponRootTransform => weaponRoot;

        public bool Valid => weaponRoot != null && right.Valid && left.Valid;

        /// <summary>
        /// Finds the arm chains of the first-person rig: the right hand is the weapon root's parent,
        /// the left hand is the rig's LeftHand; forearm and upper arm are their parents. Null when
        /// the rig is incomplete.
        /// </summary>
        public static KatanaArmsIK Create(PlayerAnimation anim)
        {
            if (anim == null) return null;
            Transform wr = anim.WeaponRoot;
            Transform lh = anim.LeftHand;
            if (wr == null || lh == null || wr.parent == null) return null;
            KatanaArmsIK ik = new KatanaArmsIK { weaponRoot = wr };
            if (!Fill(ik.right, wr.parent) || !Fill(ik.left, lh)) return null;
            return ik;
        }

        private static bool Fill(Chain c, Transform hand)
        {
            c.hand = hand;
            c.fore = hand != null ? hand.parent : null;
            c.upper = c.fore != null ? c.fore.parent : null;
            return c.Valid;
        }

        /// <summary>Stores this frame's animated arm pose, the base the solve and InspectBlend return to.</summary>
        public void CaptureAnimatedPose()
        {
            if (!Valid) return;
            right.Capture();
            left.Capture();
        }

        public void ClearCues()
        {
            RightCueWeight = LeftCueWeight = 0f;
            RightCueLoose = LeftCueLoose = false;
        }

        /// <summary>Puts the hands on the blade posed at `blade`, weight 0..1.</summary>
        public void Solve(Transform blade, float weight)
        {
            if (!Valid || blade == null) return;
            float w = Mathf.Clamp01(weight) * (1f - Mathf.Clamp01(InspectBlend));
            float scale = Mathf.Abs(blade.lossyScale.z);
            if (!(scale > 1e-5f)) scale = 1f;

            // Right hand: the weapon root must sit on the grip with the grip frame's orientation.
            Quaternion wrTarget = blade.rotation * Quaternion.Inverse(GripFrame);
            Quaternion handRot = wrTarget * Quaternion.Inverse(Quaternion.Inverse(right.hand.rotation) * weaponRoot.rotation);
            Vector3 delta = (handRot * Quaternion.Inverse(right.hand.rotation)) * (weaponRoot.position - right.hand.position);
            Vector3 rightTarget = blade.position - delta;
            float rw = w;
            if (RightCueWeight > 0f)
            {
                // A cue pulls the hand to its own target; a loose cue leaves the hand's turn animated.
                rightTarget = Vector3.Lerp(rightTarget, RightCuePos, Mathf.Clamp01(RightCueWeight));
                handRot = RightCueLoose ? right.hand.rotation : Quaternion.Slerp(handRot, RightCueRot, Mathf.Clamp01(RightCueWeight));
                rw = Mathf.Max(rw, Mathf.Clamp01(RightCueWeight));
            }
            right.Solve(rightTarget, handRot, rw);

            // Left hand: lower on the handle, keeping its animated turn relative to the blade.
            bool twoHanded = KatanaPlugin.TwoHandedGrip == null || KatanaPlugin.TwoHandedGrip.Value;
            float offset = KatanaPlugin.LeftHandOffset != null ? KatanaPlugin.LeftHandOffset.Value : 0f;
            Vector3 leftTarget = blade.position - blade.forward * ((0.13f + offset) * scale);
            Quaternion leftRot = Quaternion.LookRotation(blade.forward, -blade.right);
            float lw = twoHanded ? w : 0f;
            if (LeftCueWeight > 0f)
            {
                leftTarget = lw > 0f ? Vector3.Lerp(leftTarget, LeftCuePos, Mathf.Clamp01(LeftCueWeight)) : LeftCuePos;
                leftRot = LeftCueLoose ? left.hand.rotation : Quaternion.Slerp(leftRot, LeftCueRot, Mathf.Clamp01(LeftCueWeight));
                lw = Mathf.Max(lw, Mathf.Clamp01(LeftCueWeight));
            }
            if (lw > 0f) left.Solve(leftTarget, leftRot, lw);
            else left.Restore(1f);
        }

        private static Quaternion FromTo(Vector3 from, Vector3 to)
        {
            if (from.sqrMagnitude < 1e-10f || to.sqrMagnitude < 1e-10f) return Quaternion.identity;
            Vector3 axis = Vector3.Cross(from, to);
            float angle = Vector3.Angle(from, to);
            if (axis.sqrMagnitude < 1e-12f) return Quaternion.identity;
            return Quaternion.AngleAxis(angle, axis.normalized);
        }

        /// <summary>Logs the first-person rig under FirstPersonRoot (names, local poses) for tuning.</summary>
        public static void DumpRig(PlayerAnimation anim)
        {
            if (anim == null) return;
            StringBuilder sb = new StringBuilder("[Katana] FP rig dump");
            try
            {
                sb.Append("\n WeaponRoot=").Append(anim.WeaponRoot != null ? anim.WeaponRoot.name : "null")
                  .Append(" LeftHand=").Append(anim.LeftHand != null ? anim.LeftHand.name : "null");
                Transform root = anim.FirstPersonRoot;
                if (root != null) Dump(sb, root, 1);
            }
            catch (Exception e) { sb.Append("\n (dump failed: ").Append(e.Message).Append(')'); }
            KatanaPlugin.Logger?.LogInfo(sb.ToString());
        }

        private static void Dump(StringBuilder sb, Transform t, int depth)
        {
            // Deep rigs are cut at 24 levels.
            if (depth > 24) return;
            Vector3 p = t.localPosition, e = t.localRotation.eulerAngles;
            sb.Append('\n').Append(' ', depth * 2).Append(t.name)
              .Append(string.Format(" pos=({0:F3}, {1:F3}, {2:F3}) rot=({3:F1}, {4:F1}, {5:F1})", p.x, p.y, p.z, e.x, e.y, e.z));
            for (int i = 0; i < t.childCount; i++) Dump(sb, t.GetChild(i), depth + 1);
        }
    }
}
