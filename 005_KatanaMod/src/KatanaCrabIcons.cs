using System.Collections.Generic;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// The crab charms' card icons: the crab's own design (CrabDesigns.Build), posed in a
    /// three-quarter view from slightly above and drawn by the icon rasteriser, each material
    /// slot in its palette colour or pattern.
    /// </summary>
    internal static class KatanaCrabIcons
    {
        private const int Supersample = 3;
        private const float ShadowRatio = 0.64f;

        /// <summary>size x size RGBA pixels of the crab of this kind (the CrabKind value); transparent around it.</summary>
        public static Color32[] Paint(int kind, int size)
        {
            var design = CrabDesigns.Build((CrabKind)kind);
            var parts = Parts(design);
            var px = KatanaIconRaster.Render(parts, size, size, Supersample, out _, out string reason);
            if (px == null)
                throw new System.InvalidOperationException("crab icon " + (CrabKind)kind + ": " + reason);
            return px;
        }

        private struct Frame
        {
            public Vector3 p;
            public Quaternion r;
            public float s;
        }

        /// <summary>One icon part per used slot of every part with geometry, in the icon's view space.</summary>
        internal static List<KatanaVisual.IconPart> Parts(CrabDesign d)
        {
            // Front (+Z of the crab) turned 60 degrees toward the viewer on +X, then tipped so the
            // viewer looks down on the shell.
            Quaternion view = CrabDesigns.Q(0, 0, -20) * CrabDesigns.Q(0, 60, 0);
            var frames = new Dictionary<string, Frame>();
            var textures = new Dictionary<int, Color32[]>();
            var texSize = new Dictionary<int, int>();
            var parts = new List<KatanaVisual.IconPart>();

            foreach (var part in d.parts)
            {
                Frame f;
                if (part.name == "crab")
                    // The crab's own mount (spine seat, turn on the blade) is left out: the icon
                    // shows it on its own.
                    f = new Frame { p = Vector3.zero, r = Quaternion.identity, s = part.scale };
                else if (!string.IsNullOrEmpty(part.parent) && frames.TryGetValue(part.parent, out var pf))
                    f = new Frame { p = pf.p + pf.r * (part.pos * pf.s), r = pf.r * part.rot, s = pf.s * part.scale };
                else
                    f = new Frame { p = part.pos, r = part.rot, s = part.scale };
                // A repeated name keeps its first frame, as CrabDesign.Find does.
                if (!frames.ContainsKey(part.name)) frames[part.name] = f;

                var g = part.geo;
                if (g == null || g.V.Count == 0) continue;
                var verts = new Vector3[g.V.Count];
                var norms = new Vector3[g.V.Count];
                var uvs = new Vector2[g.V.Count];
                for (int i = 0; i < verts.Length; i++)
                {
                    verts[i] = view * (f.p + f.r * (g.V[i] * f.s));
                    norms[i] = i < g.N.Count ? view * (f.r * g.N[i]) : Vector3.zero;
                    uvs[i] = i < g.UV.Count ? g.UV[i] : Geo.NoUV;
                }
                for (int slot = 0; slot < Geo.SlotCount; slot++)
                {
                    var tris = g.T[slot];
                    if (tris == null || tris.Count < 3) continue;
                    var sd = d.palette[slot];
                    // Faces on a slot the palette leaves unused get no material in the game either.
                    if (!sd.used) continue;
                    if (!textures.TryGetValue(slot, out var tex))
                    {
                        tex = SlotTexture(sd, out int n);
                        textures[slot] = tex;
                        texSize[slot] = n;
                    }
                    parts.Add(new KatanaVisual.IconPart
                    {
                        Name = part.name + "/" + (Slot)slot,
                        Vertices = verts,
                        Normals = norms,
                        UV = uvs,
                        Triangles = tris.ToArray(),
                        Albedo = tex,
                        Specular = new[] { KatanaVisual.Gray(sd.smooth) },
                        TexWidth = texSize[slot],
                        TexHeight = texSize[slot],
                        RepeatU = sd.pattern != CrabPattern.None && CrabPatterns.Repeat(sd.pattern),
                        RepeatV = sd.pattern != CrabPattern.None && CrabPatterns.Repeat(sd.pattern),
                        ShadowTint = KatanaVisual.ShadowMultiplier(sd.color, ShadowRatio),
                    });
                }
            }
            return parts;
        }

        /// <summary>
        /// The slot's surface: its pattern (tinted by the colour where the pattern is a grey detail
        /// map) or a single texel of its colour, lifted by a share of its emission so glowing parts
        /// read as lit.
        /// </summary>
        private static Color32[] SlotTexture(SlotDef sd, out int size)
        {
            Color glow = sd.emission * 0.3f;
            if (sd.pattern == CrabPattern.None)
            {
                size = 1;
                return new Color32[] { Lit(sd.color, glow) };
            }
            var px = CrabPatterns.Paint(sd.pattern, sd, out size);
            bool tinted = !CrabPatterns.Painted(sd.pattern);
            for (int i = 0; i < px.Length; i++)
            {
                Color c = px[i];
                if (tinted) c = new Color(c.r * sd.color.r, c.g * sd.color.g, c.b * sd.color.b, 1f);
                px[i] = Lit(c, glow);
            }
            return px;
        }

        private static Color32 Lit(Color c, Color glow)
            => new Color(Mathf.Clamp01(c.r + glow.r), Mathf.Clamp01(c.g + glow.g), Mathf.Clamp01(c.b + glow.b), 1f);
    }
}
