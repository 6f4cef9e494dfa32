using System;
using System.Collections.Generic;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Shared mesh+material templates for crabs.
    ///
    /// Every crab of the same kind is the same shape, so the expensive part -- the geometry, the
    /// primitives, the material palette -- is built once per kind and then reused.
    /// A fresh "instance rig" is cloned from a template with UnityEngine.Object.Instantiate().
    ///
    /// Every clone of one kind reports the same mesh references and the same material
    /// references, so Unity can batch them into a few draws.
    /// </summary>
    internal sealed class CrabResources
    {
        /// <summary>
        /// Lives under the inactive holder; clones are made from it, so it is never rendered
        /// itself.
        /// </summary>
        public GameObject template;

        /// <summary>One per slot (Slot enum).  Shared by every instance -- read, never mutated.</summary>
        public Material[] palette;

        /// <summary>Halo quads of the template; each instance gets its own meshes/materials.</summary>
        public List<CrabHalo> halos;
        /// <summary>
        /// False while the palette was built without a toon source; Get keeps retrying the source
        /// until this turns true.
        /// </summary>
        public bool toon;

        private static Transform holder;
        private static bool loggedFallback;
        private static Material pastelSource;
        /// <summary>
        /// One entry per kind for the life of the process; entries are never removed.
        /// </summary>
        private static readonly Dictionary<CrabKind, CrabResources> cache = new Dictionary<CrabKind, CrabResources>();

        /// <summary>
        /// The slots of each generated mesh, in submesh order.
        /// </summary>
        public readonly Dictionary<Mesh, int[]> slotMap = new Dictionary<Mesh, int[]>();

        /// <summary>
        /// Alternative meshes of a part, keyed by its primary mesh; entry 0 is the primary itself.
        /// </summary>
        public readonly Dictionary<Mesh, Mesh[]> eyeVariants = new Dictionary<Mesh, Mesh[]>();

        /// <summary>
        /// The cached template for a kind, or null.  Never builds one.
        /// </summary>
        public static CrabResources Peek(CrabKind kind)
        {
            CrabResources r;
            return cache.TryGetValue(kind, out r) ? r : null;
        }

        /// <summary>
        /// Returns the template for a kind, building it on first use.
        /// Returns null when no toon material can be found yet and <paramref name="force"/> is off;
        /// with force a fallback template is built.  A fallback template is upgraded to the toon
        /// material once one is found.
        ///
        /// <paramref name="hint"/> is a root to scan for the toon material -- normally the crab's
        /// parent weapon.
        /// </summary>
        public static CrabResources Get(CrabKind kind, Transform hint, bool force)
        {
            CrabResources cached;
            cache.TryGetValue(kind, out cached);
            // Only a template built from a toon source is final; a fallback template falls through
            // so each later request can look for the source again.
            if (cached != null && cached.template != null && cached.toon)
                return cached;

            Material source = null;
            // A failing scan counts as "no source yet" rather than aborting the request.
            try { source = FindToonSource(hint); } catch { source = null; }

            // A fallback template exists: upgrade it when a toon source is now available.
            if (cached != null && cached.template != null)
            {
                if (source != null)
                    cached.UpgradeMaterials(source, kind);
                return cached;
            }

            // Not in the scene yet.  Keep waiting unless the caller insists.
            if (source == null && !force)
                return null;

            try
            {
                cached = Build(kind, source);
                // The fallback template is cached too, so a later request upgrades it in place
                // instead of building a second template for the same kind.
                cache[kind] = cached;    // the toon upgrade above covers a later request
            }
            catch (Exception e)
            {
                // A failed build is not cached, so the next request tries again from scratch.
                KatanaPlugin.Logger?.LogError($"[Katana] crab template {kind} failed: {e}");
                cached = null;
            }
            return cached;
        }


        /// <summary>
        /// A per-instance material set: every slot material is an independent copy so it can be
        /// changed without touching the shared palette.
        /// </summary>
        public Material[] CloneMaterials()
        {
            // Null palette entries (unused slots or failed materials) stay null in the copy.
            var m = new Material[palette.Length];
            for (int i = 0; i < palette.Length; i++)
            {
                if (palette[i] != null)
                    m[i] = new Material(palette[i]) { name = palette[i].name + " (crab instance)" };
            }
            return m;
        }

        // ---------------------------------------------------------------- build

        private static Transform Holder()
        {
            if (holder == null)
            {
                var go = new GameObject("[KatanaCrabs] templates");
                // An inactive parent keeps every template child out of rendering and out of
                // Update, while Instantiate of a child still yields a usable copy.
                go.SetActive(false);                       // templates are never rendered
                go.hideFlags |= HideFlags.HideAndDontSave;
                // Templates survive scene loads, so the cache never points at destroyed objects
                // after a level change.
                UnityEngine.Object.DontDestroyOnLoad(go);
                holder = go.transform;
            }
            return holder;
        }

        private static CrabResources Build(CrabKind kind, Material source)
        {
            var r = new CrabResources { toon = source != null };
            if (source == null && !loggedFallback)
            {
                loggedFallback = true;
                // INFO, not WARNING: this is an expected startup state, not a fault.
                KatanaPlugin.Logger?.LogInfo(
                    "[Katana] crabs: no toon gun material found yet, using the URP fallback for now.");
            }
            var design = CrabDesigns.Build(kind);

            r.palette = MakePalette(design, source, kind);

            var root = new GameObject("[KatanaCrab] template " + kind);
            root.transform.SetParent(Holder(), false);
            // The empty name maps to the root, so a part with a null parent hangs directly off it.
            var byName = new Dictionary<string, Transform> { [""] = root.transform };
            var meshesByPart = new Dictionary<string, Mesh>();

            foreach (var p in design.parts)
            {
                var go = new GameObject(p.name);
                // A part whose parent is absent from this variant is not dropped -- it is hung off
                // the root.
                byName.TryGetValue(p.parent ?? "", out var parent);
                go.transform.SetParent(parent ?? root.transform, false);
                go.transform.localPosition = p.pos;
                go.transform.localRotation = p.rot;
                go.transform.localScale = Vector3.one * p.scale;
                // Parts must be listed parent-first: a child that appears before its parent finds
                // no entry and is hung off the root.
                byName[p.name] = go.transform;

                // Pivots and empty geometry keep their transform but get no mesh or renderer.
                if (p.geo == null || p.geo.TriangleCount == 0)
                    continue;

                var mesh = ToMesh(p.geo, "katana_crab_" + kind + "_" + p.name, out var slots);
                // Kept so an instance can map each submesh back to its slot, e.g. slots {0,3,7}
                // means submesh 1 uses palette[3].
                r.slotMap[mesh] = slots;
                meshesByPart[p.name] = mesh;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                // One material per SUBMESH, in submesh order.  Local array: the shared palette is
                // never handed to a renderer.
                var mats = new Material[slots.Length];
                for (int s = 0; s < slots.Length; s++)
                    mats[s] = r.palette[slots[s]];
                mr.sharedMaterials = mats;
                // A crab never casts or receives real-time shadows.
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows    = false;
            }

            // The alternative meshes of each part that has one, entry 0 being the part's own mesh.
            foreach (var kv in design.variants)
            {
                // Variants of a part that has no mesh are dropped, since they are keyed by that
                // primary mesh.
                if (!meshesByPart.TryGetValue(kv.Key, out var primary))
                    continue;   // the part this alternative belongs to has no mesh in this variant
                var set = new Mesh[kv.Value.Count];
                for (int i = 0; i < set.Length; i++)
                {
                    // Entry 0 reuses the part's existing mesh rather than building the list's
                    // first geometry again.
                    if (i == 0)
                        set[i] = primary;
                    else
                    {
                        set[i] = ToMesh(kv.Value[i], "katana_crab_" + kind + "_" + kv.Key + "_v" + i, out var slots);
                        r.slotMap[set[i]] = slots;
                    }
                }
                r.eyeVariants[primary] = set;
            }

            r.halos = design.halos;
            r.template = root;
            return r;
        }

        /// <summary>
        /// Swap every material in this template's hierarchy for one built from a now-present toon
        /// source.  Used when a template was first built before the toon material existed.
        /// </summary>
        private void UpgradeMaterials(Material source, CrabKind kind)
        {
            // The design is rebuilt only to read its palette; its parts are not used.
            var fresh = MakePalette(CrabDesigns.Build(kind), source, kind);
            // Old-to-new mapping by reference: only renderer slots that hold the shared palette
            // materials are swapped; any other material is left alone.
            var map = new Dictionary<Material, Material>();
            for (int i = 0; i < palette.Length; i++)
                if (palette[i] != null && fresh[i] != null)
                    map[palette[i]] = fresh[i];

            foreach (var mr in template.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mats = mr.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null && map.TryGetValue(mats[i], out var f))
                        mats[i] = f;
                // sharedMaterials returns a copy, so the edited array must be assigned back.
                mr.sharedMaterials = mats;
            }
            // Instances already cloned keep the old palette; only later clones pick up the new
            // one.
            palette = fresh;
            toon = true;
        }

        private static Mesh ToMesh(Geo g, string name, out int[] slots)
        {
            var slotList = new List<int>();
            // 13 slots; a slot becomes a submesh only when it has triangles, so submesh index and
            // slot number differ in general.
            for (int s = 0; s < Geo.SlotCount; s++)
                if (g.T[s] != null && g.T[s].Count > 0)
                    slotList.Add(s);
            slots = slotList.ToArray();

            var mesh = new Mesh { name = name };
            // 16-bit indices address at most 65535 vertices; above that threshold the mesh
            // switches to 32-bit indices.
            if (g.V.Count > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(g.V);
            mesh.SetNormals(g.N);
            // The UVs must cover every vertex; otherwise fill them with the placeholder.
            if (g.UV.Count == g.V.Count)
                mesh.SetUVs(0, g.UV);
            else
            {
                var uv = new List<Vector2>(g.V.Count);
                for (int i = 0; i < g.V.Count; i++) uv.Add(Geo.NoUV);
                mesh.SetUVs(0, uv);
            }

            // one submesh PER SLOT that has triangles.
            mesh.subMeshCount = slots.Length;
            for (int i = 0; i < slots.Length; i++)
                mesh.SetTriangles(g.T[slots[i]], i, true);

            mesh.RecalculateBounds();
            // Meshes are referenced only through the cache, so they must survive
            // UnloadUnusedAssets.
            mesh.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            // Read/Write left on.
            mesh.UploadMeshData(false);
            return mesh;
        }

        // ---------------------------------------------------------------- material

        /// <summary>
        /// Words in a material or shader name that mark an effect material rather than a toon one.
        /// </summary>
        private static readonly string[] FxWords = { "holo", "screen", "glass", "glow", "particle", "emissive",
                                                     "lens", "sight", "laser", "trail", "decal", "fx", "flash", "crab" };

        /// <summary>
        /// Find a toon "equipment" material to share the palette's shader.  Preference order:
        ///   1. a material on the base weapon prefab (KatanaRegistry.BasePrefab);
        ///   2. a material under <paramref name="hint"/>;
        ///   3. a material made once from the equipment pastel shader found by name.
        /// </summary>
        private static Material FindToonSource(Transform hint)
        {
            Material best = null;
            int bestScore = int.MinValue;

            void Scan(Transform t)
            {
                if (t == null) return;
                int inspected = 0;
                foreach (var mr in t.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Caps the cost on large hierarchies: only the first 64 renderers count.
                    if (++inspected > 64) break;
                    // the crab's own parts are never the material they are about to be made from.
                    if (mr.GetComponentInParent<KatanaCrabRig>() != null) continue;
                    foreach (var m in mr.sharedMaterials)
                    {
                        int s = Score(m);
                        if (s > bestScore) { best = m; bestScore = s; }
                    }
                }
            }

            try
            {
                var basePrefab = KatanaRegistry.BasePrefab;
                if (basePrefab != null)
                    Scan(basePrefab.GunModel != null ? basePrefab.GunModel : basePrefab.transform);
            }
            catch { }

            // A score of 4 needs at least the _ShadowColor property or name hits without FX
            // penalty, e.g. _ShadowColor alone = 4, "pastel" alone = 3 and too low.
            if (bestScore < 4)                 // nothing toon on the prefab: try the hint
                Scan(hint);

            // Below 4, a weak scanned candidate is ignored in favour of the pastel shader.
            if (bestScore >= 4) return best;

            // Fallback: one material made from the shader itself, made once and kept.
            if (pastelSource != null)
                return pastelSource;
            try
            {
                var sh = Shader.Find("Shader Graphs/Equipment Pastel");
                if (sh != null && sh.isSupported)
                    pastelSource = new Material(sh)
                    {
                        name = "[KatanaCrab] pastel source",
                        hideFlags = HideFlags.DontUnloadUnusedAsset,
                    };
            }
            catch { }
            return pastelSource;
        }

        /// <summary>
        /// Toon-material fitness: the equipment pastel shader scores above anything else, and
        /// transparent-queue and FX materials are penalised.
        /// </summary>
        private static int Score(Material m)
        {
            if (m == null || m.shader == null || !m.shader.isSupported
                || m.shader.name == "Hidden/InternalErrorShader")
                return int.MinValue;
            int s = 0;
            // Transparent queue (above 2450) costs 20, outweighing every bonus (max 7).
            if (m.renderQueue > 2450) s -= 20;
            if (m.HasProperty("_ShadowColor")) s += 4;
            string mn = (m.name + " " + m.shader.name).ToLowerInvariant();
            if (mn.Contains("pastel") || mn.Contains("equipment")) s += 3;
            foreach (var word in FxWords)
                if (mn.Contains(word)) { s -= 6; break; }
            return s;
        }

        private static Material[] MakePalette(CrabDesign d, Material source, CrabKind kind)
        {
            var mats = new Material[Geo.SlotCount];
            for (int i = 0; i < Geo.SlotCount; i++)
            {
                var sd = d.palette[i];
                // Unused slots stay null in the palette.
                if (!sd.used)
                    continue;                      // absent slot -> needs no material
                var m = KatanaVisual.MakeMaterial(sd.color, glow: false, 0f, sd.smooth, source);
                if (m == null)
                    continue;
                m.name = "[KatanaCrab] " + kind + " " + (Slot)i;
                // Done before emission, spectral and pattern, which set some of the same
                // properties back on.
                Neutralize(m, source != null);
                if (sd.emission.maxColorComponent > 0.001f)
                    SetEmission(m, sd.emission);
                if (sd.spectral > 0f && m.HasProperty("_Spectral"))
                    m.SetFloat("_Spectral", sd.spectral);
                if (sd.pattern != CrabPattern.None)
                    ApplyPattern(m, sd, kind, i, source != null);
                m.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                mats[i] = m;
            }
            return mats;
        }

        private static readonly string[] AlbedoProps =
            { "_BaseMap", "_MainTex", "_Albedo", "_BaseColorMap", "_MainTexture", "_Texture" };
        private static readonly string[] TintProps =
            { "_Color", "_BaseColor", "_Tint", "_MainColor" };
        private static readonly string[] ShadowProps =
            { "_ShadowColor", "_ShadeColor", "_1st_ShadeColor" };
        private static readonly Dictionary<int, Texture2D> patternCache = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Optional crab picture: one pattern texture for the slot's albedo and emission maps.
        /// Shared per (kind,slot) so every instance batches with the template.
        /// </summary>
        private static void ApplyPattern(Material m, SlotDef sd, CrabKind kind, int slot, bool toon)
        {
            // Unique while slots stay below 64, e.g. kind 2 slot 5 gives 133.
            int key = (int)kind * 64 + slot;
            // A destroyed texture compares equal to null in Unity, so it is rebuilt.
            if (!patternCache.TryGetValue(key, out var tex) || tex == null)
            {
                var px = CrabPatterns.Paint(sd.pattern, sd, out int res);
                tex = new Texture2D(res, res, TextureFormat.RGBA32, true) { name = $"katana_crab_{kind}_{(Slot)slot}_{sd.pattern}" };
                tex.wrapMode = CrabPatterns.Repeat(sd.pattern) ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.anisoLevel = 2;
                tex.SetPixels32(px);
                // Mipmaps are generated first; the second true drops the CPU copy, so the pixels
                // cannot be read back later.
                tex.Apply(true, true);
                tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                patternCache[key] = tex;
            }
            foreach (var p in AlbedoProps)
                if (m.HasProperty(p)) { try { m.SetTexture(p, tex); m.SetTextureScale(p, Vector2.one); m.SetTextureOffset(p, Vector2.zero); } catch { } }
            if (sd.emission.maxColorComponent > 0.001f && m.HasProperty("_EmissionMap"))
                try { m.SetTexture("_EmissionMap", tex); } catch { }
            // Tint multiplies the map: a painted pattern already carries the slot's colour, so the
            // tint goes white.
            if (!CrabPatterns.Painted(sd.pattern)) return;
            foreach (var p in TintProps)
                if (m.HasProperty(p)) m.SetColor(p, Color.white);
            // Shadow colours exist only on toon materials; the fallback keeps its own.
            if (!toon) return;
            var shade = KatanaVisual.ShadowMultiplier(sd.color, KatanaVisual.ToonShadowRatio);
            foreach (var p in ShadowProps)
                if (m.HasProperty(p)) m.SetColor(p, shade);
        }

        /// <summary>
        /// Effect properties a copied equipment material carries that must be switched off.
        /// Only applied to materials made from a real toon source.
        /// </summary>
        private static readonly string[] NeutralZero =
        {
            "_Trim", "_OverlayIntensity", "_Spectral", "_Infection", "_Negative",
            "_Colorchroma", "_CycledColors", "_TossedColors", "_Pixeled", "_Coppertone",
            "_Bloodmetal", "_PoolParty", "_NeonRed", "_NeonGreen", "_NeonBlue", "_NeonYellow",
            "_NeonMagenta", "_HueShift", "_Overheat", "_InvertTrim", "_AlphaTrim", "_EnableEmission",
        };

        private static void Neutralize(Material m, bool toon)
        {
            // The fallback material has no equipment effects to clear.
            if (!toon) return;
            foreach (var p in NeutralZero)
                if (m.HasProperty(p)) TrySetFloat(m, p, 0f);
            if (m.HasProperty("_Saturation")) TrySetFloat(m, "_Saturation", 1f);
            if (m.HasProperty("_OverlayTex"))
                try { m.SetTexture("_OverlayTex", null); } catch { }
            foreach (var p in AlbedoProps)
                if (m.HasProperty(p))
                    try { m.SetTexture(p, Texture2D.whiteTexture); } catch { }
        }

        internal static void SetEmission(Material m, Color emission)
        {
            if (m.HasProperty("_EnableEmission")) TrySetFloat(m, "_EnableEmission", 1f);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", emission);
            foreach (var p in new[] { "_EmisIntensity", "_Emission" })
                if (m.HasFloat(p))
                    try { if (m.GetFloat(p) <= 0.001f) m.SetFloat(p, 1f); } catch { }
            m.EnableKeyword("_EMISSION");
            // Marks the emission as realtime for global illumination, per Unity's emissive flags.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }

        private static void TrySetFloat(Material m, string p, float v)
        {
            try { if (m.HasFloat(p)) m.SetFloat(p, v); } catch { }
        }
    }

}
