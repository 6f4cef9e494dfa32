/*
 * Turns an integer upgrade id into a square grid of anti-aliased coverage values by evaluating a
 * signed-distance function at every pixel centre. Render asks Glyph for the function that matches
 * the id, maps each pixel into the [-1, 1] square and converts the distance there into coverage.
 * Each glyph function builds its picture from the toolkit near the end: primitives such as
 * Segment, Box, Polygon and Arc return signed distances, Min joins shapes, Max with a negated
 * distance cuts one shape out of another, and subtracting a constant thickens a shape. Katana,
 * Local, Frame and Rotate move points into a shape's own frame before it is measured. No field is
 * ever written, so calls share no changing state.
 */
using System;

namespace KatanaMod;

/// <summary>
/// Procedural icons for the Katana's custom upgrades. Each glyph is a signed-distance function
/// over the [-1, 1] square, rendered as coverage anti-aliased over one pixel.
/// </summary>
internal static class KatanaUpgradeIconArt
{
    /// <summary>
    /// Starting value for the Min folds that build unions in loops; it is far larger than any
    /// distance that arises in the [-1, 1] square, so the first real shape always replaces it.
    /// </summary>
    private const float Inf = 1e9f;

    /// <summary>Rasterises the glyph for an upgrade id into size*size coverage values, or null for unknown ids.</summary>
    public static float[] Render(int id, int size)
    {
        // Unknown ids yield null here, and Render returns that null without allocating a pixel
        // buffer.
        var glyph = Glyph(id);
        if (glyph == null)
        {
            return null;
        }

        // Row-major buffer: pixel (row, column) lands at row*size+column. A size of zero gives an
        // empty array, since the loops never run.
        var coverage = new float[size * size];
        // Width of one pixel in glyph units, because the square is two units across; for size 64
        // this is 0.03125.
        var step = 2f / size;
        for (var row = 0; row < size; row++)
        {
            for (var column = 0; column < size; column++)
            {
                // Samples the pixel centre, not its corner. Column 0 of a 64-pixel icon maps to x
                // = 0.5*0.03125 - 1 ≈ -0.984, and rows climb from y near -1 upwards in the same
                // way.
                var point = new V((column + 0.5f) * step - 1f, (row + 0.5f) * step - 1f);
                // Dividing by the step turns the distance into pixels, so the edge ramp is one
                // pixel wide at every icon size.
                var d = glyph(point) / step;
                // Coverage is 1 when the centre is half a pixel or more inside the shape, 0 when
                // it is half a pixel or more outside, and ramps linearly between; a centre exactly
                // on the edge (d = 0) gets 0.5.
                coverage[row * size + column] = Clamp01(0.5f - d);
            }
        }

        return coverage;
    }

    /// <summary>
    /// Maps each id by exact match to its distance function through a method-group conversion; ids
    /// not listed fall to the discard arm and give null. The arms need not be in numeric order,
    /// because a switch on constants matches by value.
    /// </summary>
    private static System.Func<V, float> Glyph(int id) => id switch
    {
        940301 => HardenedSteel,
        940302 => LightHandle,
        940303 => LongBlade,
        940304 => QuickSheath,
        940305 => Flame,
        940306 => Lightning,
        940307 => AcidDrop,
        940316 => DecayBlade,
        940308 => Iaido,
        940317 => WindStep,
        940310 => Harvest,
        940309 => WideArc,
        940318 => Snowflake,
        940319 => Rhythm,
        940311 => Echo,
        940320 => LightningRod,
        940312 => GhostStep,
        940321 => Enso,
        940313 => Whirlwind,
        940322 => ThousandCuts,
        940323 => Issen,
        940324 => Muramasa,
        940325 => HeavyPommel,
        940326 => Whetstone,
        940327 => Gust,
        940328 => Notches,
        940329 => Sageo,
        940332 => Kaeshi,
        940333 => SteelStance,
        940334 => Kaishaku,
        940335 => Focus,
        940336 => Flow,
        940337 => Shockwave,
        940338 => ElementDie,
        940339 => Courage,
        940340 => Instinct,
        940341 => Kaiten,
        940342 => TuningFork,
        940343 => DeathThread,
        940344 => Raijin,
        940345 => Crescent,
        940346 => ChaosStar,
        940347 => Parry,
        _ => null
    };

    /// <summary>
    /// A straight katana lying along +x, reused by most upgrades. Handle from x=0 to handleLen,
    /// a square guard just past it, and a blade of bladeLen ending in a slanted point.
    /// </summary>
    private static float Katana(V l, float handleLen, float bladeLen, float halfWidth)
    {
        // Capsule along the axis with a radius of 80% of the blade's half-width, so the handle
        // reads slightly thinner than the blade.
        var handle = Segment(l, new V(0f, 0f), new V(handleLen, 0f)) - halfWidth * 0.8f;
        // The guard centre sits 0.08 past the handle end and the blade starts another 0.08 beyond
        // it. With HardenedSteel's handleLen 0.4 and bladeLen 1.72, the guard is centred at
        // x=0.48, the blade starts at 0.56 and the tip lies at 2.28.
        var cx = handleLen + 0.08f;
        // Rounded box 0.08 wide and 4.2 half-widths tall, so the guard always stands out past both
        // blade edges.
        var guard = Box(l - new V(cx, 0f), new V(0.04f, halfWidth * 2.1f)) - 0.02f;
        var bx = cx + 0.08f;
        var tip = bx + bladeLen;
        // Five vertices: the top edge runs flat until 0.24 short of the tip, the point sits just
        // below the axis at -0.25*halfWidth, and the lower edge turns up 0.1 short of the tip,
        // giving a slanted, asymmetric point.
        var blade = Polygon(l,
            new V(bx, halfWidth),
            new V(tip - 0.24f, halfWidth),
            new V(tip, -0.25f * halfWidth),
            new V(tip - 0.1f, -halfWidth),
            new V(bx, -halfWidth));
        return Min(Min(handle, guard), blade);
    }

    private static V Rotate(V p, float deg)
    {
        // The angle is negated, so the query point turns by -deg. A shape drawn along +x therefore
        // appears turned by +deg counterclockwise; Frame(p, origin, 90) sends a point straight
        // above origin to local (1, 0).
        var r = -deg * MathF.PI / 180f;
        var c = MathF.Cos(r);
        var s = MathF.Sin(r);
        return new V(p.x * c - p.y * s, p.x * s + p.y * c);
    }

    /// <summary>Express p in the frame of a katana drawn diagonally from origin.</summary>
    private static V Local(V p, V origin)
    {
        // Local x is the distance along the 45-degree diagonal from origin and local y is the
        // perpendicular offset to its left, the same result as Frame(p, origin, 45). A katana
        // built along +x in this frame runs from the lower left towards the upper right.
        var d = p - origin;
        return new V(Dot(d, Diag), Cross(Diag, d));
    }

    private static float HardenedSteel(V p)
    {
        // From (-0.8, -0.8) the 2.28 units to the tip reach about (0.81, 0.81) along the diagonal,
        // leaving the two stars room in the empty corners on either side of the blade.
        var blade = Katana(Local(p, new V(-0.8f, -0.8f)), 0.4f, 1.72f, 0.13f);
        var big = Star4(p - new V(-0.4f, 0.42f), 0.38f, 0.08f);
        var small = Star4(p - new V(0.48f, -0.46f), 0.22f, 0.055f);
        return Min(blade, Min(big, small));
    }

    private static float LightHandle(V p)
    {
        var l = p - new V(-0.2f, 0f);
        var handle = Box(l - new V(0f, -0.2f), new V(0.2f, 0.56f)) - 0.05f;
        var holes = Inf;
        // Four diamonds 0.26 apart, centred from y=-0.57 to y=0.21 in the shifted frame, all
        // inside the handle box, which spans -0.81 to 0.41 once rounded.
        for (var i = 0; i < 4; i++) holes = Min(holes, Diamond(l - new V(0f, -0.57f + i * 0.26f), 0.12f, 0.095f));
        // Max with the negated holes keeps only the part of the handle outside them, so the
        // diamonds show as openings.
        handle = Max(handle, -holes);
        var pommel = Box(l - new V(0f, -0.85f), new V(0.23f, 0.045f)) - 0.03f;
        var guard = Box(l - new V(0f, 0.48f), new V(0.38f, 0.05f)) - 0.035f;
        var peg = Polygon(l, new V(-0.12f, 0.6f), new V(0.12f, 0.6f), new V(0.12f, 0.82f), new V(0f, 0.98f), new V(-0.12f, 0.86f));
        var body = Min(Min(handle, pommel), Min(guard, peg));

        // Speed marks beside the handle.
        var marks = Min(Segment(p, new V(0.36f, 0.3f), new V(0.84f, 0.3f)),
            Min(Segment(p, new V(0.3f, -0.02f), new V(0.92f, -0.02f)), Segment(p, new V(0.36f, -0.34f), new V(0.78f, -0.34f)))) - 0.06f;
        return Min(body, marks);
    }

