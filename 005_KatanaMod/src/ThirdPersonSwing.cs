using BepInEx.Configuration;
using UnityEngine;
using GameObject = UnityEngine.GameObject;

namespace KatanaMod;

/// <summary>
/// The procedural third-person swing: the blade lifts to the windup pose, sweeps through to the
/// sweep pose, then returns to rest over the swing duration, with a roll layered through the cut.
/// </summary>
internal sealed class ThirdPersonSwing
{
    private const float BaseDuration = 0.35f;  // ≈ the shoot animation
    private const float WindupEnd = 0.25f;     // of the duration — end of the lift
    private const float SweepEnd = 0.55f;      // of the duration — end of the sweep
    private const float RetriggerBlend = 0.06f;

    /// <summary>A swing line: rotation axis, windup angle, sweep angle and the roll layered
    /// on through the cut.</summary>
    private struct Shape
    {
        public Vector3 axis;    // rotation axis
        public float windup;    // angle reached at the end of the lift (degrees)
        public float sweep;     // angle reached at the end of the sweep (degrees)
        public float roll;      // degrees of twist layered on through the cut
    }

    private static readonly Shape[] Shapes =
    {
        new Shape { axis = new Vector3(-0.70710677f, 0.70710677f, 0f), windup = 65f, sweep = -45f, roll = -35f },
        new Shape { axis = new Vector3(0f, 1f, 0f), windup = 60f, sweep = -50f, roll = -70f },
        new Shape { axis = new Vector3(1f, 0f, 0f), windup = -80f, sweep = 25f, roll = 0f },
    };

    private float duration = BaseDuration;
    private float time;
    private int shape = -1;
    private bool active;
    private Quaternion current = Quaternion.identity;
    private Quaternion blendFrom = Quaternion.identity;
    private float blendTime = RetriggerBlend;

    public bool Active => active;

    public void Trigger()
    {
        // Retriggering mid-swing starts from the current pose and resets blendTime to 0 so the new
        // swing slerps in over RetriggerBlend; from rest no blend runs.
        blendFrom = active ? current : Quaternion.identity;
        blendTime = active ? 0f : RetriggerBlend;
        shape = (shape + 1) % Shapes.Length;           // cycle through the shapes
        time = 0f;
        float speed = 1f;
        // A missing or throwing config entry falls back to speed 1; the clamp keeps speed in
        // 0.25..4, so at 4 the swing lasts 0.35 / 4 ≈ 0.0875 s.
        try { if (KatanaPlugin.SwingSpeed != null) speed = Mathf.Clamp(KatanaPlugin.SwingSpeed.Value, WindupEnd, 4f); }
        catch { speed = 1f; }
        duration = BaseDuration / speed;
        active = true;
    }

    public Quaternion Evaluate(float dt)
    {
        if (!active)
        {
            current = Quaternion.identity;
            return current;
        }
        // Non-positive, NaN or infinite frame times are ignored so time never runs backwards or
        // becomes NaN.
        if (dt > 0f && !float.IsNaN(dt) && !float.IsInfinity(dt)) { time += dt; blendTime += dt; }
        float u = time / duration;
        if (u >= 1f) { active = false; current = Quaternion.identity; return current; }

        // shape is -1 only before the first Trigger; index 0 is used then.
        Shape s = Shapes[shape < 0 ? 0 : shape];
        float angle;
        if (u < WindupEnd)
        {
            float k = u / WindupEnd;
            angle = s.windup * (1f - (1f - k) * (1f - k));            // ease-out lift to the top
        }
        else if (u < SweepEnd)
        {
            // 0.30 is SweepEnd − WindupEnd, so k runs 0..1 across the sweep.
            float k = (u - WindupEnd) / 0.30f;
            float eased = k * k * k * (k * (k * 6f - 15f) + 10f);     // smootherstep
            angle = Mathf.LerpUnclamped(s.windup, s.sweep, eased);
        }
        else
        {
            // 0.45 is 1 − SweepEnd, so k reaches 1 exactly when u reaches 1.
            float k = (u - SweepEnd) / 0.45f;
            float eased = k * k * (3f - 2f * k);                       // smoothstep back to rest
            angle = Mathf.LerpUnclamped(s.sweep, 0f, eased);
        }
        // Roll fades in over u 0.12..0.30 and back out over 0.60..0.90; at u = 0.45 it is fully on
        // (factor 1).
        float roll = Smooth01((u - 0.12f) / 0.18f) * (1f - Smooth01((u - 0.6f) / 0.3f));
        Quaternion pose = Quaternion.AngleAxis(angle, s.axis)
                        * Quaternion.AngleAxis(s.roll * roll, Vector3.forward);
        if (blendTime < RetriggerBlend) pose = Quaternion.Slerp(blendFrom, pose, Smooth01(blendTime / RetriggerBlend));
        current = pose;
        return pose;
    }

    private static float Smooth01(float x)
    {
        if (x <= 0f) return 0f;
        if (x >= 1f) return 1f;
        return x * x * (3f - 2f * x);
    }
}
