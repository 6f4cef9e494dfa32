using UnityEngine;

namespace KatanaMod
{
    /// <summary>One part's geometry, with where it hangs.  pos/rot are LOCAL to the parent.</summary>
    internal sealed class PartGeo
    {
        public string name;
        public string parent;
        public Vector3 pos;
        public Quaternion rot = Quaternion.identity;
        public float scale = 1f;
        /// <summary>
        /// A part with null geo still gets a transform, so children can hang off it.
        /// </summary>
        public Geo geo;             // null = a pivot, a group with nothing of its own to draw
    }

    /// <summary>
    /// One crab: the parts, the palette, the alternative meshes and the halos.
    /// </summary>
    internal sealed class CrabDesign
    {
        public readonly System.Collections.Generic.List<PartGeo> parts = new System.Collections.Generic.List<PartGeo>();
        /// <summary>
        /// Indexed by (int)Slot; entries left unset have used false and get no material.
        /// </summary>
        public readonly SlotDef[] palette = new SlotDef[Geo.SlotCount];

        /// <summary>
        /// The alternatives of a part, keyed by the part's name.  Entry 0 is always the main part
        /// itself.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Geo>> variants
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<Geo>>();

        /// <summary>
        /// Parents must be added before their children, or the child is hung off the root.
        /// </summary>
        public PartGeo Part(string name, string parent, Vector3 pos, Quaternion rot, Geo geo = null)
        {
            var p = new PartGeo { name = name, parent = parent, pos = pos, rot = rot, geo = geo };
            parts.Add(p);
            return p;
        }

        /// <summary>
        /// First match wins if names repeat.
        /// </summary>
        public PartGeo Find(string name)
        {
            foreach (var p in parts)
                if (p.name == name) return p;
            return null;
        }

        public void Color(Slot s, Color c,
                          Color emission = default, float spectral = 0f, float smooth = 0.4f,
                          CrabPattern pattern = CrabPattern.None, Color c2 = default, Color c3 = default)
        {
            // Calling again for a slot replaces its whole definition; unset options fall back to
            // defaults, not to the previous values.
            palette[(int)s] = new SlotDef
            {
                used = true, color = c, emission = emission, spectral = spectral, smooth = smooth,
                pattern = pattern, color2 = c2, color3 = c3,
            };
        }

        /// <summary>
        /// A halo on a part, positioned in that part's own space.
        /// </summary>
        public void Halo(string part, Vector3 pos, float size, Color color, float flicker = 0f)
        {
            halos.Add(new CrabHalo { part = part, pos = pos, size = size, color = color, flicker = flicker });
        }

        public readonly System.Collections.Generic.List<CrabHalo> halos = new System.Collections.Generic.List<CrabHalo>();

        public int TriangleCount
        {
            // Pivots (null geo) count zero.
            get { int n = 0; foreach (var p in parts) if (p.geo != null) n += p.geo.TriangleCount; return n; }
        }
    }
}