    private static float LongBlade(V p)
    {
        // A longer, thinner katana than HardenedSteel: handleLen 0.3 puts the blade from local
        // x=0.46 to 2.54, which from (-0.9, -0.9) reaches about (0.9, 0.9).
        var l = Local(p, new V(-0.9f, -0.9f));
        var blade = Katana(l, 0.3f, 2.08f, 0.095f);
        var marks = Inf;
        for (var i = 0; i < 2; i++)
        {
            // Each pass draws one chevron pointing along the blade, its tip at local x=1.4 and
            // then 1.66, 0.48 below the blade's axis; its two strokes meet at the tip from 0.13 on
            // either side of that line.
            var tip = 1.4f + i * 0.26f;
            marks = Min(marks, Segment(l, new V(tip - 0.2f, -0.48f + 0.13f), new V(tip, -0.48f)));
            marks = Min(marks, Segment(l, new V(tip - 0.2f, -0.48f - 0.13f), new V(tip, -0.48f)));
        }

        // The chevrons are built as zero-width segments and thickened once here by 0.065.
        return Min(blade, marks - 0.065f);
    }

    private static float QuickSheath(V p)
    {
        // Hilt and short guard.
        var l = p - new V(-0.9f, -0.56f);
        // The hilt and blade here are drawn directly in a shifted frame rather than with Katana,
        // so the blade is a capsule that rises 0.06 over its length.
        var handle = Segment(l, new V(0.04f, 0f), new V(0.36f, 0f)) - 0.09f;
        var guard = Box(l - new V(0.46f, 0f), new V(0.04f, 0.2f)) - 0.02f;
        var blade = Segment(l, new V(0.62f, 0f), new V(1.66f, 0.06f)) - 0.13f;
        var katana = Min(Min(handle, guard), blade);

        // A clock: a ring and its hands.
        var dial = new V(0.12f, 0.36f);
        var dist = Length(p - dial);
        // Abs(distance - radius) minus a half-width turns the circle into a ring 0.17 thick around
        // radius 0.44; the same pattern makes the rings elsewhere in these glyphs.
        var ring = Abs(dist - 0.44f) - 0.085f;
        var hands = Min(Segment(p, dial, dial + new V(0f, 0.27f)),
            Segment(p, dial, dial + new V(0.2f, -0.06f))) - 0.06f;
        // Union of the ring, both hands and a filled hub of radius 0.09 at the dial centre.
        var clock = Min(ring, Min(hands, dist - 0.09f));

        // Two speed lines.
        var sheet = Min(Segment(p, new V(-0.86f, 0.5f), new V(-0.5f, 0.5f)),
            Segment(p, new V(-0.8f, 0.22f), new V(-0.48f, 0.22f))) - 0.05f;
        return Min(Min(katana, clock), sheet);
    }

    /// <summary>
    /// A tongue running from b to tip with half-width halfWidth, its centre line bent sideways by bend.
    /// </summary>
    private static float Tongue(V p, V b, V tip, float halfWidth, float bend)
    {
        // Builds a frame with its origin at b and its axis towards tip; leng is the tongue length.
        // b and tip must differ, or the division yields non-finite values.
        var u = tip - b;
        var leng = Length(u);
        var axis = u * (1f / leng);
        var d = p - b;
        var along = Dot(d, axis);
        // Side is the offset to the right of the axis: the cross product is positive to the left
        // and is negated.
        var side = Cross(axis, d) * -1f;
        // Bending shifts the centre line sideways by bend*along²/leng, which is zero at b and
        // bend*leng at the tip; a positive bend curves the tongue to its right.
        side -= bend * along * along / leng;
        // The tongue is the overlap of two circles of radius arc whose centres sit sag to either
        // side of the axis. Each circle reaches halfWidth past the axis at b, and both meet the
        // axis at along = leng, because arc² - sag² = halfWidth*(2*sag + halfWidth) = leng². For
        // the main flame tongue, leng ≈ 1.361 and halfWidth 0.5 give sag ≈ 1.601 and arc ≈ 2.101.
        var sag = (leng * leng / halfWidth - halfWidth) * 0.5f;
        var arc = sag + halfWidth;
        // Max intersects the two circles, and -along trims everything behind b so only the half
        // running from b to the tip remains.
        return Max(Max(Length(new V(side - sag, along)) - arc, Length(new V(side + sag, along)) - arc), -along);
    }

    /// <summary>A flame: a core with three tongues and a hollowed centre.</summary>
    private static float Flame(V p)
    {
        var core = new V(0f, -0.42f);
        // The core disc of radius 0.5 sits at the same base point the main tongue starts from.
        var flame = Length(p - core) - 0.5f;
        var tongue = Tongue(p, core, new V(0.04f, 0.94f), 0.5f, -0.22f);
        var left = Tongue(p, new V(-0.24f, -0.42f), new V(-0.7f, 0.32f), 0.27f, 0.25f);
        var right = Tongue(p, new V(0.26f, -0.46f), new V(0.68f, 0.14f), 0.23f, -0.25f);
        // SMin with radius 0.06 blends the core into the tongues, while the tongues join each
        // other with a plain Min.
        var body = SMin(flame, Min(tongue, Min(left, right)), 0.06f);

        // A taller, narrower drop (tip 2.3 radii up) punched out of the body gives the hollow
        // centre.
        var hollow = Drop(p, new V(0f, -0.52f), 0.2f, 2.3f);
        return Max(body, -hollow);
    }

    /// <summary>A lightning bolt.</summary>
    private static float Lightning(V p)
    {
        return Polygon(p,
            new V(0.20f, 0.95f), new V(-0.52f, -0.08f), new V(-0.06f, -0.08f),
            new V(-0.24f, -0.95f), new V(0.54f, 0.14f), new V(0.06f, 0.14f)) - 0.025f;
    }

    /// <summary>
    /// A drop: a circle of radius r at c joined with a point that sits tipHeight*r above it.
    /// </summary>
    private static float Drop(V p, V c, float r, float tipHeight = 2f)
    {
        var body = Length(p - c) - r;
        // The tail quad touches the circle where lines from the tip are tangent to it, at height
        // r/tipHeight, so the outline has no kink. With tipHeight 2, s = 0.5 and cs ≈ 0.866:
        // tangent points at (±0.866r, 0.5r) and the tip 2r above the centre.
        var s = 1f / tipHeight;
        // tipHeight below 1 makes this square root negative and the result NaN; at exactly 1 the
        // tangent points meet at the tip.
        var cs = MathF.Sqrt(1f - s * s);
        // Using c itself as the fourth vertex makes the quad cover the whole wedge down to the
        // centre, overlapping the disc.
        var tail = Polygon(p, c + new V(-r * cs, r * s), c + new V(0f, r * tipHeight), c + new V(r * cs, r * s), c);
        return Min(body, tail);
    }

    /// <summary>A large drop with bubbles cut out, and a small drop beside it.</summary>
    private static float AcidDrop(V p)
    {
        var flask = Drop(p, new V(-0.1f, -0.3f), 0.58f, 2f);
        var bubbles = Min(Length(p - new V(0.1f, -0.44f)) - 0.15f,
            Min(Length(p - new V(-0.26f, -0.14f)) - 0.09f, Length(p - new V(-0.16f, -0.62f)) - 0.07f));
        // Each bubble lies wholly inside the drop's disc, so Max with their negation leaves closed
        // holes.
        var liquid = Max(flask, -bubbles);

        // A small drop plus a separate dot 0.44 below its centre, to the right of the large drop.
        var cork = Min(Drop(p, new V(0.68f, 0.14f), 0.13f, 2f), Length(p - new V(0.68f, -0.3f)) - 0.075f);
        return Min(liquid, cork);
    }

    /// <summary>A sheathed katana with a cord below and two lines above.</summary>
    private static float Iaido(V p)
    {
        // The sheath group is drawn 0.12 above centre, while the bar and lines further down use
        // plain coordinates.
        var c = p - new V(0f, 0.12f);

        // Hilt, guard and scabbard.
        var mouth = Segment(c, new V(-0.92f, 0f), new V(-0.58f, 0f)) - 0.085f;
        var throat = Box(c - new V(-0.48f, 0f), new V(0.04f, 0.2f)) - 0.02f;
        // Straight from x=-0.4 to 0.62, then sloping to a point at x=0.96 just below the centre
        // line.
        var body = Polygon(c,
            new V(-0.4f, 0.1f), new V(0.62f, 0.1f), new V(0.96f, -0.03f), new V(0.76f, -0.1f), new V(-0.4f, -0.1f));
        var sheath = Min(Min(mouth, throat), body);

        // A second bar and its stop below.
        var wrap = Segment(p, new V(-0.5f, -0.46f), new V(0.42f, -0.46f)) - 0.12f;
        var cord = Box(p - new V(-0.6f, -0.46f), new V(0.04f, 0.15f)) - 0.02f;

        // Two staggered lines in the upper half, thickened together by 0.05.
        var kamon = Min(Segment(p, new V(-0.88f, 0.52f), new V(-0.2f, 0.52f)),
            Segment(p, new V(-0.62f, 0.76f), new V(0.38f, 0.76f))) - 0.05f;
        return Min(Min(sheath, Min(wrap, cord)), kamon);
    }

    /// <summary>A wide arc with a swish on either end.</summary>
    private static float WideArc(V p)
    {
        var outer = Length(p - new V(0f, -0.62f)) - 1.12f;
        var inner = Length(p - new V(0f, -0.92f)) - 1.12f;
        // Keeps what is inside the outer circle, outside the inner one and above y=-0.2. Both
        // circles have radius 1.12 but the inner one sits 0.3 lower, so the band is 0.3 thick at
        // the top and thins towards the sides.
        var arc = Max(Max(outer, -inner), -(p.y + 0.2f));
        var swish = Inf;
        // s takes only -1 and 1, mirroring one triangle to make both swishes.
        for (var s = -1; s <= 1; s += 2)
        {
            swish = Min(swish, Polygon(p, new V(s * 0.58f, -0.16f), new V(s * 0.96f, -0.6f), new V(s * 1f, -0.08f)));
        }

        // The 0.04 smooth union rounds the corners where the swishes meet the arc.
        return SMin(arc, swish, 0.04f);
    }

