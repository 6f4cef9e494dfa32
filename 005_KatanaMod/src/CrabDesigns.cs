/*
 * Builds the procedural design of each crab kind: a list of named parts with local poses and
 * generated geometry, a per-slot palette, eye alternatives and halos, which CrabResources turns
 * into a shared template. Build picks colours and an Opt set for the kind, then calls Body, Eyes,
 * Claws, Legs and Extras in that order. The order matters because each part names its parent, and
 * CrabResources resolves parents in list order, hanging a part whose parent is not yet listed off
 * the root. Most shapes are placed on the analytic shell surface Carapace(th, ph), so teeth, eyes,
 * claws, legs and accessories follow any change to the Opt shape values. The Paper kind skips all
 * of this and is assembled from flat facets by BuildPaper.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KatanaMod;

internal static class CrabDesigns
{
    /// <summary>
    /// Number of eye meshes recorded for River: its main eye (style 0) plus styles 1 and 2, the
    /// same count as the literal loop bound in Eyes.
    /// </summary>
    public const int RiverEyeStyles = 3;

    /// <summary>
    /// Scale of the "crab" root part on every kind; it is also reused as Hermit's leg length and
    /// thickness factor and as the vertical stretch of every iris.
    /// </summary>
    public const float CrabScale = 1.15f;

    /// <summary>
    /// Half-width of the square the body UVs cover at o.s = 1: a point .024 from the shell centre
    /// on X or Z maps to the UV edge, 0 or 1.
    /// </summary>
    public const float MapHalf = 24f / 1000f;

    internal static readonly Quaternion I = new(0, 0, 0, 1);

    /// <summary>
    /// Euler-style rotation from degrees: one quaternion per axis is built from half-angles and
    /// they are multiplied as Y·X·Z, so a vector is turned about Z first, then X, then Y. Example:
    /// Q(0, 180, 0) gives about (0, 1, 0, 0), a half turn about Y.
    /// </summary>
    internal static Quaternion Q(float x, float y, float z)
    {
        float qx = x * Mathf.Deg2Rad * .5f, qy = y * Mathf.Deg2Rad * .5f, qz = z * Mathf.Deg2Rad * .5f;
        Quaternion a = new(Mathf.Sin(qx), 0, 0, Mathf.Cos(qx)), b = new(0, Mathf.Sin(qy), 0, Mathf.Cos(qy)), c = new(0, 0, Mathf.Sin(qz), Mathf.Cos(qz));
        return b * a * c;
    }

    /// <summary>
    /// Pose on the blade spine for parameter t: the position comes from KatanaVisual.BladeSurface
    /// and the pitch is -atan(xx) degrees of the linear slope xx. Example: t = .13 gives xx =
    /// (.00676 - .004)/.76 ≈ .0036, a pitch of about -0.21 degrees.
    /// </summary>
    internal static void SpinePose(float t, out Vector3 pos, out Quaternion rot)
    {
        // Out-of-range t is clamped, so both the position and the slope stay at the ends of the
        // range.
        t = Mathf.Clamp01(t);
        pos = KatanaVisual.BladeSurface(t, 0, 1, 0);
        float xx = (.052f * t - .0040000007f) / .76f;
        rot = Q(-Mathf.Atan(xx) * Mathf.Rad2Deg, 0, 0);
    }

    /// <summary>
    /// Returns a fresh design on each call; nothing is cached here, CrabResources keeps one
    /// template per kind.
    /// </summary>
    public static CrabDesign Build(CrabKind kind)
    {
        CrabDesign d = new();
        // Paper has its own palette and flat geometry, so it returns before the Opt-driven path.
        if (kind == CrabKind.Paper)
        {
            BuildPaper(d);
            return d;
        }
        // Every other kind starts from Opt's defaults, and the switch overrides only what differs;
        // dark and blush are likewise defaults a case may replace before the shared slots are
        // written below.
        Opt o = new();
        Color dark = new(.12f, .07f, .09f), white = new(1, 1, 1), blush = new(1, .52f, .6f);
        // Colour arguments are (slot, base, emission, spectral, smoothness, pattern, second
        // colour, third colour); the ExA–ExD, Glow and Glow2 slots are coloured only in the cases
        // of kinds whose extras, leg bands or eye styles draw with them.
        switch (kind)
        {
            case CrabKind.Basic:
                d.Color(Slot.Main, new(1, .47f, .14f), default);
                d.Color(Slot.Shell, new(1, .5f, .15f), default, 0, .45f, CrabPattern.Saddle, new(.86f, .27f, .1f), new(1, .86f, .62f));
                d.Color(Slot.Accent, new(1, .88f, .68f), default);
                d.Color(Slot.Tip, new(.32f, .14f, .12f), default, 0, .6f);
                break;
            case CrabKind.River:
                d.Color(Slot.Main, new(.4f, .56f, .68f), default);
                d.Color(Slot.Shell, new(.43f, .6f, .72f), default, 0, .45f, CrabPattern.Mottle, new(.24f, .36f, .5f), new(.8f, .9f, .92f));
                d.Color(Slot.Accent, new(.88f, .92f, .86f), default);
                d.Color(Slot.Tip, new(.86f, .46f, .4f), default, 0, .6f);
                blush = new(.98f, .64f, .72f);
                o.teeth = 2;
                o.toothAmp = .0008f;
                o.eyeStalk = .95f;
                break;
            case CrabKind.Hermit:
                d.Color(Slot.Main, new(.98f, .4f, .3f), default);
                d.Color(Slot.Shell, new(.98f, .42f, .32f), default);
                d.Color(Slot.Accent, new(1, .86f, .76f), default);
                d.Color(Slot.Tip, new(.4f, .12f, .12f), default, 0, .6f);
                d.Color(Slot.ExA, new(.99f, .91f, .78f), default, 0, .55f);
                d.Color(Slot.ExB, new(.74f, .42f, .34f), default, 0, .55f);
                d.Color(Slot.ExC, new(.98f, .7f, .74f), default, 0, .85f);
                d.Color(Slot.ExD, new(1, .97f, .92f), default, 0, .7f);
                o.s = .86f;
                o.rx = .0128f;
                o.rz = .01f;
                o.ht = .0068f;
                o.hb = .0042f;
                o.cz = .004f;
                o.cy = .0098f;
                o.teeth = 0;
                o.bumps = .4f;
                o.bodyLon = 28;
                o.bodyLat = 12;
                o.legPairs = 2;
                // Hermit's legs take CrabScale, 1.15, as both their length and their thickness
                // factor.
                o.legLen = o.legThick = CrabScale;
                o.legBands = true;
                o.clawR = 1.3f;
                o.clawL = .85f;
                o.eyeStalk = 1.2f;
                o.eyeTheta = .42f;
                break;
            case CrabKind.Lantern:
                d.Color(Slot.Main, new(.25f, .33f, .64f), default);
                d.Color(Slot.Shell, new(.27f, .36f, .68f), default, 0, .45f, CrabPattern.Starry, new(.17f, .21f, .46f), new(1, .9f, .62f));
                d.Color(Slot.Accent, new(.82f, .86f, .98f), default);
                d.Color(Slot.Tip, new(.14f, .12f, .26f), default, 0, .6f);
                d.Color(Slot.ExA, new(.82f, .68f, .4f), default, 0, .5f);
                d.Color(Slot.ExB, new(.17f, .1f, .1f), default, 0, .8f);
                d.Color(Slot.ExC, new(.86f, .16f, .12f), default);
                d.Color(Slot.Glow, new(1, .8f, .52f), new(2.1f, 1, .34f), 0, .1f, CrabPattern.LanternPaper, new(.88f, .2f, .1f));
                // Raises the right claw, which the Lantern extras use as the parent of the stick
                // and the lantern.
                o.clawRRaised = true;
                break;
            case CrabKind.Ronin:
                d.Color(Slot.Main, new(.33f, .52f, .38f), default);
                d.Color(Slot.Shell, new(.36f, .56f, .4f), default, 0, .45f, CrabPattern.InkStripes, new(.18f, .32f, .24f), new(.82f, .88f, .66f));
                d.Color(Slot.Accent, new(.92f, .91f, .78f), default);
                d.Color(Slot.Tip, new(.14f, .16f, .14f), default, 0, .6f);
                d.Color(Slot.ExA, new(.93f, .78f, .46f), default, 0, .3f, CrabPattern.Straw);
                d.Color(Slot.ExB, new(.13f, .1f, .13f), default, 0, .85f);
                d.Color(Slot.ExC, new(.86f, .14f, .16f), default);
                d.Color(Slot.ExD, new(.96f, .8f, .36f), default, 0, .9f);
                d.Color(Slot.Glow, new(.88f, .92f, .98f), default, 0, .9f);
                o.eyeStyle = 3;
                o.eyeStalk = .55f;
                o.teeth = 3;
                o.toothAmp = .0013f;
                break;
            case CrabKind.Golden:
                d.Color(Slot.Main, new(1, .74f, .2f), new(.16f, .1f, 0), 0, .92f);
                d.Color(Slot.Shell, new(1, .78f, .26f), new(.16f, .1f, 0), 0, .92f, CrabPattern.Engrave);
                d.Color(Slot.Accent, new(1, .92f, .6f), new(.1f, .08f, .02f), 0, .9f);
                d.Color(Slot.Tip, new(1, .96f, .78f), new(.2f, .16f, .06f), 0, .95f);
                d.Color(Slot.ExA, new(1, .84f, .36f), new(.22f, .15f, .02f), 0, .92f);
                d.Color(Slot.ExB, new(.62f, .36f, .1f), default, 0, .7f);
                d.Color(Slot.ExC, new(.92f, .1f, .22f), new(.55f, .02f, .08f), 0, .95f);
                dark = new(.2f, .09f, .03f);
                blush = new(1, .58f, .46f);
                o.s = 1.05f;
                // Raises the left claw, which holds the coin added in Extras.
                o.clawLRaised = true;
                o.teeth = 4;
                o.toothAmp = .0016f;
                o.eyeStyle = 6;
                break;
            case CrabKind.Ghost:
                d.Color(Slot.Main, new(.62f, .95f, 1f), new(.2f, .66f, .92f), .85f);
                d.Color(Slot.Shell, new(.66f, .96f, 1f), new(.2f, .66f, .92f), .85f, .4f, CrabPattern.Mist, new(.46f, .8f, 1f), new(.95f, 1, 1));
                d.Color(Slot.Accent, new(.86f, 1, 1), new(.3f, .8f, 1f), .85f);
                d.Color(Slot.Tip, new(.8f, .98f, 1f), new(.4f, .85f, 1), .85f);
                d.Color(Slot.Glow2, new(.88f, 1, 1), new(1.5f, 2.4f, 2.7f));
                d.Color(Slot.Glow, new(.55f, .86f, 1f), new(.45f, 1.2f, 2.4f), .6f);
                dark = new(.04f, .18f, .32f);
                blush = new(.7f, .82f, 1);
                o.eyeStyle = 4;
                o.legThick = .8f;
                // Ghost sags its underside through Carapace's lowerBody term, and with darkTips
                // off its claw and leg tips stay in the Main slot.
                o.lowerBody = 1;
                o.darkTips = false;
                break;
        }
        // Dark and White are written for every non-paper kind after the switch, so a kind's dark
        // override is the one used; White only gets an emission colour on Ghost.
        d.Color(Slot.Dark, dark, default, 0, .7f);
        d.Color(Slot.White, white, kind == CrabKind.Ghost ? new Color(.6f, .9f, 1) : default, 0, .7f);
        // Blush is written only when the option is on; Body draws its cheeks under the same flag,
        // so the cheeks never use an uncoloured Blush slot.
        if (o.blush)
            d.Color(Slot.Blush, blush, default, 0, .4f);
        // The Ghost root sits on the blade spine instead of at the origin: its position is the
        // spine point at t = .13 minus KatanaCrabProperty.DefaultAnchorPos, lifted .004 along the
        // pose's own up, and its rotation is the spine tilt followed by a 125 degree yaw.
        if (kind == CrabKind.Ghost)
        {
            SpinePose(.13f, out Vector3 pop, out Quaternion ror);
            d.Part("crab", "", pop - KatanaCrabProperty.DefaultAnchorPos + ror * new Vector3(0f, .004f, 0f), ror * Q(0, 125, 0)).scale = CrabScale;
        }
        else
            d.Part("crab", "", Vector3.zero, Q(0, 180, 0)).scale = CrabScale;
        // Body adds "body", which the eyes, claws and most extras name as their parent; Claws adds
        // claw_L and claw_R before Extras hangs the coin, the stick and the lantern on them.
        Body(d, o, kind);
        Eyes(d, o, kind);
        Claws(d, o, kind);
        Legs(d, o, kind);
        Extras(d, o, kind);
        return d;
    }

    /// <summary>
    /// The body part's origin, .004 above the crab root, times o.s; shell points are made
    /// body-local by subtracting it.
    /// </summary>
    private static Vector3 BodyPivot(Opt o) => new Vector3(0f, .004f, 0f) * o.s;

    /// <summary>
    /// Unnormalised Gaussian bump: 1 at zero offset and e^-1 (about .37) at distance sig, used to
    /// add or carve smooth features on the shell.
    /// </summary>
    private static float G(float dx, float dz, float sig) => Mathf.Exp(-(dx * dx + dz * dz) / (sig * sig));

    /// <summary>
    /// Point on the shell for longitude th (0 faces +Z, ±π the back, π/2 the +X side) and latitude
    /// ph (-π/2 bottom pole, π/2 top pole), returned in crab units already multiplied by o.s.
    /// </summary>
    private static Vector3 Carapace(Opt o, float th, float ph)
    {
        // Here sx and cz are the sine and cosine of th, not the Opt fields of similar name; sx
        // drives X and cz drives Z.
        float sx = Mathf.Sin(th), cz = Mathf.Cos(th);
        // Horizontal radius: a superellipse of exponent 2.4 with half-axes rx and rz, shrunk at
        // the front by frontFlat·cos⁶(th) and in a narrow notch around th = 0. With the defaults,
        // th = 0 gives .0138 · .9 · .95 ≈ .0118, and th = π/2 gives rx, .018.
        float profile = (1f / Mathf.Pow(Mathf.Pow(Mathf.Abs(sx) / o.rx, 2.4f) + Mathf.Pow(Mathf.Abs(cz) / o.rz, 2.4f), 1f / 2.4f))
            * (1f - o.frontFlat * Mathf.Pow(Mathf.Max(0f, cz), 6f))
            * (1f - o.notch * Mathf.Exp(-th * th / .012f));
        // The halves use different curves: the top narrows faster (cos^.55) and rises to ht, the
        // bottom narrows more gently (cos^1.1) and sinks to hb, giving a raised dome over a
        // shallower underside.
        float lift, drop;
        float cp = Mathf.Max(0, Mathf.Cos(ph)), sp = Mathf.Abs(Mathf.Sin(ph));
        if (ph >= 0f)
        {
            lift = Mathf.Pow(cp, .55f);
            drop = o.ht * Mathf.Pow(sp, .85f);
        }
        else
        {
            lift = Mathf.Pow(cp, 1.1f);
            drop = -o.hb * sp;
        }
        // A bead of at most .0003 is added around ph = .05, just above the equator, forming a rim.
        float r = profile * lift + .0003f * Mathf.Exp(-((ph - .05f) / .16f) * ((ph - .05f) / .16f));
        // o.cz moves the whole shell along Z and o.cy sets the height of its equator.
        Vector3 p = new(sx * r, o.cy + drop, o.cz + cz * r);
        // Only Ghost sets lowerBody; the underside then sags by up to .003, with 40% of the sag at
        // the front and all of it at the back, where rear reaches 1.
        if (o.lowerBody > 0f && ph < 0f)
        {
            float rear = Mathf.Max(0, -cz);
            p.y -= o.lowerBody * .003f * Mathf.Pow(Mathf.Abs(Mathf.Sin(ph)), 1.5f) * (.4f + .6f * rear);
        }
        // Top-only relief, faded in over ph 0 to .7 by vf and scaled by o.bumps (Hermit uses .4):
        // one central bump, two side bumps at x = ±.009 and two small dips at x = ±.0046.
        if (ph > 0)
        {
            float vf = Mathf.Clamp01(ph / .7f);
            float bx = p.x, bz = p.z - o.cz;
            p.y += o.bumps * vf * (.001f * G(bx, bz + .002f, .006f) + .0006f * (G(bx - .009f, bz + .0015f, .0045f) + G(bx + .009f, bz + .0015f, .0045f)));
            p.y -= o.bumps * vf * .00045f * (G(bx - .0046f, bz + .001f, .0018f) + G(bx + .0046f, bz + .001f, .0018f));
            // Two sockets up to .001 deep are carved at positions derived from eyeTheta, the angle
            // Eyes also uses to seat the stalks; this term does not depend on o.bumps.
            float ex = Mathf.Sin(o.eyeTheta) * o.rx * .95f, ez = Mathf.Cos(o.eyeTheta) * o.rz * .92f;
            p.y -= .001f * Mathf.Clamp01(ph / .3f) * (G(bx - ex, bz - ez, .003f) + G(bx + ex, bz - ez, .003f));
        }
        // Everything above is built at unit scale and scaled once here, so o.s scales the shell
        // uniformly about the crab root.
        return p * o.s;
    }

    /// <summary>
    /// Outward surface normal from central differences of Carapace in th and in ph, each with a
    /// step of .01.
    /// </summary>
    private static Vector3 CarapaceNormal(Opt o, float th, float ph)
    {
        Vector3 dt = Carapace(o, th + .01f, ph) - Carapace(o, th - .01f, ph);
        // The ph samples are clamped to ±1.55 so the difference never steps past a pole.
        Vector3 dp = Carapace(o, th, Mathf.Min(1.55f, ph + .01f)) - Carapace(o, th, Mathf.Max(-1.55f, ph - .01f));
        Vector3 n = Geo.Nrm(Vector3.Cross(dt, dp));
        Vector3 p = Carapace(o, th, ph), c = new Vector3(0, o.cy, o.cz) * o.s;
        // The cross product's sign depends on the order of the two differences, so the normal is
        // flipped to point away from the shell centre (0, cy, cz)·s; a positive offset along it
        // then always moves off the surface.
        if (Vector3.Dot(n, p - c) < 0)
            n = -n;
        return n;
    }

    /// <summary>
    /// Returns lat + 1 latitudes that split the shell into rows of equal weighted arc length, so
    /// rows are spread by surface distance rather than by angle.
    /// </summary>
    private static float[] LatitudeRows(Opt o, int lat)
    {
        // The meridian is sampled in 400 steps from pole to pole; length[i] is the cumulative
        // weighted length up to sample i.
        const int n = 400;
        float[] length = new float[n + 1];
        // Two meridians are measured, the side one at th = π/2 (Atan2(1, 0)) and the front one at
        // th = 0, and their step lengths are averaged.
        Vector3 prevL = Carapace(o, Mathf.Atan2(1, 0), -Mathf.PI / 2), prevC = Carapace(o, 0, -Mathf.PI / 2);
        for (int i = 1; i <= n; i++)
        {
            float ph = -Mathf.PI / 2 + Mathf.PI * i / n;
            Vector3 l = Carapace(o, Mathf.Atan2(1, 0), ph), c = Carapace(o, 0, ph);
            // Steps near the equator count up to 1.8 times their length (about 1.10 at |ph| = .5),
            // so more rows land around the rim, where the mouth, cheeks and teeth sit.
            float wgt = 1f + .8f * Mathf.Exp(-(ph / .35f) * (ph / .35f));
            length[i] = length[i - 1] + ((l - prevL).magnitude + (c - prevC).magnitude) * .5f * wgt;
            prevL = l;
            prevC = c;
        }
        float[] phs = new float[lat + 1];
        // Inverts the cumulative length: k only moves forward, so the walk is linear, and each
        // row's ph is interpolated inside the sample where its target length falls.
        for (int j = 0, k = 0; j <= lat; j++)
        {
            float target = length[n] * j / lat;
            while (k < n - 1 && length[k + 1] < target)
                k++;
            // The Max keeps a zero-length step from dividing by zero, and the clamp keeps rounding
            // from pushing a row outside its sample.
            float frac = Mathf.Clamp01((target - length[k]) / Mathf.Max(1e-9f, length[k + 1] - length[k]));
            phs[j] = -Mathf.PI / 2 + Mathf.PI * (k + frac) / n;
        }
        // The ends are forced to the exact poles so the first and last rows close the shell
        // whatever rounding did.
        phs[0] = -Mathf.PI / 2;
        phs[lat] = Mathf.PI / 2;
        return phs;
    }

    /// <summary>
    /// Builds the body part, one mesh holding the shell grid with mouth, cheeks, teeth and knobs,
    /// plus a separate mouthparts part under it.
    /// </summary>
    private static void Body(CrabDesign d, Opt o, CrabKind kind)
    {
        var pivot = BodyPivot(o);
        // Surface point raised lift·o.s along the outward normal and made body-local; a negative
        // lift sinks a feature slightly into the shell.
        Vector3 Q2(float theta, float phi, float lift) => Carapace(o, theta, phi) + CarapaceNormal(o, theta, phi) * lift * o.s - pivot;
        Geo g = new();
        int lon = o.bodyLon;
        int lat = o.bodyLat;
        // (lat+1)·(lon+1) vertices, 16·31 = 496 with the defaults; the last column at th = π lands
        // on the first column's place at -π, closing the seam with duplicated vertices.
        var V = new Vector3[lat + 1, lon + 1];
        var UVg = new Vector2[lat + 1, lon + 1];
        float[] ph = LatitudeRows(o, lat);
        for (int j = 0; j <= lat; j++)
        {
            float ph_ = ph[j];
            for (int i = 0; i <= lon; i++)
            {
                float th = -Mathf.PI + 2 * Mathf.PI * i / lon;
                V[j, i] = Carapace(o, th, ph_) - pivot;
                Vector3 face = Carapace(o, th, 0f);
                float blend = (Mathf.PI / 2 - ph_) / (Mathf.PI / 2);
                // UVs are a top-down projection of the column's equator point, pulled toward (.5,
                // .5) by blend, which is 0 at the top pole, 1 at the equator and 2 at the bottom.
                // With the defaults at th = π/2 that point is at x ≈ .0183, so u ≈ .5 + .0183/.048
                // ≈ .88.
                UVg[j, i] = new Vector2(.5f + face.x / (2 * MapHalf * o.s) * blend, .5f + (face.z - o.cz * o.s) / (2 * MapHalf * o.s) * blend);
            }
        }
        // Cells whose mean latitude is below -.34 rad get slot index 1 and the rest slot index 9.
        g.Grid(V, null, UVg, 9, (i, j) => (ph[i] + ph[i + 1]) * .5f < -.34f ? 1 : 9, true, new Vector3(0, o.cy, o.cz) * o.s - pivot);
        // Nine points along a smile: th from -.17 to .17, ph rising from .1 at the middle to .22
        // at the ends, radius thinning by 30% toward the ends, all raised .00025 off the shell.
        if (o.mouth)
        {
            var pts = new List<Vector3>();
            var rad = new List<float>();
            const int mn = 8;
            for (int j = 0; j <= mn; j++)
            {
                float w = -1f + 2f * j / mn;
                float th = .17f * w;
                float ph0 = .1f + .12f * w * w;
                pts.Add(Q2(th, ph0, .00025f));
                rad.Add(.00058f * o.s * (1f - .3f * w * w));
            }
            g.Sweep(pts, rad, Slot.Dark, 6, Geo.Cap.Round, Geo.Cap.Round, Vector3.forward);
        }
        if (o.blush)
        {
            foreach (float sx in new[] { -1f, 1f })
            {
                // Cheeks at th = ±.56, ph = .14, sunk .00005 into the shell; the 90 degree yaw
                // turns the flat ellipsoid about its own up before FromTo lays that up onto the
                // surface normal.
                float th = .56f * sx, ph0 = .14f;
                Vector3 nrm = CarapaceNormal(o, th, ph0);
                g.Ellipsoid(Q2(th, ph0, -.00005f), new Vector3(.0028f, .0006f, .0017f) * o.s, FromTo(Vector3.up, nrm) * Q(0, 90, 0), Slot.Blush, 8, 3);
            }
        }
        // o.teeth cones per side over th .78 to 1.38 rad; with 3 teeth f is 0, .5 and 1, giving th
        // .78, 1.08 and 1.38, each shorter and thinner than the one before. Zero teeth, as on
        // Hermit, skips the loop.
        for (int i = 0; i < o.teeth; i++)
        {
            foreach (float sx in new[] { -1f, 1f })
            {
                // A lone tooth goes in the middle, which also avoids dividing by teeth - 1 = 0.
                float f = o.teeth == 1 ? .5f : (float)i / (o.teeth - 1);
                float th = sx * Mathf.Lerp(.78f, 1.38f, f);
                Vector3 nrm = CarapaceNormal(o, th, .02f);
                Vector3 tang = Geo.Nrm(new Vector3(nrm.x, 0, nrm.z));
                // side is tang turned a quarter turn about Y, its sign flipped by sx, so the two
                // rows of teeth lean as mirror images.
                Vector3 side = new Vector3(-tang.z * sx, 0, tang.x * sx) * -1f;
                Vector3 dir = Geo.Nrm(tang + side * .55f + Vector3.up * .15f);
                float n = o.toothAmp * 1.55f * (1 - .3f * f) * o.s;
                // The base is sunk .0005·s inward along the horizontal normal so the cone's root
                // is buried in the shell.
                Vector3 baseP = Carapace(o, th, .02f) - tang * .0005f * o.s - pivot;
                g.Cone(baseP, baseP + dir * (n + .0005f * o.s), .00085f * o.s * (1 - .25f * f), Slot.Shell, 5, Vector3.up);
            }
        }
        // The four shell knobs are skipped on Ghost even though its tubercles option stays on;
        // Claws still adds the palm knobs.
        if (o.tubercles && kind != CrabKind.Ghost)
        {
            foreach (float sx in new[] { -1f, 1f })
                for (int i = 0; i < 2; i++)
                {
                    float th = sx * (.16f + .62f * i), ph0 = .34f - .12f * i;
                    g.Sphere(Q2(th, ph0, 0f), .00075f * o.s, Slot.Shell, 5, 3);
                }
        }
        // All body geometry was made relative to pivot, so placing the part at pivot puts it back
        // on the shell.
        d.Part("body", "crab", pivot, I, g);

        if (o.mouthparts)
        {
            Geo mp = new();
            // Mouthparts sit under the front of the shell at th = 0, ph = -.22, then .0003·s
            // further toward -Z, in a part of their own.
            Vector3 c = Carapace(o, 0, -.22f) - pivot;
            foreach (float sx in new[] { -1f, 1f })
            {
                mp.Ellipsoid(new Vector3(.0016f * sx, -.0002f, 0) * o.s, new Vector3(.0015f, .0019f, .0007f) * o.s, Q(-20, 0, -8 * sx), Slot.Accent, 6, 4);
                mp.Ellipsoid(new Vector3(.0018f * sx, -.0019f, -.0004f) * o.s, new Vector3(.0009f, .0012f, .0006f) * o.s, Q(-25, 0, 14 * sx), Slot.Main, 5, 3);
            }
            d.Part("mouth", "body", c + new Vector3(0, 0, -.0003f) * o.s, I, mp);
        }
    }

    /// <summary>
    /// Mesh of one eye on side sx (-1 left, +1 right): a socket, a stalk and an eyeball, with a
    /// per-style iris, ring, lid or brow. Coordinates are written at unit scale and multiplied by
    /// o.s where used.
    /// </summary>
    private static Geo EyeGeo(Opt o, int style, float sx)
    {
        Geo g = new();
        float s = o.s;
        // Style 1 shortens the stalk to .55 and enlarges the eyeball by 1.3; style 6 enlarges it
        // by 1.05.
        float stalk = .0074f * o.eyeStalk * (style == 1 ? .55f : 1f);
        float r = .0033f * o.eyeSize * (style == 1 ? 1.3f : 1f) * (style == 6 ? 1.05f : 1f);
        Vector3 top = new(.0004f * sx, stalk, .001f), pinch = new(.0002f * sx, stalk * .5f, .0002f);
        g.Ellipsoid(new Vector3(0, .0004f, 0) * s, new Vector3(.0019f, .001f, .0019f) * s, I, Slot.Main, 7, 3);
        g.Sweep(new[] { Vector3.zero, pinch * s, top * s }, new[] { .0013f * s, .00118f * s, .00108f * s }, Slot.Main, 8, Geo.Cap.None, Geo.Cap.None, Vector3.forward);
        // The eyeball centre is .72 of its radius above the stalk top, so the stalk end is buried
        // in it.
        Vector3 stack = top + new Vector3(0, r * .72f, 0);
        // Style 4 draws the eyeball in Glow2, the slot Ghost gives an emission colour, instead of
        // White.
        g.Sphere(stack * s, r * s, style == 4 ? Slot.Glow2 : Slot.White, 11, 8);
        // Iris half-size: .0013 for style 4, .0023 for style 1, .002 otherwise; it sits .74 of the
        // eyeball radius in front of the centre, shifted sideways by sx for style 1.
        float iris = style == 4 ? .0013f : style == 1 ? .0023f : .002f;
        Vector3 irisOff = style == 1 ? new Vector3(.0013f * sx, -.0004f, r * .74f) : new Vector3(0, .0001f, r * .74f);
        // The iris is stretched vertically by CrabScale and flattened to .55 in depth.
        g.Ellipsoid((stack + irisOff) * s, new Vector3(iris, iris * CrabScale, iris * .55f) * s, I, Slot.Dark, 9, 5);
        // Style 6 adds a Main-slot ring just in front of the iris.
        if (style == 6)
            g.Torus((stack + irisOff + new Vector3(0, 0, .0001f)) * s, Q(90, 0, 0), iris * 1.22f * s, iris * 1.36f * s, .00025f * s, Slot.Main, 12, 3);
        // Two catch-lights on every style except 4, which gets a single one.
        if (style != 4)
        {
            g.Sphere((stack + irisOff + new Vector3(-.0006f, .0008f, iris * .5f)) * s, .00058f * s, Slot.White, 6, 4);
            g.Sphere((stack + irisOff + new Vector3(.0006f, -.0006f, iris * .5f)) * s, .00028f * s, Slot.White, 4, 3);
        }
        else
            g.Sphere((stack + irisOff + new Vector3(-.0004f, .0005f, iris * .45f)) * s, .0004f * s, Slot.White, 6, 4);
        // Style 2 covers the top of the eyeball with a Main-slot lid tilted 20 degrees.
        if (style == 2)
            g.Ellipsoid((stack + new Vector3(0, .0005f, .0001f)) * s, new Vector3(r * 1.12f, r * .74f, r * 1.12f) * s, Q(-20, 0, 0), Slot.Main, 12, 7);
        // Style 3 adds a short Dark brow; its ends tilt the opposite way on each side and the left
        // brow gets .0012 more tilt, so the brows are not mirror images.
        if (style == 3)
        {
            Vector3 c1 = stack + new Vector3(-.0022f * sx, r + .0006f, .0012f), c2 = stack + new Vector3(.002f * sx, r + .0002f, .0016f);
            c1.y += sx > 0 ? -.0006f : .0006f;
            c2.y += sx > 0 ? .0005f : -.0005f;
            if (sx < 0)
            {
                c1.y -= .0012f;
                c2.y += .0012f;
            }
            g.Sweep(new[] { c1 * s, c2 * s }, new[] { .00055f * s, .00045f * s }, Slot.Dark, 6, Geo.Cap.Round, Geo.Cap.Round, Vector3.up, .6f);
        }
        return g;
    }

    /// <summary>
    /// Adds eye_L and eye_R under the body, seated on the shell at ph = .5 and th = ±eyeTheta, sunk
    /// slightly and tilted outward.
    /// </summary>
    private static void Eyes(CrabDesign d, Opt o, CrabKind kind)
    {
        var pivot = BodyPivot(o);
        foreach (float sx in new[] { -1f, 1f })
        {
            string name = sx < 0 ? "eye_L" : "eye_R";
            float th = o.eyeTheta * sx, ph0 = .5f;
            // Carapace returns crab-space points, so pivot is subtracted to make the eye
            // body-local.
            Vector3 pos = Carapace(o, th, ph0) - pivot - new Vector3(0, .0006f, .0002f) * o.s;
            var g = EyeGeo(o, o.eyeStyle, sx);
            d.Part(name, "body", pos, Q(-4, 0, -9 * sx), g);
            // Only River records alternatives: entry 0 is the eye mesh just added and entries 1
            // and 2 are styles 1 and 2; CrabResources keys the resulting meshes by the first one.
            if (kind == CrabKind.River)
            {
                var v = new List<Geo> { g };
                for (int s = 1; s < 3; s++)
                    v.Add(EyeGeo(o, s, sx));
                d.variants[name] = v;
            }
        }
    }

    /// <summary>
    /// Row of count cones between a and b pointing along dir, at t = (i + .6)/(count + .6): three
    /// teeth land at t ≈ .17, .44 and .72, none at the ends, each up to 30% smaller toward b.
    /// </summary>
    private static void Teeth(Geo g, Vector3 a, Vector3 b, Vector3 dir, int count, float size, Slot slot)
    {
        for (int i = 0; i < count; i++)
        {
            float t = (i + .6f) / (count + .6f);
            Vector3 c = Vector3.Lerp(a, b, t);
            float r = size * (1 - .3f * t);
            // Each cone starts .4·r behind the line, so its base is buried in the surface it sits
            // on.
            g.Cone(c - dir * r * .4f, c + dir * r, r * .6f, slot, 4);
        }
    }

    /// <summary>
    /// Builds one claw part per side under the body, plus a pincer child hung at a hinge so the
    /// pincer can turn on its own.
    /// </summary>
    private static void Claws(CrabDesign d, Opt o, CrabKind kind)
    {
        var pivot = BodyPivot(o);
        float s = o.s;
        foreach (float sx in new[] { -1f, 1f })
        {
            string side = sx < 0 ? "L" : "R";
            // Left uses clawL and right clawR, both times o.s; every claw coordinate is multiplied
            // by siz, so Hermit's right claw at 1.3 is larger in every direction.
            float siz = (sx < 0 ? o.clawL : o.clawR) * s;
            Geo g = new();
            // With darkTips off, as on Ghost, finger tips stay Main and the teeth use Main instead
            // of Dark.
            Slot tip = o.darkTips ? Slot.Tip : Slot.Main;
            // Two arm segments run from the part origin through shL to shR, the wrist wr follows,
            // and the palm is an ellipsoid turned by er.
            Vector3 shL = new Vector3(.0046f * sx, -.001f, .0042f) * siz, shR = new Vector3(.006f * sx, .0004f, .009f) * siz;
            g.Sweep(new[] { Vector3.zero, shL * .55f + new Vector3(0, .0004f, 0) * siz, shL }, new[] { .0022f * siz, .0021f * siz, .0019f * siz }, Slot.Main, 7, Geo.Cap.Round, Geo.Cap.Round, Vector3.up, .85f);
            g.Sweep(new[] { shL, (shL + shR) * .5f + new Vector3(.0004f * sx, .0006f, 0) * siz, shR }, new[] { .0019f * siz, .0022f * siz, .002f * siz }, Slot.Main, 7, Geo.Cap.Round, Geo.Cap.Round, Vector3.up, .9f);
            Vector3 wr = shR + new Vector3(.0006f * sx, .0007f, .0046f) * siz;
            Quaternion er = Q(-6, 10 * sx, -12 * sx);
            g.Ellipsoid(wr, new Vector3(.0036f, .004f, .0056f) * siz, er, Slot.Main, 11, 7);
            g.Ellipsoid(wr + er * new Vector3(-.0012f * sx, -.001f, .0004f) * siz, new Vector3(.0025f, .0028f, .0044f) * siz, er, Slot.Accent, 7, 5);
            if (o.tubercles)
                for (int i = 0; i < 3; i++)
                    g.Sphere(wr + er * new Vector3(.0008f * sx, .0036f, -.002f + .0018f * i) * siz, .00058f * siz, Slot.Main, 5, 3);
            // The fixed finger runs from sp0 under the front of the palm to sp3 in the palm's
            // frame er; its radius tapers to 0, ending in a point, and rows from index 2 on use
            // the tip slot.
            Vector3 sp0 = wr + er * new Vector3(0, -.0016f, .004f) * siz, sp1 = sp0 + er * new Vector3(0, -.0002f, .0032f) * siz;
            Vector3 sp2 = sp0 + er * new Vector3(0, .0006f, .006f) * siz, sp3 = sp0 + er * new Vector3(0, .0018f, .0076f) * siz;
            g.Sweep(new[] { sp0, sp1, sp2, sp3 }, new[] { .0019f * siz, .0016f * siz, .001f * siz, 0f }, Slot.Main, 8, Geo.Cap.None, Geo.Cap.None, er * Vector3.up, .75f, (i, j) => i >= 2 ? (int)tip : 0);
            Teeth(g, sp1 + er * new Vector3(0, .0009f, 0) * siz, sp2 + er * new Vector3(0, .0008f, 0) * siz, er * Vector3.up, 3, .0007f * siz, o.darkTips ? Slot.Dark : Slot.Main);
            // The arm root is on the shell at th = ±.8, just below the equator, then pulled
            // .0012·s toward the centre line and .0008·s toward -Z; it is body-local because the
            // part hangs on "body".
            Vector3 armPos = Carapace(o, .8f * sx, -.06f) - pivot - new Vector3(.0012f * sx, 0, .0008f) * s;
            Quaternion armRot = Q(0, -6 * sx, 0);
            // A raised claw replaces the resting rotation: the right one on Lantern, the left one
            // on Golden.
            if (sx > 0 && o.clawRRaised)
                armRot = Q(-38, -10, 0);
            if (sx < 0 && o.clawLRaised)
                armRot = Q(-62, 18, 20);
            d.Part("claw_" + side, "body", armPos, armRot, g);

            Geo pg = new();
            // hinge is in claw-part space at the front top of the palm; pin, pout and ptip trace
            // the moving finger relative to that hinge.
            Vector3 hinge = wr + er * new Vector3(0, .002f, .0036f) * siz, pin = new Vector3(0, .0006f, .003f) * siz, pout = new Vector3(0, .0001f, .0058f) * siz, ptip = new Vector3(0, -.0014f, .0078f) * siz;
            pg.Sphere(Vector3.zero, .0017f * siz, Slot.Main, 7, 5);
            pg.Sweep(new[] { Vector3.zero, pin, pout, ptip }, new[] { .0017f * siz, .0014f * siz, .0009f * siz, 0f }, Slot.Main, 8, Geo.Cap.None, Geo.Cap.None, Vector3.up, .75f, (i, j) => i >= 2 ? (int)tip : 0);
            Teeth(pg, pin - new Vector3(0, .0008f, 0) * siz, pout - new Vector3(0, .0006f, 0) * siz, Vector3.down, 3, .0006f * siz, o.darkTips ? Slot.Dark : Slot.Main);
            // The pincer starts in the palm's frame er plus a 6 degree pitch.
            d.Part("pincer_" + side, "claw_" + side, hinge, er * Q(-6, 0, 0), pg);
        }
    }

    /// <summary>
    /// Builds legPairs legs per side: an upper segment on "crab", a lower segment on it, and an
    /// empty foot part at the end.
    /// </summary>
    private static void Legs(CrabDesign d, Opt o, CrabKind kind)
    {
        float s = o.s;
        bool ghost = kind == CrabKind.Ghost;
        int n = o.legPairs;
        for (int side = 0; side < 2; side++)
        {
            float sx = side == 0 ? -1f : 1f;
            for (int k = 0; k < n; k++)
            {
                // fr spreads the legs from 0 to 1; a single pair sits at .5, which also avoids
                // dividing by n - 1 = 0.
                float fr = n == 1 ? .5f : (float)k / (n - 1);
                // Two pairs, as on Hermit, span 78 to 118 degrees; other counts span 64 to 142; sx
                // makes the left side negative.
                float th = (n == 2 ? Mathf.Lerp(78, 118, fr) : Mathf.Lerp(64, 142, fr)) * Mathf.Deg2Rad * sx;
                Vector3 root = Carapace(o, th, -.3f);
                // The root is pulled 14% toward the shell's centre line in X and Z so it starts
                // under the rim; pivot is not subtracted because the leg's parent is "crab", not
                // "body".
                root = new Vector3(root.x * .86f, root.y, o.cz * s + (root.z - o.cz * s) * .86f);
                // Legs nearest fr = .35 are longest; with four pairs the factors are .965, .998,
                // .968 and .935.
                float L = o.legLen * s * (1 - .1f * Mathf.Abs(fr - .35f));
                float R = o.legThick * s;
                // The upper segment runs along local +X and rises to the knee at (.0105, .0042)·L;
                // the point named foot is only its middle control point.
                Vector3 knee = new Vector3(.0105f, .0042f, 0) * L, foot = new Vector3(.0055f, .0034f, 0) * L;
                Geo up = new();
                up.Sweep(new[] { new Vector3(-.0012f, 0, 0) * L, foot, knee }, new[] { .0019f * R, .0018f * R, .0015f * R }, Slot.Main, 6, Geo.Cap.Round, Geo.Cap.Round, Vector3.up, .78f,
                    o.legBands ? (i, j) => i == 1 ? (int)Slot.ExD : 0 : null);
                Geo lo = new();
                // The lower segment drops from the knee to l4; Ghost's last two points are higher,
                // so its legs end shorter.
                Vector3 l1 = new Vector3(.0028f, -.0034f, 0) * L, l2 = new Vector3(.0046f, -.009f, 0) * L, l3 = new Vector3(.005f, ghost ? -.012f : -.0138f, 0) * L, l4 = new Vector3(.0046f, ghost ? -.0145f : -.0172f, 0) * L;
                Slot tip2 = o.darkTips ? Slot.Tip : Slot.Main;
                lo.Sweep(new[] { Vector3.zero, l1, l2, l3, l4 }, new[] { .0015f * R, .0015f * R, .0012f * R, .0008f * R, 0f }, Slot.Main, 6, Geo.Cap.Round, Geo.Cap.None, Vector3.right, .8f,
                    (i, j) => i >= 3 ? (int)tip2 : o.legBands && i == 1 ? (int)Slot.ExD : 0);
                string gname = (sx < 0 ? "L" : "R") + k;
                // The yaw turns the leg's local +X to (sin th, 0, cos th), the same outward
                // direction Carapace uses for th; th = π/2 gives yaw 0. Q(0, 0, -4) adds a further
                // small tilt about Z.
                float yaw = (th - Mathf.PI / 2) * Mathf.Rad2Deg;
                d.Part("leg_" + gname, "crab", root, Q(0, yaw, 0) * Q(0, 0, -4), up);
                d.Part("knee_" + gname, "leg_" + gname, knee, I, lo);
                // The foot part has no geometry; it marks l4, the end of the lower segment.
                d.Part("foot_" + gname, "knee_" + gname, l4, I);
            }
        }
    }

    /// <summary>
    /// Adds each kind's accessories; Basic and River match no case and get none.
    /// </summary>
    private static void Extras(CrabDesign d, Opt o, CrabKind kind)
    {
        Vector3 pivot = BodyPivot(o);
        float s = o.s;
        switch (kind)
        {
            case CrabKind.Hermit:
                HermitShell(d, o, pivot);
                break;
            case CrabKind.Lantern:
                Lantern(d, o);
                break;
            case CrabKind.Ronin:
                Ronin(d, o, pivot);
                break;
            case CrabKind.Golden:
                // Golden: a gem on top of the body and a coin in the raised left claw, each with a
                // halo.
                Geo coin = new();
                // The gem centre is the shell point at th = 0, ph = .95, high on the front of the
                // dome, lifted .0006·s; the part sits at the body origin and the geometry carries
                // the offset.
                Vector3 ctr = Carapace(o, 0, .95f) - pivot + new Vector3(0f, 0.0006f, 0f) * s;
                coin.Ellipsoid(ctr, new Vector3(.0019f, .0012f, .0016f) * s, Q(-12, 0, 0), Slot.ExC, 6, 4);
                coin.Torus(ctr - new Vector3(0f, .0004f, 0f) * s, Q(-12, 0, 0), .002f * s, .0017f * s, .00038f * s, Slot.Accent, 12, 4);
                d.Part("gem", "body", Vector3.zero, I, coin);
                Geo co = new();
                // The coin is thin in Z and drawn at unit scale; only its position on the claw is
                // multiplied by s.
                co.Ellipsoid(Vector3.zero, new Vector3(.0078f, .0104f, .0011f), I, Slot.ExA, 20, 5);
                var ringPts = new List<Vector3>();
                var ringRad = new List<float>();
                // 23 rim points where the last repeats the first (angle 2π), so the tube closes.
                for (int i = 0; i <= 22; i++)
                {
                    float a = 2 * Mathf.PI * i / 22;
                    ringPts.Add(new Vector3(Mathf.Cos(a) * .0072f, Mathf.Sin(a) * .0097f, 0));
                    ringRad.Add(.00075f);
                }
                co.Sweep(ringPts, ringRad, Slot.ExA, 5, Geo.Cap.None, Geo.Cap.None, Vector3.forward);
                // Raised bars on both faces at five heights; their length is .004·(1 - .12r²):
                // .004 at the centre, .00352 at r = ±1 and .00208 at r = ±2.
                for (int r = -2; r <= 2; r++)
                    foreach (float px in new[] { .00105f, -.00105f })
                        co.Box(new Vector3(0, r * .0024f, px), new Vector3(.004f * (1 - .12f * r * r), .00028f, .00016f), I, Slot.ExB);
                foreach (float px in new[] { .0011f, -.0011f })
                {
                    co.Ellipsoid(new Vector3(0, .0072f, px), new Vector3(.0018f, .0013f, .0003f), I, Slot.ExB, 8, 3);
                    co.Ellipsoid(new Vector3(0, -.0072f, px), new Vector3(.0016f, .0011f, .0003f), I, Slot.ExB, 8, 3);
                }
                // claw_L already exists because Claws runs before Extras.
                d.Part("coin", "claw_L", new Vector3(-.0068f, .0068f, .0232f) * s, Q(58, -16, -18), co);
                // Halos are positioned in their part's own space.
                d.Halo("body", new Vector3(0, .012f, 0), .034f, new Color(1, .82f, .35f, .22f));
                d.Halo("coin", Vector3.zero, .016f, new Color(1, .92f, .55f, .35f), .2f);
                break;
            // Ghost: a tapering tail off the back of the body with an empty tail_tip marker at its
            // end, and two glowing orbs on the crab root, each with a halo.
            case CrabKind.Ghost:
                Geo tg = new();
                var tPts = new List<Vector3>();
                var tRad = new List<float>();
                // The tail root is the shell point at th = π (the back), ph = -.35, nudged .001·s
                // up and .003·s toward +Z.
                Vector3 rootG = Carapace(o, Mathf.PI, -.35f) - pivot + new Vector3(0f, 0.001f, 0.003f) * s;
                for (int i = 0; i <= 14; i++)
                {
                    float t = i / 14f;
                    // Fifteen points from t = 0 to 1: x sways with sin(3.4t), y climbs with t²
                    // minus a sine dip, z runs .023 toward -Z; the radius falls from .0058 to 0.
                    tPts.Add(rootG + new Vector3(.004f * Mathf.Sin(t * 3.4f), .006f * t * t - .004f * Mathf.Sin(t * 2.2f), -.023f * t) * s);
                    tRad.Add(Mathf.Lerp(.0058f, 0f, Mathf.Pow(t, .8f)) * s);
                }
                tg.Sweep(tPts, tRad, Slot.Glow, 10, Geo.Cap.Round, Geo.Cap.None, Vector3.up, .8f);
                d.Part("tail", "body", Vector3.zero, I, tg);
                d.Part("tail_tip", "tail", tPts[tPts.Count - 1], I);
                for (int i = 0; i < 2; i++)
                {
                    Geo hg = new();
                    hg.Sphere(Vector3.zero, .0024f, Slot.Glow, 10, 7);
                    hg.Sweep(new[] { new Vector3(0, .0006f, 0), new Vector3(.0004f, .0032f, -.0006f), new Vector3(-.0002f, .0062f, -.0016f) }, new[] { .0021f, .0012f, 0f }, Slot.Glow, 8, Geo.Cap.None, Geo.Cap.None, Vector3.forward);
                    // The two orbs sit on an ellipse of .022 by .016 at 1.75 and 4.55 rad, about x
                    // = ±.0217 and z ≈ -.003, the second one .004 higher.
                    float ang = i == 0 ? 1.75f : 4.55f;
                    d.Part("hito_" + i.ToString(), "crab", new Vector3(Mathf.Sin(ang) * .0220f, .019f + .004f * i, Mathf.Cos(ang) * .016f), I, hg);
                    d.Halo("hito_" + i.ToString(), new Vector3(0, .0015f, 0), .012f, new Color(.45f, .85f, 1f, .55f), .35f);
                }
                d.Halo("body", new Vector3(0, .010f, 0), .04f, new Color(.4f, .85f, 1f, .20f), .1f);
                break;
            case CrabKind.Paper:
                break;
        }
    }

    /// <summary>
    /// Hermit's shell: a tube swept along a widening spiral with a rim and a filled opening at its
    /// wide end, placed so that opening lands at a fixed point over the body.
    /// </summary>
    private static void HermitShell(CrabDesign d, Opt o, Vector3 pivot)
    {
        float s = o.s;
        Geo g = new();
        const float a = 16.964602f;
        Vector3[] cs = new Vector3[56];
        float[] dd = new float[56], etv = new float[56];
        for (int i = 0; i < 56; i++)
        {
            // et = 2.15^((u - a)/2π): the spiral grows by 2.15 per turn and reaches 1 at the last
            // point, where the centreline radius is .0056, y is -.0215 and the tube radius .0078;
            // one turn earlier everything is .465 as large.
            float dtr = i / 55f, u = a * dtr, et = Mathf.Exp(Mathf.Log(2.15f) / (2 * Mathf.PI) * (u - a));
            etv[i] = u;
            cs[i] = new Vector3(.0056f * et * Mathf.Cos(u), -.0215f * et, .0056f * et * Mathf.Sin(u));
            // The tube radius ripples by 3.5% six times per turn, faded in over the first third of
            // the length.
            dd[i] = (.0078f * et) * (1 + .035f * Mathf.Cos(u * 6) * Mathf.Clamp01(dtr * 3));
        }
        // Per-cell slot for the sweep; a0 indexes the spiral points. Cells with b0 = 3 or 8 are
        // always ExB, cells with b0 from 4 to 7 turn ExB in five short bands per turn where the
        // fraction of u/2π·5 is below .14, and the rest are ExA.
        int Tier(int a0, int b0)
        {
            if (b0 == 3 || b0 == 8)
                return (int)Slot.ExB;
            float t = etv[a0] / (2 * Mathf.PI) * 5;
            return b0 >= 4 && b0 <= 7 && t - Mathf.Floor(t) < .14f ? (int)Slot.ExB : (int)Slot.ExA;
        }
        g.Sweep(cs, dd, Slot.ExA, 12, Geo.Cap.Round, Geo.Cap.None, Vector3.up, 1, Tier, .3f);
        // tn is the direction of the last centreline step; the rim and the opening's fill face
        // along it.
        Vector3 tip = cs[55], tn = Geo.Nrm(cs[55] - cs[54]);
        Quaternion tipR = FromTo(Vector3.up, tn);
        // The rim torus is a little wider than the final tube radius .0078 and pushed .0004 out;
        // the ExC ellipsoid just inside closes the opening .0012 back.
        g.Torus(tip + tn * .0004f, tipR, .007956f, .007956f, .001f, Slot.ExD, 22, 6, .8f);
        g.Ellipsoid(tip - tn * .0012f, new Vector3(.007644f, .001f, .007644f), tipR, Slot.ExC, 18, 5);
        Vector3 shPos = new Vector3(0, .0094f, -.0040f) * s - pivot;
        Quaternion tilt = Q(-24, 0, 0);
        // The geometry is unscaled and the part's scale is s, so subtracting tilt·(tip·s) from
        // shPos puts the spiral's open end exactly at shPos after tilt and scale.
        d.Part("shell", "body", shPos - tilt * (tip * s) + tilt * new Vector3(0, 0, 0), tilt, g).scale = s;
    }

    /// <summary>
    /// Lantern: a stick on the raised right claw with a hook at its top, and a lantern part hanging
    /// from the hook with a flickering halo at the lens.
    /// </summary>
    private static void Lantern(CrabDesign d, Opt o)
    {
        float s = o.s;
        Geo g = new();
        // The stick's points are multiplied by s because its part keeps scale 1, unlike the
        // lantern part.
        Vector3 handBase = new Vector3(.0068f, .0034f, .0130f) * s;
        Vector3 handTop = handBase + new Vector3(.0026f, .0205f, .006f) * s;
        Vector3 handDir = Geo.Nrm(handTop - handBase);
        // The handle starts .0045·s beyond handBase, against handDir, so it reaches into the claw.
        Vector3 handStart = handBase - handDir * .0045f * s;
        g.Sweep(new[] { handStart, handTop }, new[] { .00085f * s, .00075f * s }, Slot.ExA, 7, Geo.Cap.Round, Geo.Cap.Round);
        // Three ExB rings at a quarter, half and three quarters of the handle, turned by FromTo so
        // they wrap around it.
        for (int i = 1; i <= 3; i++)
            g.Torus(Vector3.Lerp(handStart, handTop, i / 4f), FromTo(Vector3.up, handDir), .00092f * s, .00092f * s, .00022f * s, Slot.ExB, 8, 3);
        // fo0 to fo2 form the hook; the lantern part is hung at fo2's offset from handTop.
        Vector3 fo0 = handTop, fo1 = handTop + new Vector3(.0012f, .0006f, .0004f) * s, fo2 = handTop + new Vector3(.0018f, -.0006f, .0006f) * s;
        g.Sweep(new[] { fo0, fo1, fo2 }, new[] { .00045f * s, .0004f * s, .00035f * s }, Slot.ExB, 5, Geo.Cap.None, Geo.Cap.Round);
        d.Part("stick", "claw_R", Vector3.zero, I, g);
        Geo lg = new();
        float halfH = .0026f;
        lg.Sweep(new[] { Vector3.zero, new Vector3(0, -halfH, 0) }, new[] { .00028f, .00028f }, Slot.Dark, 4, Geo.Cap.Round, Geo.Cap.Round);
        // Layout downward from the lantern origin: a cord to tnY = -.0026, the top cap, then a
        // lens .018 tall centred at -.0132 with radius .0062, spanning -.0042 to -.0222.
        float tnY = -halfH, botY = -halfH - .0016f, r = .0062f, lensH = .018f;
        float lensCtr = botY - lensH * .5f;
        const int lensRows = 21;
        lg.Torus(new Vector3(0, tnY + .0002f, 0), Q(0, 0, 90), .0011f, .0011f, .00028f, Slot.ExB, 10, 4);
        lg.Lathe(new[] { new Vector2(0, tnY), new Vector2(.003f, tnY - .0001f), new Vector2(.004f, tnY - .0006f), new Vector2(.0041f, tnY - .0016f), new Vector2(.0034f, tnY - .0018f) }, Vector3.zero, I, Slot.ExB, 12);
        var lensP = new List<Vector2>();
        for (int i = 0; i <= lensRows; i++)
        {
            // cap = √(1 - |2fr - 1|^2.4) narrows the lens from r at its middle to .0034 at both
            // ends; fl dips the radius to .965 wherever fr is a multiple of 1/7, giving shallow
            // ribs.
            float fr = i / (float)lensRows, y = lensCtr + (fr * 2 - 1) * lensH * .5f, cap = Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(Mathf.Abs(fr * 2 - 1), 2.4f)));
            float fl = Mathf.Abs(Mathf.Sin(fr * 7 * Mathf.PI));
            float rr = Mathf.Lerp(.0034f, r, cap) * (.965f + .035f * Mathf.Pow(fl, .6f));
            lensP.Add(new Vector2(rr, y));
        }
        // The lens gets its own UVs, u around (j/15) and v along the rows, so a pattern wraps the
        // whole lens once.
        lg.Lathe(lensP, Vector3.zero, I, Slot.Glow, 15, null, (i, j) => new Vector2(j / 15f, i / (float)lensRows));
        // Six ribs at fr = 1/7 to 6/7, where fl is 0 and the lens radius is .965 of the cap curve;
        // the rings at .968 sit just outside those dips.
        for (int j = 1; j < 7; j++)
        {
            float fr = j / 7f, y = lensCtr + (fr * 2 - 1) * lensH * .5f, cap = Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(Mathf.Abs(fr * 2 - 1), 2.4f)));
            float rr = Mathf.Lerp(.0034f, r, cap) * .968f;
            lg.Torus(new Vector3(0f, y, 0f), I, rr, rr, .0002f, Slot.ExB, 15, 3);
        }
        // bm is the lens bottom, -.0222; the bottom cap, a short ExC rod and a flared ExC tassel
        // hang below it.
        float bm = lensCtr - lensH * .5f;
        lg.Lathe(new[] { new Vector2(.0034f, bm + .0002f), new Vector2(.0041f, bm), new Vector2(.004f, bm - .001f), new Vector2(.0028f, bm - .0014f), new Vector2(0, bm - .0014f) }, Vector3.zero, I, Slot.ExB, 12);
        lg.Sweep(new[] { new Vector3(0, bm - .0014f, 0), new Vector3(0, bm - .003f, 0) }, new[] { .00035f, .00035f }, Slot.ExC, 4, Geo.Cap.Round, Geo.Cap.Round);
        lg.Sweep(new[] { new Vector3(0, bm - .003f, 0), new Vector3(0, bm - .0036f, 0), new Vector3(0, bm - .006f, 0) }, new[] { .0005f, .0011f, .0013f }, Slot.ExC, 8, Geo.Cap.Round, Geo.Cap.Flat);
        // The lantern geometry is unscaled, so this part takes scale s; the halo is placed in the
        // same unscaled part space at the lens centre.
        d.Part("lantern", "claw_R", handTop + new Vector3(.0018f, -.0006f, .0006f) * s, I, lg).scale = s;
        d.Halo("lantern", new Vector3(0, lensCtr, 0), .020f, new Color(1f, .62f, .25f, .55f), 1f);
    }

    /// <summary>
    /// Ronin: a two-sided straw hat, a scarf band with a knot and two tails, and a sword at the
    /// back.
    /// </summary>
    private static void Ronin(CrabDesign d, Opt o, Vector3 pivot)
    {
        float s = o.s;
        Geo it = new();
        var flat = new List<Vector2>();
        int rows = 7;
        for (int i = 0; i <= rows; i++)
        {
            float fr = i / (float)rows;
            // Hat profile from the brim (radius .0205) to the crown (radius 0, height .0082); the
            // (1 - fr)^6 term droops the brim to -.0006.
            flat.Add(new Vector2(.0205f * (1 - fr), .0082f * Mathf.Pow(fr, 1.25f) - .0006f * Mathf.Pow(1 - fr, 6)));
        }
        // u runs 0 to 2 around the hat so the pattern repeats twice; v runs from 1 at the brim to
        // 0 at the crown.
        it.Lathe(flat, Vector3.zero, I, Slot.ExA, 22, null, (i, j) => new Vector2(j / 22f * 2, 1 - i / (float)rows));
        var underSide = new List<Vector2>();
        for (int i = 0; i <= rows; i++)
        {
            // The underside follows the same curve made slightly smaller and flatter and dropped
            // .00045, so it sits just under the top surface.
            float fr = i / (float)rows, r = .0201925f * (1 - fr), z = .006724f * Mathf.Pow(fr, 1.25f) - .0006f * Mathf.Pow(1 - fr, 6) - .00045f;
            underSide.Add(new Vector2(r, z));
        }
        Geo underSwap = new();
        underSwap.Lathe(underSide, Vector3.zero, I, Slot.ExA, 22, null, (i, j) => new Vector2(j / 22f * 2, 1 - i / (float)rows));
        // Negating the normals and swapping the second and third index of each triangle turns the
        // underside's faces downward; the j + 2 bound touches only whole triangles.
        for (int i = 0; i < underSwap.N.Count; i++)
            underSwap.N[i] = -underSwap.N[i];
        for (int t = 0; t < Geo.SlotCount; t++)
            if (underSwap.T[t] != null)
                for (int j = 0; j + 2 < underSwap.T[t].Count; j += 3)
                    (underSwap.T[t][j + 1], underSwap.T[t][j + 2]) = (underSwap.T[t][j + 2], underSwap.T[t][j + 1]);
        // The underside is appended to the hat, so both lathes become one mesh.
        Merge(it, underSwap);
        // An ExA roll at the brim edge, where the top and the underside meet.
        it.Torus(new Vector3(0f, -.0003f, 0f), I, .020397501f, .020397501f, .00048f, Slot.ExA, 22, 3, .8f);
        it.Sphere(new Vector3(0f, .0086f, 0f), .0011f, Slot.ExB, 8, 6);
        it.Torus(new Vector3(0f, .0012f, 0f), I, .0098f, .0098f, .0011f, Slot.ExB, 16, 4, 1.3f);
        foreach (float sx in new[] { -1f, 1f })
            it.Sweep(new[] { new Vector3(.0098f * sx, .0006f, .001f), new Vector3(.0094f * sx, -.0034f, .004f), new Vector3(.006f * sx, -.0064f, .007f) }, new[] { .00032f, .0003f, .00028f }, Slot.ExC, 4, Geo.Cap.None, Geo.Cap.Round);
        // The hat sits above the shell point at th = 0, ph = 1.2, tilted; its geometry is
        // unscaled, so the part's scale is s.
        Vector3 hp = Carapace(o, 0, 1.2f) - pivot + new Vector3(0, .0024f, -.004f) * s;
        d.Part("hat", "body", hp, Q(-11, 0, 4), it).scale = s;
        Geo sc1 = new();
        var band = new List<Vector3>();
        var bandR = new List<float>();
        // 23 points around the shell at ph = .36, lifted .0004·s along the normal; the first and
        // last coincide at th = ±π, so the band closes.
        for (int i = 0; i <= 22; i++)
        {
            float th = -Mathf.PI + 2 * Mathf.PI * i / 22;
            band.Add(Carapace(o, th, .36f) + CarapaceNormal(o, th, .36f) * .0004f * s - pivot);
            bandR.Add(.0011f * s);
        }
        sc1.Sweep(band, bandR, Slot.ExC, 5, Geo.Cap.None, Geo.Cap.None, Vector3.up, .45f);
        // The knot sits at th = .82π, toward the back on the +X side, lifted .0012·s; the tails
        // part is placed at the same point.
        Vector3 tie = Carapace(o, Mathf.PI * .82f, .40f) + CarapaceNormal(o, Mathf.PI * .82f, .40f) * .0012f * s - pivot;
        sc1.Ellipsoid(tie, new Vector3(.0018f, .0014f, .0016f) * s, I, Slot.ExC, 8, 5);
        d.Part("scarf_band", "body", Vector3.zero, I, sc1);
        Geo sc2 = new();
        // Two tails that taper from .0013 to .0009 and wave with sin(6t + tl); tl = 1 spreads less
        // in X and hangs lower and further back.
        for (int tl = 0; tl < 2; tl++)
        {
            var pts = new List<Vector3>();
            var rd = new List<float>();
            for (int seg = 0; seg <= 7; seg++)
            {
                float t = seg / 7f, dir = tl == 0 ? 1f : -.6f;
                pts.Add(new Vector3(.0105f * t + .003f * dir * t, -.004f * t * t - .001f * tl * t + .0008f * Mathf.Sin(t * 6 + tl), -.0075f * t - .003f * tl * t) * s);
                rd.Add(Mathf.Lerp(.0013f, .0009f, t) * s);
            }
            sc2.Sweep(pts, rd, Slot.ExC, 5, Geo.Cap.Round, Geo.Cap.Flat, Vector3.up, .32f);
        }
        d.Part("scarf", "body", tie, Q(0, 20, 0), sc2);
        Geo sw = new();
        // The sword runs along its local Y: the long ExB sweep from bl to gd with ExD fittings at
        // both ends, a flat guard ellipsoid at gu, then the hilt up to guardTip.
        Vector3 bl = new(0, -.0105f, 0), gd = new(0, .0085f, 0);
        sw.Sweep(new[] { bl, (bl + gd) * .5f + new Vector3(0, 0, .0004f), gd }, new[] { .00095f, .00098f, .001f }, Slot.ExB, 8, Geo.Cap.Round, Geo.Cap.None, Vector3.forward, .62f);
        sw.Sweep(new[] { bl - new Vector3(0, .0003f, 0), bl + new Vector3(0, .0012f, 0) }, new[] { .00102f, .00102f }, Slot.ExD, 8, Geo.Cap.Round, Geo.Cap.None, Vector3.forward, .64f);
        sw.Sweep(new[] { gd, gd + new Vector3(0, .001f, 0) }, new[] { .00104f, .00104f }, Slot.ExD, 8, Geo.Cap.None, Geo.Cap.None, Vector3.forward, .64f);
        Vector3 gu = gd + new Vector3(0, .0012f, 0);
        sw.Ellipsoid(gu, new Vector3(.0024f, .00035f, .002f), I, Slot.ExD, 12, 3);
        Vector3 guardTip = gu + new Vector3(0, .0062f, .0002f);
        sw.Sweep(new[] { gu, guardTip }, new[] { .00078f, .00072f }, Slot.ExB, 8, Geo.Cap.None, Geo.Cap.None, Vector3.forward, .7f);
        // Four pairs of small White squares turned 45 degrees, on both Z faces of the hilt at t ≈
        // .14, .36, .59 and .82.
        for (int i = 0; i < 4; i++)
        {
            Vector3 wp = Vector3.Lerp(gu, guardTip, (i + .6f) / 4.4f);
            sw.Box(wp + new Vector3(0, 0, .0005f), new Vector3(.00036f, .00036f, .000080f), Q(0, 0, 45), Slot.White);
            sw.Box(wp - new Vector3(0, 0, .0005f), new Vector3(.00036f, .00036f, .000080f), Q(0, 0, 45), Slot.White);
        }
        sw.Sphere(guardTip, .00082f, Slot.ExD, 8, 5);
        // The sword hangs at the back of the shell (th = π, ph = .55), tilted 42 degrees about Z;
        // the second Q is the identity.
        Vector3 sp = Carapace(o, Mathf.PI, .55f) - pivot + new Vector3(0, .001f, -.0012f) * s;
        d.Part("sword", "body", sp, Q(-14, 0, -42) * Q(0, 0, 0), sw).scale = s;
    }

    /// <summary>
    /// Appends from's vertices, normals and UVs to into and adds into's old vertex count to each of
    /// from's indices: with 200 vertices already in into, from's index 0 becomes 200. Both need one
    /// UV per vertex, or the counts differ and ToMesh gives the merged mesh placeholder UVs.
    /// </summary>
    private static void Merge(Geo into, Geo from)
    {
        int off = into.V.Count;
        into.V.AddRange(from.V);
        into.N.AddRange(from.N);
        into.UV.AddRange(from.UV);
        for (int m = 0; m < Geo.SlotCount; m++)
            if (from.T[m] != null)
            {
                // A slot that into never used gets a new index list.
                var lst = into.T[m] ??= new();
                foreach (int t in from.T[m])
                    lst.Add(t + off);
            }
    }

    /// <summary>
    /// Paper crab: the same part names as the other kinds, but built from flat facets and strips
    /// with fixed sizes and no Opt.
    /// </summary>
    private static void BuildPaper(CrabDesign d)
    {
        d.Color(Slot.Main, new(.3f, .66f, .86f), default, 0, .1f, CrabPattern.Washi, default, new Color(.86f, .95f, 1f));
        d.Color(Slot.Accent, new(.97f, .96f, .92f), default, 0, .1f);
        d.Color(Slot.Dark, new(.1f, .09f, .12f), default, 0, .6f);
        d.Color(Slot.White, new(1, 1, 1), default, 0, .3f);
        d.Color(Slot.ExC, new(.9f, .22f, .2f), default, 0, .2f);
        // Top-down UVs at 40 per unit around the centre, so x = ±.0125 maps to u = 0 and 1.
        Func<Vector3, Vector2> uv = p => new(p.x * 40f + .5f, p.z * 40f + .5f);
        // papU also shifts with height, so an upright strip, whose x and z barely change, still
        // gets spread UVs.
        Func<Vector3, Vector2> papU = p => new(p.x * 40f + p.y * 20f + .5f, p.z * 40f - p.y * 20f + .5f);

        d.Part("crab", "", Vector3.zero, Q(0, 180, 0)).scale = CrabScale;
        Vector3 pivot = new Vector3(0, .004f, 0);

        Geo g = new();
        // FR, CR, SD and BR run front to back around the rim at rimY; SH is a shoulder on the
        // slope; CN and DT are the front and back of the ridge at ridgeY; FRc and BRc are the
        // rim's front and back centres.
        float rimY = .0068f, ridgeY = .0158f;
        Vector3 FR(float sx) => new(.0082f * sx, rimY + .0006f, .0112f);
        Vector3 CR(float sx) => new(.0176f * sx, rimY, .0058f);
        Vector3 SD(float sx) => new(.0198f * sx, rimY - .0004f, -.0012f);
        Vector3 BR(float sx) => new(.0138f * sx, rimY, -.0098f);
        Vector3 SH(float sx) => new(.0098f * sx, ridgeY - .0034f, .001f);
        Vector3 CN = new(0, ridgeY, .0062f);
        Vector3 DT = new(0, ridgeY - .0008f, -.0068f);
        Vector3 FRc = new(0, rimY + .0016f, .0128f);
        Vector3 BRc = new(0, rimY + .0006f, -.0138f);
        // Eight facets per side, mirrored through sx, tile the top from the front centre to the
        // back centre.
        foreach (float sx in new[] { -1f, 1f })
        {
            g.Facet(new[] { CN, FRc, FR(sx) }, Vector3.up + Vector3.forward, Slot.Main, Slot.Accent, .00035f, uv);
            g.Facet(new[] { CN, FR(sx), SH(sx) }, Vector3.up, Slot.Main, Slot.Accent, .00035f, uv);
            g.Facet(new[] { FR(sx), CR(sx), SH(sx) }, Vector3.up, Slot.Main, Slot.Accent, .00035f, uv);
            g.Facet(new[] { SH(sx), CR(sx), SD(sx) }, Vector3.up, Slot.Main, Slot.Accent, .00035f, uv);
            g.Facet(new[] { CN, SH(sx), DT }, Vector3.up, Slot.Main, Slot.Accent, .00035f, uv);
            g.Facet(new[] { SH(sx), SD(sx), DT }, Vector3.up, Slot.Main, Slot.Accent, .00035f, uv);
            g.Facet(new[] { DT, SD(sx), BR(sx) }, Vector3.up, Slot.Main, Slot.Accent, .00035f, uv);
            g.Facet(new[] { DT, BR(sx), BRc }, Vector3.up, Slot.Main, Slot.Accent, .00035f, uv);
        }
        // Closed rim loop: front centre, the +X side front to back, back centre, then the -X side
        // back to front, lowered .0004 under the facets' edge.
        var rim = new List<Vector3> { FRc, FR(1), CR(1), SD(1), BR(1), BRc, BR(-1), SD(-1), CR(-1), FR(-1) };
        for (int i = 0; i < rim.Count; i++)
            rim[i] = rim[i] - new Vector3(0, .0004f, 0);
        Vector3 under = new Vector3(0, rimY - .001f, 0);
        // A fan of ten triangles from the under point to each pair of consecutive rim points,
        // wrapping with % back to the first, closes the bottom in slot index 1.
        for (int i = 0; i < rim.Count; i++)
            g.FlatTri(under, rim[i], rim[(i + 1) % rim.Count], 1, Vector3.down);
        // A small ExC square near the back on the +X half: kc is its centre, kf runs along DT to
        // BR(1), and ks lies across it in the plane of DT, BR(1) and BRc.
        var kn = new Vector3[4];
        Vector3 kc = Vector3.Lerp(DT, BR(1), .42f) + new Vector3(-.0024f, .0003f, .0003f);
        Vector3 kf = Geo.Nrm(BR(1) - DT), ks = Geo.Nrm(Vector3.Cross(Geo.Nrm(Vector3.Cross(BR(1) - DT, BRc - DT)), kf));
        // The corner signs go (-,-), (+,-), (+,+), (-,+), walking the square's edge instead of
        // crossing it; each side is 2·.0013.
        for (int k = 0; k < 4; k++)
            kn[k] = kc + kf * ((k == 1 || k == 2 ? 1f : -1f) * .0013f) + ks * ((k >= 2 ? 1f : -1f) * .0013f);
        g.Facet(kn, Vector3.up, Slot.ExC, Slot.ExC, .0011f);
        // The facets were placed in crab space, so every vertex is shifted by -pivot to make them
        // body-local.
        for (int i = 0; i < g.V.Count; i++)
            g.V[i] = g.V[i] - pivot;
        d.Part("body", "crab", pivot, I, g);

        // Each eye is a small three-facet wedge with a white disc, a dark pupil and a white
        // catch-light on its front.
        foreach (float sx in new[] { -1f, 1f })
        {
            Geo mth = new();
            Vector3 mouthInner = new(-.0024f, 0, 0), mouthOuter = new(.0024f, 0, 0);
            Vector3 front = new(.0003f * sx, .0066f, -.0012f), gap = new(0, 0, -.0016f);
            mth.Facet(new[] { mouthInner, front, gap }, new Vector3(-1, .2f, .6f), Slot.Main, Slot.Accent, .00035f, papU);
            mth.Facet(new[] { gap, front, mouthOuter }, new Vector3(1, .2f, .6f), Slot.Main, Slot.Accent, .00035f, papU);
            mth.Facet(new[] { mouthInner, mouthOuter, front }, Vector3.forward, Slot.Main, Slot.Accent, .00035f, papU);
            // Normal of the front face, flipped if needed to point toward +Z; the discs are laid
            // out in its plane.
            Vector3 nrm = Geo.Nrm(Vector3.Cross(mouthOuter - mouthInner, front - mouthInner));
            if (nrm.z < 0)
                nrm = -nrm;
            Vector3 ctr = Vector3.Lerp((mouthInner + mouthOuter) * .5f, front, .36f) + nrm * .00035f;
            Vector3 ring = Geo.Nrm(mouthOuter - mouthInner), ring2 = Geo.Nrm(Vector3.Cross(nrm, ring));
            // n points on an ellipse around o, radius r along ring and 1.1·r along ring2.
            Vector3[] Disc(Vector3 o, float r, int n)
            {
                var v = new Vector3[n];
                for (int k = 0; k < n; k++)
                {
                    float a = 2 * Mathf.PI * k / n;
                    v[k] = o + ring * (Mathf.Cos(a) * r) + ring2 * (Mathf.Sin(a) * r * 1.1f);
                }
                return v;
            }
            // Each disc sits further out along nrm than the one before (0, .0002, .00035), so the
            // pupil lies over the white and the catch-light over the pupil.
            mth.Facet(Disc(ctr, .0018f, 10), nrm, Slot.White, Slot.White, .0002f);
            mth.Facet(Disc(ctr + nrm * .0002f - ring2 * .0002f, .0011f, 8), nrm, Slot.Dark, Slot.Dark, .0002f);
            mth.Facet(Disc(ctr + nrm * .00035f + ring * (-.0004f) + ring2 * .0003f, .00035f, 6), nrm, Slot.White, Slot.White, .0001f);
            Vector3 p = new Vector3(.0044f * sx, .0118f, .0093f) - pivot;
            d.Part(sx < 0 ? "eye_L" : "eye_R", "body", p, Q(-8, -12 * sx, -6 * sx), mth).scale = 1.35f;
        }

        // Each claw is two arm strips, a four-facet palm peaking at W3 and a strip tapering to a
        // point; the pincer, a single pointed strip, hangs near W3.
        foreach (float sx in new[] { -1f, 1f })
        {
            string side = sx < 0 ? "L" : "R";
            Geo arm = new();
            Vector3 A0 = new(.0048f * sx, .0012f, .0044f), A1 = new(.0062f * sx, .0024f, .0086f);
            VStrip(arm, Vector3.zero, A0, .0021f, .0018f, Vector3.up, Slot.Main, Slot.Accent, .00035f, papU);
            VStrip(arm, A0, A1, .0018f, .0016f, Vector3.up, Slot.Main, Slot.Accent, .00035f, papU);
            Vector3 W0 = A1 + new Vector3(-.003f, .0003f, .0034f), W1 = A1 + new Vector3(.003f, .0003f, .0034f);
            Vector3 W2 = A1 + new Vector3(.0004f * sx, .0002f, .0064f), W3 = A1 + new Vector3(.0002f * sx, .002f, .0032f);
            arm.Facet(new[] { A1, W1, W3 }, Vector3.up + Vector3.right * .4f, Slot.Main, Slot.Accent, .00035f, uv);
            arm.Facet(new[] { A1, W3, W0 }, Vector3.up - Vector3.right * .4f, Slot.Main, Slot.Accent, .00035f, uv);
            arm.Facet(new[] { W1, W2, W3 }, Vector3.up + Vector3.forward * .4f, Slot.Main, Slot.Accent, .00035f, uv);
            arm.Facet(new[] { W3, W2, W0 }, Vector3.up + Vector3.forward * .4f, Slot.Main, Slot.Accent, .00035f, uv);
            VStrip(arm, W2 - new Vector3(0, .0002f, .0008f), A1 + new Vector3(.001f * sx, -.0004f, .0122f), .0016f, 0f, Vector3.up, Slot.Main, Slot.Accent, .00035f, papU);
            Vector3 armPos = new Vector3(.0128f * sx, .008f, .006f) - pivot;
            // The claw part is scaled 1.3, which also scales the pincer hung under it.
            d.Part("claw_" + side, "body", armPos, Q(-12, -8 * sx, 0), arm).scale = 1.3f;
            Geo pin = new();
            VStrip(pin, Vector3.zero, new Vector3(.0002f * sx, .0016f, .006f), .0013f, 0f, Vector3.up, Slot.Main, Slot.Accent, .00035f, papU);
            d.Part("pincer_" + side, "claw_" + side, W3 + new Vector3(0, -.0002f, .002f), Q(-14, 0, 0), pin);
        }

        // Three legs per side at th 74, 104 and 134 degrees, rooted on an ellipse of .0135 by
        // .0085 just below the rim; each is an upper strip and a pointed lower strip.
        for (int side = 0; side < 2; side++)
        {
            float sx = side == 0 ? -1f : 1f;
            for (int k = 0; k < 3; k++)
            {
                float th = Mathf.Lerp(74, 134, k / 2f) * Mathf.Deg2Rad * sx;
                Vector3 root = new(Mathf.Sin(th) * .0135f, rimY - .0004f, Mathf.Cos(th) * .0085f - .001f);
                Geo up = new();
                Vector3 kn0 = new(.0098f, .0044f, 0);
                VStrip(up, new Vector3(-.0012f, 0, 0), kn0, .0023f, .0017f, Vector3.up, Slot.Main, Slot.Accent, .00035f, papU);
                Geo lo = new();
                Vector3 ft = new(.0048f, -.0128f, 0);
                VStrip(lo, new Vector3(-.0004f, .0004f, 0), ft, .0017f, 0f, Vector3.right, Slot.Main, Slot.Accent, .00035f, papU);
                string lname = (sx < 0 ? "L" : "R") + k;
                // Same yaw rule as Legs: local +X points outward at (sin th, 0, cos th).
                float yaw = (th - Mathf.PI / 2) * Mathf.Rad2Deg;
                d.Part("leg_" + lname, "crab", root, Q(0, yaw, 0), up);
                d.Part("knee_" + lname, "leg_" + lname, kn0, I, lo);
                d.Part("foot_" + lname, "knee_" + lname, ft, I);
            }
        }
    }

    /// <summary>
    /// Adds a creased strip from a to b with half-width wa at a and wb at b; the middle line is
    /// lifted along n by .45 of the width, so the two halves tilt like a folded sheet. With wb near
    /// 0 the strip ends in a point and uses two facets, otherwise four.
    /// </summary>
    private static void VStrip(Geo g, Vector3 a, Vector3 b, float wa, float wb, Vector3 up, Slot outside, Slot inside, float th, Func<Vector3, Vector2> uv)
    {
        // f runs along the strip, first across it and n is the face normal; up must not be
        // parallel to b - a, or their cross product is zero.
        Vector3 f = Geo.Nrm(b - a), first = Geo.Nrm(Vector3.Cross(f, up)), n = Geo.Nrm(Vector3.Cross(first, f));
        Vector3 nudge = n * wa * .45f, opposite = n * wb * .45f;
        Vector3 ia = a - first * wa, oa = a + first * wa, ib = b - first * wb, ob = b + first * wb;
        // Pointed end: two triangles from the lifted middle at a to b.
        if (wb <= 1e-6f)
        {
            g.Facet(new[] { ia, a + nudge, b }, n - first * .5f, outside, inside, th, uv);
            g.Facet(new[] { a + nudge, oa, b }, n + first * .5f, outside, inside, th, uv);
            return;
        }
        // Full strip: two facets for the half on -first and two for the half on +first, sharing
        // the lifted middle line from a + nudge to b + opposite.
        g.Facet(new[] { ia, a + nudge, b + opposite }, n - first * .5f, outside, inside, th, uv);
        g.Facet(new[] { ia, b + opposite, ib }, n - first * .5f, outside, inside, th, uv);
        g.Facet(new[] { a + nudge, oa, ob }, n + first * .5f, outside, inside, th, uv);
        g.Facet(new[] { a + nudge, ob, b + opposite }, n + first * .5f, outside, inside, th, uv);
    }

    /// <summary>
    /// Shortest rotation turning from onto to, both normalised first. Example: up to forward gives
    /// cross (1, 0, 0) and d = 0, so (1, 0, 0, 1)/√2, a 90 degree turn about X.
    /// </summary>
    internal static Quaternion FromTo(Vector3 from, Vector3 to)
    {
        from = Geo.Nrm(from);
        to = Geo.Nrm(to);
        float d = Vector3.Dot(from, to);
        if (d > .99999f)
            return I;
        // Nearly opposite directions make the cross product vanish, so the axis is any direction
        // perpendicular to from: right × from, or up × from when from lies along right.
        if (d < -.99999f)
        {
            Vector3 other = Vector3.Cross(Vector3.right, from);
            if (other.sqrMagnitude < 1e-6f)
                other = Vector3.Cross(Vector3.up, from);
            other = Geo.Nrm(other);
            // A quaternion with w = 0 and a unit axis is a half turn about that axis.
            return new(other.x, other.y, other.z, 0f);
        }
        // (from × to, 1 + d) is the quaternion of the wanted turn before normalising, so no angle
        // or trigonometry is needed.
        Vector3 c = Vector3.Cross(from, to);
        var q = new Quaternion(c.x, c.y, c.z, 1 + d);
        float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return new(q.x / m, q.y / m, q.z / m, q.w / m);
    }

    /// <summary>
    /// Shape options for one non-paper crab; Build starts from these defaults and each kind
    /// overrides a few.
    /// </summary>
    private sealed class Opt
    {
        /// <summary>
        /// s scales every shell-derived point and most extras; rx and rz are the shell's
        /// half-widths on X and Z, ht and hb the dome's rise above and drop below the equator, cy
        /// the equator's height.
        /// </summary>
        public float s = 1f, rx = .018f, rz = .0138f, ht = .009f, hb = .005f, cy = .0104f;
        public int teeth = 3;
        public float toothAmp = .0011f;
        public float frontFlat = .1f, bumps = 1f, notch = .05f;
        public int bodyLon = 30, bodyLat = 15;
        public bool mouth = true, blush = true, mouthparts = true;
        /// <summary>
        /// eyeTheta is the eyes' longitude in rad from the front; cz shifts the shell centre along
        /// Z and defaults to 0.
        /// </summary>
        public float eyeStalk = 1f, eyeSize = 1f, eyeTheta = .36f, cz;
        /// <summary>
        /// 0 is the plain eye; EyeGeo special-cases styles 1, 2, 3, 4 and 6.
        /// </summary>
        public int eyeStyle;
        public float clawL = 1f, clawR = 1f;
        public bool clawLRaised, clawRRaised;
        public int legPairs = 4;
        public float legLen = 1f, legThick = 1f;
        public bool legBands, darkTips = true;
        public bool tubercles = true;
        /// <summary>
        /// Extra underside sag read only by Carapace's lower half; 0 turns it off.
        /// </summary>
        public float lowerBody;
    }
}
