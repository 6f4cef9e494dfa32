/*
 * Builds and places a procedural scabbard made of three parts: a lacquer body, brass fittings with
 * a stop knob, and a cord. The three meshes are generated once on the first Build and kept in
 * static fields, so every instance shares them. Each instance is an inactive root with one
 * MeshRenderer child per part, and callers must Build before calling Place or Hide. Place
 * positions and shows the saya each frame, sliding it along its axis by its weight, and Hide
 * deactivates it. ColoursFor picks the part colours from defaults, plugin settings and skin trims.
 * A single flag lets only the first failure of Build or Place be logged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace KatanaMod
{
    /// <summary>
    /// The saya (scabbard) of the blade: a matte lacquer body, brass koiguchi + kojiri
    /// fittings, a small stop knob and a sageo cord. Built hidden under the given parent and
    /// placed each frame from a root pose, sliding along its own axis as its weight rises.
    /// </summary>
    internal static class KatanaSaya
    {
        public const string RootName = "[Katana] saya";
        // Fixed geometry along the saya's local z: koiguchi (mouth) ring, body, kojiri (end cap);
        // the neck tapers from an oval mouth to a smaller tip.
        internal const float MouthZ = 0.083f;
        internal const float EndZ = 0.940f;
        private const float KoiguchiEnd = 0.098f;
        private const float KojiriStart = 0.905f;
        /// <summary>
        /// Radii interpolates between these semi-axes, so the cross-section narrows linearly from
        /// mouth to end cap.
        /// </summary>
        private const float RX0 = 0.0145f, RY0 = 0.0245f;   // mouth semi-axes (oval, y wider)
        private const float RX1 = 0.0115f, RY1 = 0.0195f;   // kojiri
        private const float CenterLift = 0.004f;

        /// <summary>
        /// Every tube ring and cap has 18 vertices. The body's 28 segments make 29 rings, which is
        /// 522 vertices and 1008 triangles.
        /// </summary>
        private const int Sides = 18;
        private const int Segments = 28;
        // distance the saya slides along its own axis while its placement weight is below 1
        internal const float SlideIn = 0.12f;

        /// <summary>
        /// The meshes are flagged DontUnloadUnusedAsset and kept for reuse by every later Build.
        /// </summary>
        private static Mesh bodyMesh, fittingMesh, cordMesh;
        /// <summary>
        /// One shared flag, so after any logged failure later failures from either Build or Place
        /// stay silent.
        /// </summary>
        private static bool loggedError;

        public static Color DefaultLacquer { get { return new Color(0.055f, 0.045f, 0.060f, 1f); } }   // near-black lacquer
        public static Color DefaultFitting { get { return new Color(0.72f, 0.55f, 0.24f, 1f); } }      // brass
        public static Color DefaultCord { get { return new Color(0.55f, 0.08f, 0.12f, 1f); } }         // house wine

        /// <summary>Build one saya instance (hidden) under the given parent.</summary>
        public static Transform Build(Transform parent, int layer, uint renderingMask, Material source, Color lacquer, Color fitting, Color cord, ShadowCastingMode shadows)
        {
            try
            {
                // Mesh generation happens only on the first call, or again if any of the three
                // cached meshes is missing.
                EnsureMeshes();
                GameObject root = new GameObject(RootName);
                Transform t = root.transform;
                // Passing false keeps the identity local pose under the parent, so positioning is
                // left entirely to Place.
                t.SetParent(parent, false);
                root.layer = layer;
                AddPart(t, "body", bodyMesh, KatanaVisual.MakeMaterial(lacquer, false, 0.2f, 0.85f, source), layer, renderingMask, shadows);
                AddPart(t, "fittings", fittingMesh, KatanaVisual.MakeMaterial(fitting, false, 0.6f, 0.6f, source), layer, renderingMask, shadows);
                AddPart(t, "sageo", cordMesh, KatanaVisual.MakeMaterial(cord, false, 0f, 0.3f, source), layer, renderingMask, shadows);
                // The instance starts inactive and becomes visible only through Place.
                root.SetActive(false);
                return t;
            }
            catch (Exception ex)
            {
                // On failure the caller receives null and must be ready for it.
                LogOnce("build", ex);
                return null;
            }
        }

        /// <summary>Sheath colours ride along in the skin: the handle colour tints the cord, the guard colour the brass, skin trims override both.</summary>
        public static void ColoursFor(Gun gun, out Color lacquer, out Color fitting, out Color cord)
        {
            lacquer = DefaultLacquer;
            fitting = DefaultFitting;
            cord = DefaultCord;
            try
            {
                // The cord is 65% handle colour and 35% default wine.
                if (KatanaPlugin.HandleColor != null) { cord = Color.Lerp(KatanaPlugin.HandleColor.Value, DefaultCord, 0.35f); }
                if (KatanaPlugin.GuardColor != null) { fitting = KatanaPlugin.GuardColor.Value; }
                Color sc, tc;
                // When the skin supplies trim colours, they replace both the cord and fitting
                // colours chosen above.
                if (KatanaSkins.TryTrimColours(gun, out sc, out tc)) { cord = sc; fitting = tc; }
            }
            catch { }
            // Alpha is forced to 1 on all three colours, whatever the source.
            cord.a = fitting.a = lacquer.a = 1f;
        }

        /// <summary>
        /// Place the saya at the root pose. <c>w</c> is the placement weight: at ≈1 the saya sits
        /// exactly at the root; below that it is pushed out along its own axis by up to
        /// <see cref="SlideIn"/> (scaled); at w ≤ 0.01 or on an invalid pose it is hidden.
        /// </summary>
        public static void Place(Transform saya, Vector3 rootPos, Quaternion rootRot, float worldScale, float w)
        {
            if (saya == null) return;
            try
            {
                // The comparisons are written negated so that a NaN weight or scale also hides the
                // saya.
                if (!(w > 0.01f) || float.IsNaN(rootPos.x) || float.IsNaN(rootRot.w) || !(worldScale > 0.0001f))
                {
                    if (saya.gameObject.activeSelf) { saya.gameObject.SetActive(false); }
                    return;
                }
                float u = Mathf.Clamp01(w);
                // The slide eases in and out. For example, w = 0.25 gives u = 0.15625, an offset
                // of 0.84375 × 0.12 ≈ 0.101 × worldScale; w = 1 gives no offset.
                u = u * u * (3f - 2f * u);   // smoothstep
                // The offset runs along the root's local +z, which is also the axis the meshes are
                // built along.
                Vector3 pos = rootPos + rootRot * new Vector3(0f, 0f, (1f - u) * SlideIn * worldScale);
                saya.SetPositionAndRotation(pos, rootRot);
                KatanaVisual.SetWorldScale(saya, worldScale);
                if (!saya.gameObject.activeSelf) { saya.gameObject.SetActive(true); }
            }
            catch (Exception ex)
            {
                LogOnce("place", ex);
            }
        }

        public static void Hide(Transform saya)
        {
            try { if (saya != null && saya.gameObject.activeSelf) { saya.gameObject.SetActive(false); } }
            catch { }
        }

        private static void AddPart(Transform root, string name, Mesh mesh, Material mat, int layer, uint mask, ShadowCastingMode shadows)
        {
            GameObject part = new GameObject(name) { layer = layer };
            part.transform.SetParent(root, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = part.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // A part whose material could not be made keeps its mesh but never renders.
            r.enabled = mat != null;
            r.shadowCastingMode = shadows;
            r.renderingLayerMask = mask;
        }

        // centre line of the neck: a gentle quadratic rise along z plus a constant lift
        internal static float CenterY(float z)
        {
            // z = 0.086 to 0.902 maps onto u = 0 to 1. For example, z = 0.494 gives u = 0.5 and a
            // centre height of 0.026 × 0.25 + 0.004 = 0.0105.
            float u = Mathf.Clamp01((z - 0.086f) / 0.816f);
            return 0.026f * u * u + CenterLift;
        }

        private static void Radii(float z, out float rx, out float ry)
        {
            // At the midpoint z ≈ 0.5115 this gives rx = 0.013 and ry = 0.022.
            float u = Mathf.Clamp01((z - MouthZ) / (EndZ - MouthZ));
            rx = Mathf.Lerp(RX0, RX1, u);
            ry = Mathf.Lerp(RY0, RY1, u);
        }

        private static void EnsureMeshes()
        {
            // If any one mesh is missing, all three are regenerated and the fields point to the
            // new meshes.
            if (bodyMesh != null && fittingMesh != null && cordMesh != null) { return; }
            bodyMesh = Tube("saya body", KoiguchiEnd, KojiriStart, 1f, Segments, false, false);
            MeshBuilder f = new MeshBuilder();
            // The 1.07 growth puts the ring slightly outside the body surface, which avoids
            // z-fighting.
            AppendTube(f, MouthZ, KoiguchiEnd, 1.07f, 2, true, false);           // koiguchi: brass ring over the neck's mouth
            AppendTube(f, KojiriStart, EndZ, 1.06f, 4, false, true);             // kojiri cap
            // The knob's centre sits at the mouth's x semi-axis at z = 0.20, on the side of the
            // body. The first cord knot starts at the same z.
            AppendKnob(f, new Vector3(RX0, CenterY(0.20f), 0.20f), 0.0045f);      // small block: the sageo's stop
            fittingMesh = f.ToMesh("saya fittings");
            // sageo: round cord running from the block toward the mouth
            MeshBuilder c = new MeshBuilder();
            // The knots hang below the centre line by up to 0.05 and sit just outside the body, so
            // the cord loops down the side.
            Vector3[] knots = new[]
            {
                new Vector3(0.0185f, CenterY(0.20f), 0.20f),
                new Vector3(0.0225f, CenterY(0.24f) - 0.028f, 0.24f),
                new Vector3(0.0215f, CenterY(0.31f) - 0.050f, 0.31f),
                new Vector3(0.0175f, CenterY(0.38f) - 0.034f, 0.38f),
                new Vector3(0.0155f, CenterY(0.43f) - 0.008f, 0.43f)
            };
            // Each pair of knots becomes its own open six-sided cylinder with no caps.
            for (int i = 0; i < knots.Length - 1; i++) { AppendCordSegment(c, knots[i], knots[i + 1], 0.0028f); }
            cordMesh = c.ToMesh("saya sageo");
        }

        // ----------------------------------------------------------------- geometry

        private static Mesh Tube(string name, float z0, float z1, float grow, int segs, bool capStart, bool capEnd)
        {
            MeshBuilder b = new MeshBuilder();
            AppendTube(b, z0, z1, grow, segs, capStart, capEnd);
            return b.ToMesh(name);
        }

        private static void AppendTube(MeshBuilder b, float z0, float z1, float grow, int segs, bool capStart, bool capEnd)
        {
            // Indices are offset from the current vertex count, so several shapes can share one
            // builder.
            int start = b.v.Count;
            for (int k = 0; k <= segs; k++)
            {
                float z = Mathf.Lerp(z0, z1, k / (float)segs);
                float rx, ry;
                Radii(z, out rx, out ry);
                rx *= grow; ry *= grow;
                // The last ring shrinks to 55%, the same factor the end cap uses below, so the cap
                // closes the tapered end exactly.
                if (capEnd && k == segs) { rx *= 0.55f; ry *= 0.55f; }
                float cy0 = CenterY(z);
                for (int i = 0; i < Sides; i++)
                {
                    float a = Mathf.PI * 2f * i / Sides;
                    float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                    b.v.Add(new Vector3(rx * ca, cy0 + ry * sa, z));
                    // For a point (rx·cos a, ry·sin a) on an ellipse, the outward normal points
                    // along (cos a / rx, sin a / ry). The z component is left at 0, ignoring the
                    // slight taper.
                    b.n.Add(new Vector3((ca / rx), (sa / ry), 0f).normalized);
                }
            }
            for (int k = 0; k < segs; k++)
            {
                for (int i = 0; i < Sides; i++)
                {
                    // The modulo wraps the last side back to vertex 0 of the same ring.
                    int a0 = start + k * Sides + i, a1 = start + k * Sides + (i + 1) % Sides;
                    int b0 = a0 + Sides, b1 = a1 + Sides;
                    b.t.Add(a0); b.t.Add(a1); b.t.Add(b0);
                    b.t.Add(a1); b.t.Add(b1); b.t.Add(b0);
                }
            }
            if (capStart) { AppendCap(b, z0, grow * 0.62f, false); }
            if (capEnd) { AppendCap(b, z1, grow * 0.55f, true); }
        }

        private static void AppendCap(MeshBuilder b, float z, float scale, bool facingForward)
        {
            float rx, ry;
            Radii(z, out rx, out ry);
            rx *= scale; ry *= scale;
            float cyc = CenterY(z);
            int centre = b.v.Count;
            // Cap normals are flat, and the winding is flipped so the front face points along the
            // chosen normal.
            Vector3 n = facingForward ? Vector3.forward : Vector3.back;
            b.v.Add(new Vector3(0f, cyc, z)); b.n.Add(n);
            for (int i = 0; i < Sides; i++)
            {
                float a = Mathf.PI * 2f * i / Sides;
                b.v.Add(new Vector3(rx * Mathf.Cos(a), cyc + ry * Mathf.Sin(a), z)); b.n.Add(n);
            }
            for (int i = 0; i < Sides; i++)
            {
                int c0 = centre + 1 + i, c1 = centre + 1 + (i + 1) % Sides;
                if (facingForward) { b.t.Add(centre); b.t.Add(c0); b.t.Add(c1); }
                else { b.t.Add(centre); b.t.Add(c1); b.t.Add(c0); }
            }
        }

        private static void AppendKnob(MeshBuilder b, Vector3 c, float r)
        {
            int start = b.v.Count;
            // Five latitude bands and eight longitudes give 6 × 8 = 48 vertices. The pole vertices
            // are repeated once per longitude.
            int lat = 5, lon = 8;
            for (int i = 0; i <= lat; i++)
            {
                float th = Mathf.PI * i / lat;
                for (int j = 0; j < lon; j++)
                {
                    float ph = Mathf.PI * 2f * j / lon;
                    Vector3 n = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                    b.v.Add(c + n * r); b.n.Add(n);
                }
            }
            for (int i = 0; i < lat; i++)
            {
                for (int j = 0; j < lon; j++)
                {
                    int a0 = start + i * lon + j, a1 = start + i * lon + (j + 1) % lon;
                    int b0 = a0 + lon, b1 = a1 + lon;
                    b.t.Add(a0); b.t.Add(a1); b.t.Add(b0);
                    b.t.Add(a1); b.t.Add(b1); b.t.Add(b0);
                }
            }
        }

        private static void AppendCordSegment(MeshBuilder b, Vector3 p, Vector3 q, float r)
        {
            Vector3 d = q - p;
            if (d.sqrMagnitude < 1e-10f) { return; }
            d.Normalize();
            // The helper axis is up unless the cord runs nearly vertical, where right avoids a
            // degenerate cross product.
            Vector3 u = Vector3.Cross(d, Mathf.Abs(d.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 w = Vector3.Cross(d, u);
            int sides = 6;
            int start = b.v.Count;
            for (int ring = 0; ring < 2; ring++)
            {
                Vector3 centre = ring == 0 ? p : q;
                for (int i = 0; i < sides; i++)
                {
                    float a = Mathf.PI * 2f * i / sides;
                    Vector3 n = u * Mathf.Cos(a) + w * Mathf.Sin(a);
                    b.v.Add(centre + n * r);
                    b.n.Add(n);
                }
            }
            for (int i = 0; i < sides; i++)
            {
                int a0 = start + i, a1 = start + (i + 1) % sides;
                int b0 = a0 + sides, b1 = a1 + sides;
                b.t.Add(a0); b.t.Add(a1); b.t.Add(b0);
                b.t.Add(a1); b.t.Add(b1); b.t.Add(b0);
            }
        }

        private static void LogOnce(string where, Exception ex)
        {
            if (loggedError) { return; }
            loggedError = true;
            KatanaPlugin.Logger?.LogWarning(string.Format("[Katana] saya {0} failed (logged once): {1}", where, ex));
        }

        /// <summary>Growable triangle/vertex buffer that bakes to a Mesh with per-vertex UV (v = z position).</summary>
        private sealed class MeshBuilder
        {
            /// <summary>
            /// The vertex list v and normal list n are filled in parallel, and t holds triangle
            /// indices into them.
            /// </summary>
            public readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            public readonly List<int> t = new List<int>();

            public Mesh ToMesh(string name)
            {
                Mesh m = new Mesh { name = "[Katana] " + name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                m.SetVertices(v);
                m.SetNormals(n);
                Vector2[] uv = new Vector2[v.Count];
                // The U coordinate is fixed at 0.5 and V follows z. Every part here lies within z
                // = 0.083 to 0.94, so the clamp does not change any value.
                for (int i = 0; i < uv.Length; i++) { uv[i] = new Vector2(0.5f, Mathf.Clamp01(v[i].z)); }
                m.uv = uv;
                // All triangles go into submesh 0, matching the single material on each part.
                m.SetTriangles(t, 0);
                m.RecalculateBounds();
                return m;
            }
        }
    }
}