    /// <summary>Two concentric strokes spreading from the lower left corner.</summary>
    private static float Echo(V p)
    {
        var center = new V(-0.62f, -0.62f);
        // Both strokes share the corner centre; the outer one is bolder and overshoots the quarter
        // turn by 8 degrees at each end.
        var outer = ArcStroke(p, center, 1.22f, -8f, 98f, 0.13f);
        var inner = ArcStroke(p, center, 0.78f, 0f, 90f, 0.08f);
        return Min(outer, inner);
    }

    /// <summary>A ghost with a scalloped hem and hollow eyes, trailing speed lines.</summary>
    private static float GhostStep(V p)
    {
        var l = p - new V(0.22f, 0f);
        var head = Length(l - new V(0f, 0.22f)) - 0.5f;
        // The box spans y=-0.62 to 0.22 across the head's full width, so its top edge meets the
        // circle at its widest line.
        var skirt = Box(l - new V(0f, -0.2f), new V(0.5f, 0.42f));
        var ghost = Min(head, skirt);
        var scallops = Inf;
        // Three circles centred at y=-0.66, just below the skirt's bottom edge at -0.62, bite the
        // scalloped hem.
        for (var i = 0; i < 3; i++) scallops = Min(scallops, Length(l - new V(-0.33f + i * 0.33f, -0.66f)) - 0.13f);
        ghost = Max(ghost, -scallops);
        // Ellipses 0.085 wide and 0.12 tall cut the eye holes.
        var eyes = Min(Ellipse(l - new V(-0.17f, 0.2f), new V(0.085f, 0.12f)), Ellipse(l - new V(0.15f, 0.2f), new V(0.085f, 0.12f)));
        ghost = Max(ghost, -eyes);

        var trail = Min(Segment(p, new V(-0.95f, 0.3f), new V(-0.45f, 0.3f)),
            Min(Segment(p, new V(-0.85f, -0.02f), new V(-0.4f, -0.02f)), Segment(p, new V(-0.95f, -0.34f), new V(-0.45f, -0.34f)))) - 0.055f;
        return Min(ghost, trail);
    }

    /// <summary>An Archimedean spiral of four and a half turns that thickens outward, with a dot at its end.</summary>
    private static float Whirlwind(V p)
    {
        // growth makes the spiral radius 0.06 + growth*theta reach 0.86 at maxAngle, which is four
        // and a half turns (4.5π); the end dot at radius 0.86 therefore sits on the spiral's last
        // point.
        var growth = 0.056588426f;
        var maxAngle = 14.137167f;
        var radius = Length(p);
        // Atan2 gives (-π, π]; shifting into [0, 2π) lets each later turn add exactly 2π.
        var angle = MathF.Atan2(p.y, p.x);
        if (angle < 0f)
        {
            angle += 2f * MathF.PI;
        }

        var spiral = Inf;
        // A point can lie near several coils, so its angle plus whole turns is tested against each
        // coil's radius and the nearest band wins. An angle past maxAngle ends the loop, since the
        // spiral stops there.
        for (var turn = 0; turn <= 3; turn++)
        {
            var theta = angle + turn * 2f * MathF.PI;
            if (theta > maxAngle)
            {
                break;
            }

            // Half-width grows linearly from 0.03 at the centre to 0.09 at the end, which thickens
            // the spiral outward.
            var half = 0.03f + 0.06f * (theta / maxAngle);
            // Only the radial gap to the coil is measured, which stays close to the true distance
            // while the spiral grows slowly.
            spiral = Min(spiral, Abs(radius - (0.06f + growth * theta)) - half);
        }

        // cos and sin of 4.5π are 0 and 1, so the dot lies at (0, 0.86), straight above the
        // centre.
        var end = new V(MathF.Cos(maxAngle), MathF.Sin(maxAngle)) * 0.86f;
        spiral = Min(spiral, Length(p - end) - 0.09f);
        // A filled disc of radius 0.1 covers the centre where the spiral begins.
        return Min(spiral, radius - 0.1f);
    }

    /// <summary>A grid of tapered cuts, laid out by the Cuts table.</summary>
    private static float ThousandCuts(V p)
    {
        var cuts = Inf;
        // Steps through the table four values at a time; its 36 values give nine cuts. The table
        // length must stay a multiple of four, or the index reads past its end.
        for (var i = 0; i < Cuts.Length; i += 4)
        {
            var angle = Cuts[i + 2] * MathF.PI / 180f;
            var dir = new V(MathF.Cos(angle), MathF.Sin(angle));
            var center = new V(Cuts[i], Cuts[i + 1]);
            // Each cut is centred on its table point. The first row, centre (-0.58, 0.60) at 40
            // degrees with length 0.5, runs 0.25 either side of that centre.
            var half = Cuts[i + 3] * 0.5f;
            // Width tapers from 0.012 at the ends to 0.075 in the middle.
            cuts = Min(cuts, TaperedSegment(p, center - dir * half, center + dir * half, 0.012f, 0.075f));
        }

        return cuts;
    }

    /// <summary>A pitted katana with rings and spots of decay below it.</summary>
    private static float DecayBlade(V p)
    {
        var l = Local(p, new V(-0.82f, -0.82f));
        var blade = Katana(l, 0.36f, 1.6f, 0.14f);
        var pits = Inf;
        // Four pits 0.3 apart at local x 0.95 to 1.85, their radii growing from 0.055 to 0.115.
        for (var i = 0; i < 4; i++)
        {
            var x = 0.95f + i * 0.3f;
            pits = Min(pits, Length(l - new V(x, -0.16f)) - (0.055f + 0.02f * i));
        }

        pits = Min(pits, Length(l - new V(1.32f, 0.03f)) - 0.035f);
        pits = Min(pits, Length(l - new V(1.72f, 0f)) - 0.04f);
        // The four larger pits are centred at y=-0.16, just past the 0.14 blade edge, so cutting
        // them out bites notches into that edge.
        blade = Max(blade, -pits);

        var spores = Inf;
        // A ring with a dot at its centre, a smaller ring, and two plain dots.
        spores = Min(spores, Abs(Length(p - new V(0.5f, -0.38f)) - 0.17f) - 0.045f);
        spores = Min(spores, Length(p - new V(0.5f, -0.38f)) - 0.05f);
        spores = Min(spores, Abs(Length(p - new V(0.12f, -0.7f)) - 0.12f) - 0.04f);
        spores = Min(spores, Length(p - new V(0.78f, -0.78f)) - 0.075f);
        spores = Min(spores, Length(p - new V(0.86f, -0.1f)) - 0.06f);
        return Min(blade, spores);
    }

    /// <summary>Three wind lines, two curling at their ends and the lowest ending in an arrow.</summary>
    private static float WindStep(V p)
    {
        // Each curl is an Arc whose end meets its line: the upper arc's centre lies 0.22 above the
        // line's right end with radius 0.22, and the middle one 0.2 below with radius 0.2.
        var upper = Min(Segment(p, new V(-0.92f, 0.42f), new V(0.22f, 0.42f)) - 0.065f,
            Arc(p, new V(0.22f, 0.64f), 0.22f, -90f, 180f, 0.065f));
        var middle = Min(Segment(p, new V(-0.62f, 0.02f), new V(0.5f, 0.02f)) - 0.065f,
            Arc(p, new V(0.5f, -0.18f), 0.2f, -180f, 90f, 0.065f));
        var lower = Segment(p, new V(-0.92f, -0.66f), new V(0.5f, -0.66f)) - 0.065f;
        // A triangle 0.46 tall whose point at x=0.96 continues the lowest line.
        var head = Polygon(p, new V(0.42f, -0.43f), new V(0.96f, -0.66f), new V(0.42f, -0.89f));
        return Min(Min(upper, middle), Min(lower, head));
    }

    /// <summary>A scythe with a hexagonal plus badge in the lower right.</summary>
    private static float Harvest(V p)
    {
        var handle = Segment(p, new V(-0.62f, -0.86f), new V(0.2f, 0.78f)) - 0.065f;
        var outer = Length(p - new V(-0.2f, 0.12f)) - 0.74f;
        var inner = Length(p - new V(-0.36f, -0.14f)) - 0.7f;
        // The blade is a crescent between two offset circles, then clipped to y ≥ 0.3 and x ≤
        // 0.22.
        var blade = Max(Max(outer, -inner), Max(-(p.y - 0.3f), p.x - 0.22f));
        var collar = Segment(p, new V(-0.42f, -0.2f), new V(-0.18f, -0.08f)) - 0.05f;

        var badgeCenter = new V(0.56f, -0.52f);
        // r in Hexagon is the inner radius, the distance from the centre to each flat side.
        var badge = Hexagon(p - badgeCenter, 0.34f);
        var offset = p - badgeCenter;
        // A plus sign cut out of the badge.
        var plus = Min(Box(offset, new V(0.19f, 0.055f)), Box(offset, new V(0.055f, 0.19f)));
        badge = Max(badge, -plus);
        // Everything except the badge is first trimmed by a hexagon 0.1 larger than the badge,
        // leaving a clear 0.1 gap around it; the badge is then added back.
        return Min(Max(Min(Min(handle, blade), collar), -Hexagon(p - badgeCenter, 0.44f)), badge);
    }

