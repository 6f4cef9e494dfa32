using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Third-person animation of a remote holder's katana: the blade rests in sword grip along the
    /// gun model, and the moves other players send drive overlays on top of that rest pose: combo
    /// slashes, the guard stance, the plunge dive and slam, and the inspect motions (with the saya
    /// for the sheathing styles).
    /// </summary>
    internal sealed class KatanaThirdPerson
    {
        private readonly ThirdPersonSwing swing = new ThirdPersonSwing();
        private bool captured;
        private Quaternion restLocalRot = Quaternion.identity;
        private Transform root;

        // The guard message is resent every 0.25 s while held; the pose holds a little longer.
        private const float GuardHold = 0.6f;
        private const float PlungeHold = 1.5f;
        private const float ImpactTime = 0.45f;
        private const float InspectTime = 2.6f;

        private float guardUntil = -100f;
        private float plungeUntil = -100f;
        private float impactAt = -100f;
        private float inspectAt = -100f;
        private int inspectStyle = -1;
        private float guardW, plungeW;

        /// <summary>Forget the captured model; the next Pose places the blade again.</summary>
        public void Reset()
        {
            captured = false;
            root = null;
            guardW = plungeW = 0f;
            guardUntil = plungeUntil = impactAt = inspectAt = -100f;
            inspectStyle = -1;
        }

        /// <summary>A remote move: 0–3 slashes, 4 guard, 5 plunge dive, 6 plunge impact, 8–15 inspect styles.</summary>
        public void TriggerSwing(int move)
        {
            float now = Time.time;
            if (move == KatanaBehaviour.NetMoveGuard)
            {
                guardUntil = now + GuardHold;
            }
            else if (move == 5)
            {
                plungeUntil = now + PlungeHold;
            }
            else if (move == 6)
            {
                plungeUntil = -100f;
                impactAt = now;
            }
            else if (move >= 8 && move < 16)
            {
                inspectStyle = move - 8;
                inspectAt = now;
            }
            else
            {
                // A slash drops the guard and any running inspect.
                guardUntil = -100f;
                inspectAt = -100f;
                swing.Trigger();
            }
        }

        public void Pose(Gun gun, Transform gunModel, Transform modelRoot, float dt)
        {
            if (modelRoot == null) return;
            if (!captured || root != modelRoot)
            {
                KatanaVisual.PlaceAlongMuzzle(gun, gunModel, modelRoot);
                // Sword grip tilts the rest pose by -55 degrees about local x, as the fixed remote pose does.
                restLocalRot = modelRoot.localRotation * Quaternion.Euler(-55f, 0f, 0f);
                root = modelRoot;
                captured = true;
            }
            float now = Time.time;
            // Weights ease toward their targets, so entering and leaving a pose never jumps.
            float k = 1f - Mathf.Exp(-12f * Mathf.Max(0f, dt));
            guardW = Mathf.Lerp(guardW, now < guardUntil ? 1f : 0f, k);
            plungeW = Mathf.Lerp(plungeW, now < plungeUntil ? 1f : 0f, k);

            Quaternion pose = restLocalRot;
            // Guard: the blade held across the body.
            pose *= Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(10f, -70f, 80f), guardW);
            // Plunge: the point turned down for the dive.
            pose *= Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(100f, 0f, 0f), plungeW);
            float impact = (now - impactAt) / ImpactTime;
            if (impact >= 0f && impact < 1f)
            {
                // The slam holds the point down, then eases back.
                pose *= Quaternion.Slerp(Quaternion.Euler(100f, 0f, 0f), Quaternion.identity, impact * impact * (3f - 2f * impact));
            }
            float inspect = (now - inspectAt) / InspectTime;
            if (inspect >= 0f && inspect < 1f)
            {
                // Lift the blade to look along it, turning it once; the envelope returns it to rest.
                float env = Mathf.Sin(inspect * Mathf.PI);
                pose *= Quaternion.Euler(-35f * env, 25f * env, 360f * inspect * inspect * (3f - 2f * inspect));
            }
            modelRoot.localRotation = pose * swing.Evaluate(dt);
        }

        /// <summary>World pose of the saya while a sheathing inspect style (5, 6) plays; w is the placement weight.</summary>
        public bool GetSaya(out Vector3 pos, out Quaternion rot, out float scale, out float w)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            scale = 0f;
            w = 0f;
            if (root == null || (inspectStyle != 5 && inspectStyle != 6)) return false;
            float t = (Time.time - inspectAt) / InspectTime;
            if (t < 0f || t >= 1f) return false;
            // The saya slides on over the first fifth and off over the last.
            w = Mathf.Clamp01(Mathf.Min(t, 1f - t) / 0.2f);
            pos = root.position;
            rot = root.rotation;
            scale = Mathf.Abs(root.lossyScale.x);
            return w > 0.01f;
        }
    }
}
