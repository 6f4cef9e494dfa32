using UnityEngine;

namespace KatanaMod
{
    // The ghost crab's half of the rig. The ghost does not walk like the others
    // (AnimateLegs skips it): it drifts along the blade's back, pausing and
    // turning round now and then, its legs paddling in the air, its two spirit
    // flames circling it and a wisp now and then trailing from its tail.
    internal sealed partial class KatanaCrabRig
    {
        // The stretch of the spine the ghost drifts over (blade fractions); the design seats it at .13.
        private const float GhostSeatT = 0.13f, GhostMinT = 0.06f, GhostMaxT = 0.62f;
        // Spine fraction per second while drifting.
        private const float GhostSpeed = 0.035f;
        // The design lifts the ghost this far off the spine.
        private const float GhostLift = 0.004f;

        private void AnimateGhost(float dt)
        {
            // ---- drifting: glide, stop at either end (or at random), then go on or turn back
            bool moving = walkPause <= 0f;
            if (!moving)
            {
                walkPause -= dt;
            }
            else
            {
                // walkDir +1 drifts toward the guard, the way the seated ghost looks (yaw 125).
                walkT -= walkDir * GhostSpeed * dt;
                walkPhase += dt * 5.5f;
                if (walkT <= GhostMinT || walkT >= GhostMaxT)
                {
                    walkT = Mathf.Clamp(walkT, GhostMinT, GhostMaxT);
                    walkDir = walkT <= GhostMinT ? -1f : 1f;
                    walkPause = 1.2f + UnityEngine.Random.value * 2f;
                }
                else if (UnityEngine.Random.value < dt * 0.12f)
                {
                    // A pause to look around about every eight seconds; sometimes it drifts back.
                    walkPause = 0.8f + UnityEngine.Random.value * 1.6f;
                    if (UnityEngine.Random.value < 0.35f) walkDir = -walkDir;
                }
            }
            // The body turns toward the heading slowly, a swing over most of a second.
            facing += Mathf.Clamp(walkDir - facing, -dt * 2.4f, dt * 2.4f);
            yaw = 90f + 35f * facing;

            // ---- the crab root: seated on the spine at walkT, hovering and rolling a little
            float hover = 0.0009f * Mathf.Sin(time * 1.6f + personality * 5f) + flash * 0.0008f;
            CrabDesigns.SpinePose(GhostSeatT, out Vector3 seatPos, out Quaternion seatRot);
            CrabDesigns.SpinePose(walkT, out Vector3 pos, out Quaternion rot);
            Vector3 seat = seatPos + seatRot * new Vector3(0f, GhostLift, 0f);
            Vector3 at = pos + rot * new Vector3(0f, GhostLift + hover, 0f);
            float glide = moving ? 1f : 0f;
            float roll = Mathf.Sin(walkPhase) * 3f * glide + Mathf.Sin(time * 0.8f + personality) * 2f;
            if (crab != null && rest.TryGetValue(crab, out var rp))
            {
                // Pose multiplies onto the rest rotation, so the delta takes the rest pose out first.
                Quaternion want = rot * CrabDesigns.Q(0, yaw, roll);
                Pose(crab, at - seat, Quaternion.Inverse(rp.r) * want, Vector3.one);
            }

            // ---- legs: a soft paddle while drifting, hanging loose while still
            for (int i = 0; i < legCount; i++)
            {
                float lift = glide * Mathf.Max(0f, Mathf.Sin(walkPhase + i * 1.9f + (legLeft[i] ? 0f : Mathf.PI)));
                float drift = Mathf.Sin(time * 1.3f + i * 0.7f + personality * 4f) * 4f;
                Pose(legs[i], Vector3.zero, CrabDesigns.Q(0, 0, lift * 14f - 6f + drift), Vector3.one);
                Pose(knees[i], Vector3.zero, CrabDesigns.Q(0, 0, -lift * 18f + 4f + drift * 0.5f), Vector3.one);
                // A paddle coming down leaves a faint puff where the foot was.
                if (lastLift[i] > 0.05f && lift <= 0.05f && fx != null && feet[i] != null
                    && UnityEngine.Random.value < 0.5f)
                {
                    Vector3 foot = fx.transform.InverseTransformPoint(feet[i].position);
                    fx.Emit(foot, new Vector3(0f, 0.006f, 0f), 0.6f, 0.0035f, new Color(0.6f, 0.92f, 1f, 0.5f), KatanaCrabFx.Dot, 0.004f);
                }
                lastLift[i] = lift;
            }

            // ---- the tail streams behind, swinging against the heading
            float swing = -12f * facing * glide;
            Pose(tail, Vector3.zero, CrabDesigns.Q(Mathf.Sin(time * 1.7f) * 6f,
                Mathf.Sin(time * 1.1f + personality * 3f) * 12f + swing, Mathf.Sin(time * 2.3f) * 4f), Vector3.one);

            // ---- the two spirit flames circle the crab, bobbing and flickering
            for (int i = 0; i < 2; i++)
            {
                Transform h = hito[i];
                if (h == null || !rest.TryGetValue(h, out var hp)) continue;
                Vector3 flat = new Vector3(hp.p.x, 0f, hp.p.z);
                Vector3 around = CrabDesigns.Q(0, time * 24f + i * 15f, 0) * flat;
                float bobY = Mathf.Sin(time * 2.1f + i * 2.4f) * 0.0022f;
                float flick = 1f + 0.12f * Mathf.Sin(time * 9f + i * 2f) + 0.35f * flash;
                Pose(h, around - flat + new Vector3(0f, bobY, 0f), CrabDesigns.Q(0, 0, Mathf.Sin(time * 3f + i) * 10f), Vector3.one * flick);
            }

            // ---- glow: a slow shimmer, and a flash on a swing or kill
            float shimmer = 0.85f + 0.15f * Mathf.Sin(time * 2.3f + personality * 4f);
            if (fx != null) fx.HaloGain = shimmer + flash;
            var res = CrabResources.Peek(kind);
            if (mats != null && res != null && res.palette != null)
                foreach (int s in new[] { (int)Slot.Glow, (int)Slot.Glow2 })
                {
                    if (s >= mats.Length || s >= res.palette.Length || mats[s] == null || res.palette[s] == null) continue;
                    if (!res.palette[s].HasProperty("_EmissionColor")) continue;
                    Color e = res.palette[s].GetColor("_EmissionColor") * (shimmer + flash * 1.5f);
                    e.a = 1f;
                    mats[s].SetColor(idEmission, e);
                }

            // ---- wisps: a small cold flame peeling off the tail tip every second or so
            wispTimer -= dt;
            if (wispTimer <= 0f)
            {
                wispTimer = 0.7f + UnityEngine.Random.value * 0.9f;
                if (fx != null && (tailTip != null || body != null))
                {
                    Vector3 from = fx.transform.InverseTransformPoint((tailTip != null ? tailTip : body).position);
                    Vector3 v = new Vector3(UnityEngine.Random.Range(-0.004f, 0.004f), UnityEngine.Random.Range(0.008f, 0.016f),
                        UnityEngine.Random.Range(-0.004f, 0.004f));
                    fx.Emit(from, v, UnityEngine.Random.Range(0.9f, 1.5f), UnityEngine.Random.Range(0.004f, 0.007f),
                        new Color(0.55f, 0.9f, 1f, 0.6f), KatanaCrabFx.Dot, 0.006f);
                }
            }
        }
    }
}