    /// <summary>A six-armed snowflake with two pairs of branches per arm around a hexagonal core.</summary>
    private static float Snowflake(V p)
    {
        var flake = Inf;
        for (var arm = 0; arm < 6; arm++)
        {
            // Arms start straight up at 90 degrees and step by 60.
            var angle = (90f + 60f * arm) * MathF.PI / 180f;
            var dir = new V(MathF.Cos(angle), MathF.Sin(angle));
            flake = Min(flake, Segment(p, new V(0f, 0f), dir * 0.9f));
            for (var branch = 0; branch < 2; branch++)
            {
                // Inner branches at 0.42 along the arm are 0.3 long; outer ones at 0.66 are 0.2
                // long.
                var at = branch == 0 ? 0.42f : 0.66f;
                var length = branch == 0 ? 0.3f : 0.2f;
                var root = dir * at;
                for (var side = -1; side <= 1; side += 2)
                {
                    // Each pair leans 50 degrees to either side of its arm.
                    var branchAngle = angle + side * 50f * MathF.PI / 180f;
                    flake = Min(flake, Segment(p, root, root + new V(MathF.Cos(branchAngle), MathF.Sin(branchAngle)) * length));
                }
            }
        }

        // All segments are gathered at zero width and thickened once; subtracting after the union
        // equals thickening each one.
        flake -= 0.055f;
        return Min(flake, Hexagon(p, 0.17f));
    }

    /// <summary>Three stacked chevrons, each wider and bolder than the one below.</summary>
    private static float Rhythm(V p)
    {
        var chevrons = Inf;
        for (var i = 0; i < 3; i++)
        {
            // Row i sits at y = -0.6 + 0.5i with half-width 0.05 + 0.025i and reach 0.5 + 0.1i.
            // For i=0 the arms run from (±0.5, -0.72) to the apex (0, -0.3); for i=2 from (±0.7,
            // 0.28) to (0, 0.7), twice as thick.
            var y = -0.6f + i * 0.5f;
            var half = 0.05f + 0.025f * i;
            var spread = 0.5f + 0.1f * i;
            var apex = new V(0f, y + 0.3f);
            chevrons = Min(chevrons, Segment(p, new V(-spread, y - 0.12f), apex) - half);
            chevrons = Min(chevrons, Segment(p, new V(spread, y - 0.12f), apex) - half);
        }

        return chevrons;
    }

    /// <summary>A lightning rod on a base, with zig-zag sparks around its tip.</summary>
    private static float LightningRod(V p)
    {
        var rod = Segment(p, new V(0f, -0.72f), new V(0f, 0.5f)) - 0.07f;
        var point = Polygon(p, new V(-0.1f, 0.46f), new V(0f, 0.9f), new V(0.1f, 0.46f));
        var collar = Box(p - new V(0f, 0.1f), new V(0.17f, 0.04f)) - 0.02f;
        var foot = Box(p - new V(0f, -0.82f), new V(0.4f, 0.05f)) - 0.03f;
        var mast = Min(Min(rod, point), Min(collar, foot));

        var top = new V(0f, 0.62f);
        // Two spark arcs on each side of the tip: inner ones at radius 0.38 with four chords,
        // outer ones at 0.68 with five chords and a larger zig.
        var sparks = Min(ZigArc(p, top, 0.38f, 120f, 200f, 4, 0.06f), ZigArc(p, top, 0.38f, -20f, 60f, 4, 0.06f));
        sparks = Min(sparks, Min(ZigArc(p, top, 0.68f, 135f, 205f, 5, 0.07f), ZigArc(p, top, 0.68f, -25f, 45f, 5, 0.07f)));
        // ZigArc returns a line of zero width, thickened here by 0.045.
        return Min(mast, sparks - 0.045f);
    }

    /// <summary>An enso: a brush circle open over 40 degrees, thinning from its start to its end.</summary>
    private static float Enso(V p)
    {
        var center = new V(0.02f, -0.02f);
        var d = p - center;
        // Measures the angle from the stroke start at 245 degrees, wrapped into [0, 360).
        var angle = MathF.Atan2(d.y, d.x) * 180f / MathF.PI - 245f;
        while (angle < 0f) angle += 360f;
        while (angle >= 360f) angle -= 360f;

        // The first 320 degrees are the stroke; t runs from 0 to 1 along it.
        if (angle <= 320f)
        {
            var t = angle / 320f;
            // Half-width falls from 0.175 at the start to 0.025 at the end, with a three-hump
            // wobble that also fades out.
            var half = 0.15f * (1f - t) + 0.025f + 0.03f * MathF.Sin(t * MathF.PI * 3f) * (1f - t);
            // The radius swells by up to 0.03 at mid-stroke.
            return Abs(Length(d) - (0.68f + 0.03f * MathF.Sin(t * MathF.PI))) - half;
        }

        // In the 40-degree gap the distance is taken to round caps at the two stroke ends; 565
        // degrees is 245 + 320. Cap radii 0.17 and 0.025 sit close to the half-widths at t=0 and
        // t=1.
        var startAngle = 245f * MathF.PI / 180f;
        var endAngle = 565f * MathF.PI / 180f;
        var start = center + new V(MathF.Cos(startAngle), MathF.Sin(startAngle)) * 0.68f;
        var end = center + new V(MathF.Cos(endAngle), MathF.Sin(endAngle)) * 0.68f;
        return Min(Length(p - start) - 0.17f, Length(p - end) - 0.025f);
    }

    /// <summary>A disc cut in two along a thin tapered stroke, the halves slid apart.</summary>
    private static float Issen(V p)
    {
        // The whole figure is built in a frame turned so that the cut appears tilted by 18
        // degrees.
        var r = Rotate(p, 18f);
        var upper = r - new V(0.13f, 0.07f);
        var lower = r - new V(-0.13f, -0.07f);
        // Each half keeps one side of its own centre line, the upper disc y ≥ 0 and the lower y ≤
        // 0. Their centres sit 0.26 apart along the cut and 0.14 across it, so the halves look
        // slid apart.
        var top = Max(Length(upper) - 0.34f, -upper.y);
        var bottom = Max(Length(lower) - 0.34f, lower.y);
        var halves = Min(top, bottom);
        // Zero width at both ends, 0.035 at the middle.
        var cut = TaperedSegment(r, new V(-0.99f, 0f), new V(0.99f, 0f), 0f, 0.035f);
        return Min(halves, cut);
    }

    /// <summary>A katana with an eye cut into its blade, dripping two drops.</summary>
    private static float Muramasa(V p)
    {
        var blade = Katana(Local(p, new V(-0.84f, -0.84f)), 0.38f, 1.72f, 0.15f);
        // The eye frame is centred at (0.12, 0.12) on the blade and turned 45 degrees.
        var l = Rotate(p - new V(0.12f, 0.12f), 45f);
        // A lens from the overlap of two circles of radius 0.27 centred 0.2 above and below, with
        // a pupil of radius 0.06 removed from its middle.
        var eye = Max(Max(Length(l - new V(0f, -0.2f)) - 0.27f, Length(l - new V(0f, 0.2f)) - 0.27f), -(Length(l) - 0.06f));
        // Cutting the eye from the blade leaves a lens-shaped hole with the pupil standing inside
        // it as a dot.
        var cursed = Max(blade, -eye);
        var drips = Min(Drop(p, new V(0.6f, -0.38f), 0.15f, 2f), Drop(p, new V(0.36f, -0.78f), 0.1f, 2f));
        return Min(cursed, drips);
    }

    /// <summary>Express p relative to origin, rotated by deg.</summary>
    private static V Frame(V p, V origin, float deg)
    {
        return Rotate(p - origin, deg);
    }

    /// <summary>A triangular arrow head whose point sits at tip, facing deg.</summary>
    private static float ArrowHead(V p, V tip, float deg, float length, float halfWidth)
    {
        // The tip is the local origin and the base sits length behind it, so the arrow points
        // towards deg.
        return Polygon(Frame(p, tip, deg), new V(0f, 0f), new V(-length, halfWidth), new V(-length, -halfWidth));
    }

    /// <summary>A sine stroke between x0 and x1, measured by sampling the curve near p.x.</summary>
    private static float Wave(V p, float x0, float x1, float y0, float amp, float freq, float phase, float half)
    {
        // Clamping to [x0, x1] keeps the samples on the stroke when p lies beyond its ends, which
        // rounds those ends.
        var x = p.x < x0 ? x0 : (p.x > x1 ? x1 : p.x);
        var best = Inf;
        // Thirteen samples 0.03 apart cover 0.18 either side of x. The clamped centre sample
        // always lies in range, so best is finite whenever x0 ≤ x1; accuracy is that of the
        // nearest sample point.
        for (var i = -6; i <= 6; i++)
        {
            var sampleX = x + i * 0.03f;
            if (sampleX < x0 || sampleX > x1)
            {
                continue;
            }

            var sampleY = y0 + amp * MathF.Sin(freq * sampleX + phase);
            best = Min(best, Length(p - new V(sampleX, sampleY)));
        }

        return best - half;
    }

    /// <summary>A hexagonal pommel on a short hilt, with impact lines behind it.</summary>
    private static float HeavyPommel(V p)
    {
        var origin = new V(-0.34f, -0.34f);
        var l = Local(p, origin);
        // The hexagon is measured in the plain offset turned 15 degrees, not in the diagonal frame
        // the grip uses.
        var pommel = Hexagon(Rotate(p - origin, 15f), 0.3f) - 0.02f;
        var grip = Segment(l, new V(0.25f, 0f), new V(1.05f, 0f)) - 0.11f;
        var holes = Inf;
        // Three diamond holes through the grip, 0.24 apart.
        for (var i = 0; i < 3; i++) holes = Min(holes, Diamond(l - new V(0.45f + i * 0.24f, 0f), 0.08f, 0.065f));
        grip = Max(grip, -holes);
        var guard = Box(l - new V(1.16f, 0f), new V(0.05f, 0.27f)) - 0.02f;
        // A blunt blade stub with no point.
        var stub = Polygon(l, new V(1.26f, 0.1f), new V(1.62f, 0.1f), new V(1.62f, -0.1f), new V(1.26f, -0.1f));
        var body = Min(Min(pommel, grip), Min(guard, stub));

        var impact = Inf;
        // Rays at 190, 225 and 260 degrees from the pommel centre point away from the grip, which
        // runs at 45 degrees; each spans radius 0.43 to 0.6, just outside the pommel.
        foreach (var deg in new[] { 190f, 225f, 260f })
        {
            var angle = deg * MathF.PI / 180f;
            var dir = new V(MathF.Cos(angle), MathF.Sin(angle));
            impact = Min(impact, Segment(p, origin + dir * 0.43f, origin + dir * 0.6f));
        }

        return Min(body, impact - 0.055f);
    }

    /// <summary>
    /// A grooved whetstone beneath a diagonal blade, with sparks.
    /// </summary>
    private static float Whetstone(V p)
    {
        var block = Box(p - new V(-0.05f, -0.66f), new V(0.82f, 0.16f)) - 0.07f;
        // Grooves cut along the block's centre line.
        var grain = Min(
            Segment(p, new V(-0.62f, -0.66f), new V(-0.3f, -0.66f)),
            Segment(p, new V(0.05f, -0.66f), new V(0.55f, -0.66f))) - 0.03f;
        block = Max(block, -grain);

        // The blade frame starts at the upper left and is turned -28 degrees, so the blade
        // descends to the right.
        var stroke = Frame(p, new V(-0.78f, 0.62f), -28f);
        // The same five-point outline as Katana's blade, point included, without handle or guard.
        var bar = Polygon(stroke,
            new V(0f, 0.13f), new V(1.25f, 0.13f), new V(1.6f, -0.02f), new V(1.38f, -0.13f), new V(0f, -0.13f));
        var spark = Min(Star4(p - new V(0.62f, 0.38f), 0.24f, 0.055f),
            Star4(p - new V(0.78f, -0.02f), 0.15f, 0.04f));
        spark = Min(spark, Star4(p - new V(0.32f, 0.66f), 0.13f, 0.035f));
        return Min(Min(block, bar), spark);
    }

    /// <summary>A forward arrow with dashes behind it, above a double-headed span between two tabs.</summary>
    private static float Gust(V p)
    {
        var trailToFront = Segment(p, new V(-0.42f, 0.22f), new V(0.5f, 0.22f)) - 0.085f;
        var front = ArrowHead(p, new V(0.95f, 0.22f), 0f, 0.5f, 0.3f);
        var trail = Min(Segment(p, new V(-0.92f, 0.22f), new V(-0.72f, 0.22f)) - 0.06f,
            Segment(p, new V(-0.62f, 0.22f), new V(-0.52f, 0.22f)) - 0.06f);
        var back = Segment(p, new V(-0.62f, -0.55f), new V(0.62f, -0.55f)) - 0.05f;
        // The span line ends at ±0.62, and each head, 0.26 long with its tip at ±0.82, overlaps
        // that end.
        back = Min(back, Min(ArrowHead(p, new V(-0.82f, -0.55f), 180f, 0.26f, 0.17f), ArrowHead(p, new V(0.82f, -0.55f), 0f, 0.26f, 0.17f)));
        // Unrounded tabs at ±0.92 stand just beyond each head.
        var tabs = Min(
            Box(p - new V(-0.92f, -0.55f), new V(0.04f, 0.2f)),
            Box(p - new V(0.92f, -0.55f), new V(0.04f, 0.2f)));
        return Min(Min(trailToFront, front), Min(trail, Min(back, tabs)));
    }

    /// <summary>A notched blade above three drops and a cross.</summary>
    private static float Notches(V p)
    {
        var whetstone = p - new V(0f, 0.32f);
        // The blade outline sits in a frame shifted 0.32 up.
        var stone = Polygon(whetstone, new V(-0.95f, 0.16f), new V(0.55f, 0.16f), new V(0.97f, -0.02f),
            new V(0.7f, -0.2f), new V(-0.95f, -0.2f));
        var score = Inf;
        for (var i = 0; i < 4; i++)
        {
            // Triangles at x = -0.7, -0.32, 0.06 and 0.44 rise from y=-0.24 to -0.04; the edge is
            // at -0.2, so each bites 0.16 into it.
            var x = -0.7f + i * 0.38f;
            score = Min(score, Polygon(whetstone, new V(x - 0.11f, -0.24f), new V(x + 0.11f, -0.24f), new V(x, -0.04f)));
        }
        stone = Max(stone, -score);

        // Three drops with tip height 2.1.
        var ronin = Min(Drop(p, new V(-0.51f, -0.42f), 0.14f, 2.1f),
            Min(Drop(p, new V(-0.13f, -0.66f), 0.12f, 2.1f), Drop(p, new V(0.25f, -0.4f), 0.13f, 2.1f)));
        // An unrounded plus sign 0.42 across.
        var wheel = Min(Box(p - new V(0.68f, -0.6f), new V(0.21f, 0.06f)),
            Box(p - new V(0.68f, -0.6f), new V(0.06f, 0.21f)));
        return Min(Min(stone, ronin), wheel);
    }

    /// <summary>A cord with a ring at its end, trailing a wave and wind lines.</summary>
    private static float Sageo(V p)
    {
        var swing = new V(0.02f, -0.86f);
        // The cord frame starts at swing and turns 62 degrees.
        var c = Frame(p, swing, 62f);
        var cord = Segment(c, new V(0.1f, 0f), new V(1.62f, 0f)) - 0.13f;
        var fishtail = Box(c - new V(1.62f, 0f), new V(0.05f, 0.17f)) - 0.02f;

        // theta is 62 degrees in radians, so bag lies 1.1 along the cord from swing, at about
        // (0.537, 0.111).
        const float theta = 1.0821042f;
        var bag = swing + new V(MathF.Cos(theta), MathF.Sin(theta)) * 1.1f;
        // A disc of radius 0.25 around bag is cleared from the cord; the ring of radius 0.16 and
        // half-width 0.06 then sits inside, spanning 0.10 to 0.22 with a 0.03 gap.
        var slung = Max(Min(cord, fishtail), -(Length(p - bag) - 0.25f));
        var coal = Abs(Length(p - bag) - 0.16f) - 0.06f;
        // The phase -6*bag.x makes the curve read bag.y + 0.13*sin(6*(x - bag.x)), so it passes
        // through bag.y at bag.x; the stroke stops at bag.x - 0.16, at the ring's radius.
        var trail = Wave(p, -0.9f, bag.x - 0.16f, bag.y, 0.13f, 6f, -6f * bag.x, 0.055f);
        // The spark is placed on that same curve at the wave's left end, x=-0.9.
        var flick = new V(-0.9f, bag.y + 0.13f * MathF.Sin(6f * (-0.9f - bag.x)));
        var spark = Length(p - flick) - 0.11f;
        var wind = Min(Segment(p, new V(-0.88f, -0.4f), new V(-0.42f, -0.4f)),
            Segment(p, new V(-0.72f, -0.68f), new V(-0.3f, -0.68f))) - 0.05f;
        return Min(Min(slung, coal), Min(Min(trail, spark), wind));
    }

    /// <summary>A U-turn: a stroke that bends back on itself into an arrow and a star.</summary>
    private static float Kaeshi(V p)
    {
        var center = new V(-0.46f, 0.1f);
        // The top stroke, the left half-circle and the bottom stroke form the U; the radius 0.42
        // equals the strokes' offset from center, so their ends meet.
        var tipStroke = Segment(p, center + new V(0f, 0.42f), center + new V(1.3f, 0.42f)) - 0.085f;
        // The arc from 90 to 270 degrees is the left half.
        var cup = Arc(p, center, 0.42f, 90f, 270f, 0.085f);
        var bladeStroke = Segment(p, center - new V(0f, 0.42f), center + new V(0.45f, -0.42f)) - 0.085f;
        // The head's base lies 0.42 behind its tip, at x offset 0.44, meeting the stroke that ends
        // at 0.45.
        var bladeTip = ArrowHead(p, center + new V(0.86f, -0.42f), 0f, 0.42f, 0.27f);
        var mark = Star4(p - (center + new V(1.12f, -0.42f)), 0.26f, 0.065f);
        return Min(Min(tipStroke, cup), Min(Min(bladeStroke, bladeTip), mark));
    }

    /// <summary>A hollow shield with an upright katana through it.</summary>
    private static float SteelStance(V p)
    {
        // Outer shield outline; sheath is a smaller copy inside it, and Max with its negation
        // leaves a hollow rim.
        var hull = Polygon(p,
            new V(-0.66f, 0.62f), new V(0f, 0.8f), new V(0.66f, 0.62f), new V(0.62f, 0.02f),
            new V(0.4f, -0.46f), new V(0f, -0.84f), new V(-0.4f, -0.46f), new V(-0.62f, 0.02f));
        var sheath = Polygon(p,
            new V(-0.5f, 0.5f), new V(0f, 0.65f), new V(0.5f, 0.5f), new V(0.47f, 0.05f),
            new V(0.29f, -0.35f), new V(0f, -0.65f), new V(-0.29f, -0.35f), new V(-0.47f, 0.05f));
        var ready = Max(hull, -sheath);
        // Frame turned 90 degrees from (0, -0.98), so the katana stands upright.
        var iaido = Frame(p, new V(0f, -0.98f), 90f);
        var width = 0.11f;
        var steel = Katana(iaido, 0.34f, 1.42f, width);
        // The katana grown by 0.08 is cut from the rim before the katana itself is added, leaving
        // a 0.08 gap where blade and rim cross.
        var guardClear = Katana(iaido, 0.34f, 1.42f, width) - 0.08f;
        return Min(Max(ready, -guardClear), steel);
    }

    /// <summary>A katana pointing down onto an outlined bar, with two small marks.</summary>
    private static float Kaishaku(V p)
    {
        var center = new V(0f, -0.62f);
        var path = Abs(Box(p - center, new V(0.84f, 0.17f)) - 0.03f) - 0.045f;
        // A filled bar inside the left part of the outline.
        var delayedCut = Box(p - new V(-0.56f, -0.62f), new V(0.22f, 0.09f));
        var wake = Min(path, delayedCut);

        // Turned -122 degrees from the upper right, so the katana points down and left towards the
        // bar.
        var blade = Frame(p, new V(0.78f, 0.95f), -122f);
        var steel = Katana(blade, 0.32f, 1.05f, 0.12f);
        // As in SteelStance, a 0.08 clearance around the katana is cut from the bar.
        var clear = Katana(blade, 0.32f, 1.05f, 0.12f) - 0.08f;
        var planted = Max(wake, -clear);
        var marks = Min(Segment(p, new V(-0.3f, -0.18f), new V(-0.12f, -0.36f)),
            Segment(p, new V(-0.62f, -0.2f), new V(-0.48f, -0.38f))) - 0.045f;
        return Min(Min(planted, steel), marks);
    }

    /// <summary>A crescent slash with speed lines behind it.</summary>
    private static float Crescent(V p)
    {
        // Both strokes share a centre at the left; the outer one is longer and bolder, and both
        // peak at 60% of their sweep.
        var outer = SlashStroke(p, new V(-0.52f, -0.02f), 1.12f, -56f, 58f, 0.13f, 0.6f);
        var inner = SlashStroke(p, new V(-0.52f, -0.02f), 0.86f, -40f, 44f, 0.05f, 0.6f);
        var dash = Min(
            Segment(p, new V(-0.96f, 0.36f), new V(-0.06f, 0.36f)),
            Min(Segment(p, new V(-0.8f, 0f), new V(0.08f, 0f)), Segment(p, new V(-0.96f, -0.36f), new V(-0.06f, -0.36f)))) - 0.05f;
        // Dashes are trimmed back 0.06 beyond the inner stroke's edge, so they stop short of it.
        dash = Max(dash, -(inner - 0.06f));
        return Min(Min(outer, inner), dash);
    }

    /// <summary>An arc between a0 and a1 whose half-width rises to maxHalf at the fraction peak and falls to zero at both ends.</summary>
    private static float SlashStroke(V p, V c, float r, float a0, float a1, float maxHalf, float peak)
    {
        var d = p - c;
        // t is the fraction of the way from a0 to a1, using the raw atan2 angle with no wrapping,
        // so only spans lying within -180 to 180 degrees are covered.
        var t = (MathF.Atan2(d.y, d.x) * 180f / MathF.PI - a0) / (a1 - a0);
        if (t < 0f || t > 1f)
        {
            var e0 = a0 * MathF.PI / 180f;
            var e1 = a1 * MathF.PI / 180f;
            // Beyond the span the ends have zero width, so the distance is to the two end points
            // alone.
            return Min(Length(d - new V(MathF.Cos(e0), MathF.Sin(e0)) * r),
                Length(d - new V(MathF.Cos(e1), MathF.Sin(e1)) * r));
        }

        // rise climbs from 0 to 1 up to peak and falls back to 0 at t=1. With peak 0.6, t=0.3 and
        // t=0.8 both give rise 0.5 and half-width maxHalf*sin(45°) ≈ 0.71*maxHalf.
        var rise = t < peak ? t / peak : (1f - t) / (1f - peak);
        var half = maxHalf * MathF.Sin(rise * MathF.PI * 0.5f);
        return Abs(Length(d) - r) - half;
    }

    /// <summary>A hexagon ring with a dot, circled by an open arc ending in an arrow.</summary>
    private static float Focus(V p)
    {
        // A hexagon ring 0.13 thick around a dot.
        var stored = Min(Abs(Hexagon(p, 0.3f)) - 0.065f, Length(p) - 0.11f);
        // Arc from 120 to 410 degrees, a 290-degree sweep that leaves a gap from 50 to 120.
        var aura = Arc(p, new V(0f, 0f), 0.72f, 120f, 410f, 0.08f);
        var angle = 410f * MathF.PI / 180f;
        var gap = new V(MathF.Cos(angle), MathF.Sin(angle)) * 0.72f;
        var tangent = new V(-MathF.Sin(angle), MathF.Cos(angle));
        // The tangent at 50 degrees points counterclockwise, along 140 degrees, which is 500 taken
        // modulo 360; the tip sits 0.26 along it, so the head carries the arc's end into the gap.
        var touch = ArrowHead(p, gap + tangent * 0.26f, 500f, 0.4f, 0.24f);
        return Min(stored, Min(aura, touch));
    }

    /// <summary>Three flowing wave lines, the middle one ending in an arrow.</summary>
    private static float Flow(V p)
    {
        var upper = Wave(p, -0.9f, 0.6f, 0.48f, 0.12f, 5.2f, 0.4f, 0.065f);
        var middle = Wave(p, -0.9f, 0.45f, 0f, 0.12f, 5.2f, 1.4f, 0.075f);
        var lower = Wave(p, -0.9f, 0.6f, -0.48f, 0.12f, 5.2f, 0.4f, 0.065f);
        // The middle wave's height at its end x=0.45, so the arrow tip is level with where that
        // line stops.
        var launch = 0.12f * MathF.Sin(5.2f * 0.45f + 1.4f);
        var arrow = ArrowHead(p, new V(0.95f, launch), 0f, 0.42f, 0.25f);
        return Min(Min(upper, middle), Min(lower, arrow));
    }

    /// <summary>
    /// An impact on the ground line with three expanding half-rings above it and two debris dots.
    /// </summary>
    private static float Shockwave(V p)
    {
        var floor = new V(0f, -0.56f);
        var half = Segment(p, new V(-0.95f, -0.72f), new V(0.95f, -0.72f)) - 0.055f;
        var cut = -(p.y - floor.y); // keeps only what lies above the impact line
        // A half-disc of radius 0.2 standing on the line y=-0.56.
        var impact = Max(Length(p - floor) - 0.2f, cut);
        var waves = Inf;
        var radii = new[] { 0.42f, 0.66f, 0.9f };
        var widths = new[] { 0.075f, 0.065f, 0.055f };
        for (var i = 0; i < 3; i++)
        {
            // Each ring is clipped by the same cut, keeping only its upper half; radii 0.42, 0.66
            // and 0.9 thin from 0.075 to 0.055 as they spread.
            waves = Min(waves, Max(Abs(Length(p - floor) - radii[i]) - widths[i], cut));
        }

        var split = Min(Length(p - new V(-0.36f, 0.5f)) - 0.065f,
            Length(p - new V(0.42f, 0.56f)) - 0.07f);
        return Min(Min(half, impact), Min(waves, split));
    }

    /// <summary>A die showing five, tipped off square.</summary>
    private static float ElementDie(V p)
    {
        // Frame centred just below the origin and turned 15 degrees; the pips use it too, so they
        // turn with the die.
        var b = Rotate(p - new V(0f, -0.02f), 15f);
        // A square of half-side 0.6 grown by 0.16, so the corners round with radius 0.16 and each
        // side lies 0.76 from the centre.
        var die = Box(b, new V(0.6f, 0.6f)) - 0.16f;
        var pips = Length(b) - 0.13f;
        pips = Min(pips, Length(b - new V(-0.38f, 0.38f)) - 0.13f);
        pips = Min(pips, Length(b - new V(0.38f, -0.38f)) - 0.13f);
        pips = Min(pips, Length(b - new V(0.38f, 0.38f)) - 0.13f);
        pips = Min(pips, Length(b - new V(-0.38f, -0.38f)) - 0.13f);
        // Pips are holes through the die.
        return Max(die, -pips);
    }

    /// <summary>Five rising bars beneath an upward arrow.</summary>
    private static float Courage(V p)
    {
        var pips = Inf;
        for (int i = 0; i < 5; i++)
        {
            // Bars 0.38 apart from x=-0.76 to 0.76.
            var x = -0.76f + i * 0.38f;
            var height = 0.2f + 0.17f * i; // the bars rise from left to right
            // Centre height -0.86 + height with half-height height puts every bar's bottom at
            // y=-0.86; the first bar reaches -0.46 and the fifth 0.90.
            pips = Min(pips, Box(p - new V(x, -0.86f + height), new V(0.11f, height)) - 0.03f);
        }

        var foot = Segment(p, new V(-0.78f, -0.02f), new V(-0.12f, 0.6f)) - 0.065f;
        // The head faces 43 degrees, close to the stroke's own direction from (-0.78, -0.02) to
        // (-0.12, 0.6), so it caps that stroke.
        var strike = ArrowHead(p, new V(0.02f, 0.73f), 43f, 0.36f, 0.22f);
        return Min(pips, Min(foot, strike));
    }

    /// <summary>A crosshair: a ring, four spokes and a centre dot.</summary>
    private static float Instinct(V p)
    {
        var ring = Abs(Length(p) - 0.56f) - 0.075f;
        // Spokes start at 0.3, inside the ring, and run out to 0.95, past it.
        var codes = Min(
            Min(Segment(p, new V(0f, 0.3f), new V(0f, 0.95f)), Segment(p, new V(0f, -0.3f), new V(0f, -0.95f))),
            Min(Segment(p, new V(0.3f, 0f), new V(0.95f, 0f)), Segment(p, new V(-0.3f, 0f), new V(-0.95f, 0f)))) - 0.065f;
        var pupil = Length(p) - 0.11f;
        return Min(ring, Min(codes, pupil));
    }

    /// <summary>A diagonal katana with a spark where it is struck, and an upward arrow.</summary>
    private static float Parry(V p)
    {
        var blade = Katana(Local(p, new V(-0.85f, -0.85f)), 0.38f, 1.62f, 0.11f);
        var post = new V(-0.14f, 0.14f);
        var board = Min(Segment(p, new V(-0.95f, 0.14f), new V(-0.46f, 0.14f)) - 0.05f, Length(p - new V(-0.4f, 0.14f)) - 0.1f);
        var spark = Segment(p, new V(-0.92f, 0.36f), new V(-0.66f, 0.36f)) - 0.035f;
        var flare = Star4(p - post, 0.3f, 0.07f);
        // The stem rises from the flare's upper point; the head is 0.3 long with its tip at 0.97,
        // so its base at 0.67 overlaps the stem's end at 0.7.
        var stem = Segment(p, post + new V(0f, 0.3f), new V(-0.14f, 0.7f)) - 0.06f;
        var tip = ArrowHead(p, new V(-0.14f, 0.97f), 90f, 0.3f, 0.2f);
        return Min(Min(blade, Min(board, spark)), Min(flare, Min(stem, tip)));
    }

    /// <summary>A sweeping open ring around a short forward arrow.</summary>
    private static float Kaiten(V p)
    {
        // Stroke from -60 to 250 degrees, a 310-degree sweep open at the lower right.
        var counter = ArcStroke(p, new V(0f, 0f), 0.74f, -60f, 250f, 0.15f);
        var stem = Segment(p, new V(-0.42f, -0.1f), new V(0.08f, -0.1f)) - 0.07f;
        var head = ArrowHead(p, new V(0.36f, -0.1f), 0f, 0.32f, 0.2f);
        return Min(counter, Min(stem, head));
    }

    /// <summary>A tuning fork with two pairs of sound arcs around its prongs.</summary>
    private static float TuningFork(V p)
    {
        var base_ = new V(0f, -0.08f);
        var tines = Min(Segment(p, new V(-0.24f, -0.08f), new V(-0.24f, 0.82f)),
            Segment(p, new V(0.24f, -0.08f), new V(0.24f, 0.82f))) - 0.075f;
        // A half-ring of radius 0.24 below base_ joins the bottoms of the two tines at x=±0.24.
        var curve = Max(Abs(Length(p - base_) - 0.24f) - 0.075f, p.y - base_.y);
        var stem = Segment(p, new V(0f, -0.3f), new V(0f, -0.92f)) - 0.09f;
        var bloom = new V(0f, 0.38f);
        // Arcs centred between the tines, 60 degrees wide on each side at radius 0.56, then a
        // second pair at radius 0.82 over 56 degrees.
        var petals = Min(Arc(p, bloom, 0.56f, 150f, 210f, 0.055f), Arc(p, bloom, 0.56f, -30f, 30f, 0.055f));
        petals = Min(petals, Min(Arc(p, bloom, 0.82f, 152f, 208f, 0.055f), Arc(p, bloom, 0.82f, -28f, 28f, 0.055f)));
        return Min(Min(tines, curve), Min(stem, petals));
    }

    /// <summary>A skull with a wavy thread below it and a star.</summary>
    private static float DeathThread(V p)
    {
        var center = new V(-0.36f, 0.3f);
        // Every skull part is placed relative to center.
        var head = Length(p - center - new V(0f, 0.08f)) - 0.46f;
        var chin = Box(p - center - new V(0f, -0.34f), new V(0.24f, 0.14f)) - 0.05f;
        var mask = Min(head, chin);

        var eyes = Min(Length(p - center - new V(-0.18f, 0.02f)) - 0.13f, Length(p - center - new V(0.18f, 0.02f)) - 0.13f);
        var nose = Polygon(p - center, new V(-0.06f, -0.2f), new V(0.06f, -0.2f), new V(0f, -0.1f));
        var teeth = Min(Box(p - center - new V(-0.09f, -0.38f), new V(0.025f, 0.09f)),
            Box(p - center - new V(0.09f, -0.38f), new V(0.025f, 0.09f)));
        // Eyes, nose and teeth are holes cut through the mask.
        mask = Max(mask, -Min(Min(eyes, nose), teeth));

        // The thread is a wave from 0 to 0.6 along a frame turned -32 degrees from (-0.02, -0.2),
        // so it runs down to the right.
        var thread = Wave(Frame(p, new V(-0.02f, -0.2f), -32f), 0f, 0.6f, 0f, 0.08f, 10.5f, 0f, 0.05f);
        var tally = Star4(p - new V(0.64f, -0.64f), 0.3f, 0.075f);
        return Min(mask, Min(thread, tally));
    }

    /// <summary>A storm cloud with a lightning bolt striking out of it.</summary>
    private static float Raijin(V p)
    {
        // The cloud is three circles bridged by an unrounded box.
        var rest = Min(Min(Length(p - new V(-0.42f, 0.42f)) - 0.27f, Length(p - new V(0.02f, 0.58f)) - 0.36f),
            Min(Length(p - new V(0.44f, 0.4f)) - 0.27f, Box(p - new V(0f, 0.3f), new V(0.42f, 0.13f))));
        var bolt = Polygon(p, new V(0.1f, 0.24f), new V(-0.3f, -0.3f), new V(-0.02f, -0.3f),
            new V(-0.2f, -0.96f), new V(0.36f, -0.16f), new V(0.08f, -0.16f), new V(0.32f, 0.24f));
        // The bolt grown by 0.08 is cut from the cloud, leaving a gap wherever the bolt crosses
        // it.
        rest = Max(rest, -(bolt - 0.08f));
        var feet = Min(Segment(p, new V(-0.66f, -0.5f), new V(-0.44f, -0.62f)),
            Segment(p, new V(0.5f, -0.58f), new V(0.72f, -0.46f))) - 0.05f;
        return Min(Min(rest, bolt), feet);
    }

    /// <summary>An eight-pointed star of arrows around a hub.</summary>
    private static float ChaosStar(V p)
    {
        const int n = 8;
        var hub = Length(p) - 0.2f;
        var arms = Inf;
        for (int i = 0; i < n; i++)
        {
            // Arms every 45 degrees.
            var deg = i * (360f / n);
            var angle = deg * MathF.PI / 180f;
            var axis = new V(MathF.Cos(angle), MathF.Sin(angle));
            arms = Min(arms, Segment(p, axis * 0.12f, axis * 0.66f) - 0.06f);
            // The head's tip at 0.96 puts its base at 0.62, inside the shaft that ends at 0.66, so
            // the two merge.
            arms = Min(arms, ArrowHead(p, axis * 0.96f, deg, 0.34f, 0.17f));
        }

        return Min(hub, arms);
    }

    // ---------------------------------------------------------------- distance toolkit

    private static float Dot(V a, V b) => a.x * b.x + a.y * b.y;
    /// <summary>
    /// Positive when b lies counterclockwise of a; Local and Tongue read sides from this sign.
    /// </summary>
    private static float Cross(V a, V b) => a.x * b.y - a.y * b.x;
    private static float Length(V a) => MathF.Sqrt(a.x * a.x + a.y * a.y);
    /// <summary>
    /// Min of two distances is the union of their shapes, Max the intersection, and Max(a, -b)
    /// removes b from a.
    /// </summary>
    private static float Min(float a, float b) => a < b ? a : b;
    private static float Max(float a, float b) => a > b ? a : b;
    private static float Abs(float a) => a < 0f ? -a : a;
    private static float Clamp01(float a) => a < 0f ? 0f : (a > 1f ? 1f : a);

    /// <summary>Polynomial smooth minimum: rounds a join over radius k without thickening.</summary>
    private static float SMin(float a, float b, float k)
    {
        // Example: a=0, b=0.02, k=0.06 gives h ≈ 0.667 and a result of about -0.0067, slightly
        // below both, which rounds the crease. When a and b differ by k or more, h is 0 or 1 and
        // the result equals the plain minimum.
        var h = Clamp01(0.5f + 0.5f * (b - a) / k);
        return b + (a - b) * h - k * h * (1f - h);
    }

    private static float Segment(V p, V a, V b)
    {
        var ap = p - a;
        var ab = b - a;
        // h is p's projection onto the segment as a fraction of its length, clamped so points
        // beyond an end measure to that end point; a and b must differ or the ratio is 0/0.
        var h = Clamp01(Dot(ap, ab) / Dot(ab, ab));
        return Length(ap - ab * h);
    }

    /// <summary>A segment whose half-width peaks at rMid in the middle and falls to rEnd at both ends, for hand-strokes.</summary>
    private static float TaperedSegment(V p, V a, V b, float rEnd, float rMid)
    {
        var ap = p - a;
        var ab = b - a;
        var h = Clamp01(Dot(ap, ab) / Dot(ab, ab));
        // Half-width follows a sine along the segment: rEnd at h=0 and h=1, rMid at h=0.5.
        return Length(ap - ab * h) - (rEnd + (rMid - rEnd) * MathF.Sin(h * MathF.PI));
    }

    /// <summary>
    /// Stroke an arc whose width swells towards the middle of the stroke. Beyond the arc, the
    /// distance is taken to its two end points.
    /// </summary>
    private static float ArcStroke(V p, V c, float r, float a0, float a1, float maxHalf)
    {
        var d = p - c;
        var angle = MathF.Atan2(d.y, d.x) * 180f / MathF.PI;
        var span = a1 - a0;
        // s is the angle from a0, wrapped into the 360-degree window centred on the span's middle,
        // so points just outside either end fall outside [0, span] instead of wrapping into it.
        // For Kaiten (a0=-60, span 310) the window is -25 to 335; a point at -90 degrees gives
        // s=-30, wraps to 330, t ≈ 1.06, and is measured to the end points.
        var s = angle - a0;
        while (s < -180f + span * 0.5f) s += 360f;
        while (s > 180f + span * 0.5f) s -= 360f;
        var t = s / span;
        if (t < 0f || t > 1f)
        {
            var e0 = a0 * MathF.PI / 180f;
            var e1 = a1 * MathF.PI / 180f;
            return Min(Length(d - new V(MathF.Cos(e0), MathF.Sin(e0)) * r),
                Length(d - new V(MathF.Cos(e1), MathF.Sin(e1)) * r));
        }

        // Width follows sin(tπ)^0.7, zero at both ends and maxHalf at the middle; the exponent
        // below 1 fattens the stroke away from its ends.
        return Abs(Length(d) - r) - maxHalf * MathF.Pow(MathF.Sin(t * MathF.PI), 0.7f);
    }

    private static float Arc(V p, V c, float r, float a0, float a1, float half)
    {
        var d = p - c;
        var angle = MathF.Atan2(d.y, d.x) * 180f / MathF.PI;
        var mid = (a0 + a1) * 0.5f;
        // rel is the angle from the span's midpoint, wrapped to [-180, 180], so spans crossing 180
        // degrees, such as Focus's 120 to 410, are tested correctly.
        var rel = angle - mid;
        while (rel < -180f) rel += 360f;
        while (rel > 180f) rel -= 360f;
        // Within the span the result is the plain ring distance; beyond it, the rounded ends take
        // over.
        if (Abs(rel) <= (a1 - a0) * 0.5f)
        {
            return Abs(Length(d) - r) - half;
        }

        // Round the open ends.
        var e0 = a0 * MathF.PI / 180f;
        var e1 = a1 * MathF.PI / 180f;
        var p0 = c + new V(MathF.Cos(e0), MathF.Sin(e0)) * r;
        var p1 = c + new V(MathF.Cos(e1), MathF.Sin(e1)) * r;
        // Caps of radius half at both end points; the nearer one gives the distance.
        return Min(Length(p - p0), Length(p - p1)) - half;
    }

    /// <summary>Min distance over an arc drawn as n chords whose radius zig-zags, so the band weaves in and out of its own radius.</summary>
    private static float ZigArc(V p, V c, float r, float a0, float a1, int n, float amp)
    {
        var best = Inf;
        var prev = new V();
        for (int i = 0; i <= n; i++)
        {
            var a = (a0 + (a1 - a0) * i / n) * MathF.PI / 180f;
            // Both ends sit exactly at r, odd interior vertices at r+amp and even ones at r-amp.
            // For n=4 the radii run r, r+amp, r-amp, r+amp, r.
            var rr = r + ((i & 1) == 0 ? -amp : amp) * (i == 0 || i == n ? 0f : 1f);
            var q = c + new V(MathF.Cos(a), MathF.Sin(a)) * rr;
            // prev is only read after the first vertex has set it.
            if (i > 0) best = Min(best, Segment(p, prev, q));
            prev = q;
        }

        // A zero-width polyline; callers thicken it.
        return best;
    }

    private static float Hexagon(V p, float r)
    {
        // kx and ky are -cos 30° and sin 30°, the normal of the slanted edge; kz is 1/√3, the
        // ratio of half an edge to the inner radius.
        var kx = -0.8660254f;
        var ky = 0.5f;
        var kz = 0.57735026f;
        var px = Abs(p.x);
        var py = Abs(p.y);
        // After folding into the first quadrant, points beyond the slanted edge's line are
        // reflected across it, so every point ends up measured against the top flat edge.
        var d2 = 2f * Min(kx * px + ky * py, 0f);
        px -= d2 * kx;
        py -= d2 * ky;
        py -= r;
        // Clamps to that edge's extent of ±r/√3, so points past its end measure to a corner.
        var clamped = px < -kz * r ? -kz * r : (px > kz * r ? kz * r : px);
        px -= clamped;
        // The sign comes from which side of the top edge's line the point lies on.
        return Length(new V(px, py)) * (py < 0f ? -1f : 1f);
    }

    private static float Box(V p, V half)
    {
        var dx = Abs(p.x) - half.x;
        var dy = Abs(p.y) - half.y;
        var ux = Max(dx, 0f);
        var uy = Max(dy, 0f);
        // Outside, the length of the positive overshoots; inside, the larger (least negative)
        // overshoot. With half (0.5, 0.5), p=(0.8, 0.9) gives 0.5 and p=(0.1, 0.2) gives -0.3.
        // Subtracting a constant from the result rounds the corners.
        return MathF.Sqrt(ux * ux + uy * uy) + Min(Max(dx, dy), 0f);
    }

    private static float Ellipse(V p, V r)
    {
        // Scales the ellipse to a unit circle and rescales by the smaller radius: exact when both
        // radii match, an approximation otherwise.
        return (Length(new V(p.x / r.x, p.y / r.y)) - 1f) * Min(r.x, r.y);
    }

    private static float Diamond(V p, float hx, float hy)
    {
        // Rhombus with half-extents hx and hy, vertices listed in order round the outline.
        return Polygon(p, new V(0f, hy), new V(hx, 0f), new V(0f, -hy), new V(-hx, 0f));
    }

    private static float Star4(V p, float r, float inner)
    {
        // Eight vertices alternating between points at distance r on the axes and notches at
        // (±inner, ±inner).
        return Polygon(p,
            new V(0f, r), new V(inner, inner), new V(r, 0f), new V(inner, -inner),
            new V(0f, -r), new V(-inner, -inner), new V(-r, 0f), new V(-inner, inner));
    }

    /// <summary>
    /// Signed distance to a closed polygon (Inigo Quilez's winding-number form).
    /// Positive outside, negative inside.
    /// </summary>
    private static float Polygon(V p, params V[] v)
    {
        // Tracks squared distances so only one square root is taken at the end; starting from the
        // first vertex needs at least one vertex.
        var d = Dot(p - v[0], p - v[0]);
        var s = 1f;
        // j trails i by one and starts at the last vertex, so the closing edge is included.
        for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
        {
            var e = v[j] - v[i];
            var w = p - v[i];
            var b = w - e * Clamp01(Dot(w, e) / Dot(e, e));
            d = Min(d, Dot(b, b));
            var c1 = p.y >= v[i].y;
            var c2 = p.y < v[j].y;
            var c3 = e.x * w.y > e.y * w.x;
            // The three tests detect an edge crossing the horizontal line through p on one side of
            // it; each crossing flips s, so an odd count leaves p inside with s=-1.
            if ((c1 && c2 && c3) || (!c1 && !c2 && !c3)) s = -s;
        }

        return s * MathF.Sqrt(d);
    }

    /// <summary>
    /// Unit vector at 45 degrees, each component 1/√2, the axis of Local's frame.
    /// </summary>
    private static readonly V Diag = new V(0.70710677f, 0.70710677f);

    /// <summary>Cuts as rows of centre x, centre y, angle in degrees and length.</summary>
    private static readonly float[] Cuts = {
        -0.58f, 0.60f, 40f, 0.50f,
        0.02f, 0.66f, 25f, 0.42f,
        0.60f, 0.56f, 50f, 0.50f,
        -0.64f, 0.00f, 20f, 0.42f,
        -0.02f, 0.04f, 45f, 0.62f,
        0.62f, -0.02f, 30f, 0.44f,
        -0.56f, -0.60f, 55f, 0.50f,
        0.04f, -0.62f, 35f, 0.44f,
        0.60f, -0.60f, 45f, 0.50f,
    };

    /// <summary>
    /// Immutable two-float vector with addition, subtraction and scaling by a float on the right;
    /// new V() gives the zero vector.
    /// </summary>
    internal readonly struct V
    {
        public readonly float x, y;
        public V(float x, float y) { this.x = x; this.y = y; }
        public static V operator +(V a, V b) => new V(a.x + b.x, a.y + b.y);
        public static V operator -(V a, V b) => new V(a.x - b.x, a.y - b.y);
        public static V operator *(V a, float s) => new V(a.x * s, a.y * s);
    }
}
