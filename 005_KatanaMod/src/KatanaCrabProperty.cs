/*
 * Mounts a crab model on each katana's rendered model itself, so the base class spawns nothing.
 * Apply rolls an eye variant and a personality value for a gun, clones the kind's materials into a
 * per-gun Entry, and attaches at once if the gun already has a model root. OnModelBuilt attaches
 * that Entry again to every newly built root. Attach instantiates the template under the root,
 * places it, copies layer, rendering mask and shadow settings, swaps eye meshes and slot
 * materials, and then initialises the rig. Remove and Prune destroy an entry's GameObject and
 * cloned materials.
 */
using System;
using System.Collections.Generic;
using Pigeon.Math;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.Rendering;

namespace KatanaMod
{
    /// <summary>
    /// A custom katana crab mounted on the blade as a skin upgrade.  Attaches from the
    /// model-built hook under the named anchor, copying layer, rendering layer mask and
    /// shadow casting from the weapon's own renderers; the owner's first-person view gets
    /// no shadows.  Swing, hit and kill reactions run through <see cref="KatanaCrabRig"/>.
    /// </summary>
    [Serializable]
    internal sealed class KatanaCrabProperty : SkinUpgradeProperty_GunCrab
    {
        /// <summary>
        /// Used by AnchorPose when the root has no direct child named AnchorName.
        /// </summary>
        internal static readonly Vector3 DefaultAnchorPos = new Vector3(0f, 0.052f, 0.076000005f);

        /// <summary>Child of the model root whose local pose is the crab mount;
        /// <see cref="DefaultAnchorPos"/> is used when it is missing.</summary>
        internal const string AnchorName = "anchor_tsuba";

        /// <summary>
        /// Kept as an int and read as a CrabKind through Kind; the CrabKind constructor sets it.
        /// </summary>
        public int kind;

        /// <summary>
        /// Keyed by Gun, so one property instance serves every gun it is applied to. It is created
        /// lazily in Apply, and every other use checks it for null first.
        /// </summary>
        [NonSerialized]
        private Dictionary<Gun, Entry> entries;

        /// <summary>
        /// Lives from Apply until Release or Prune removes it from entries.
        /// </summary>
        private sealed class Entry
        {
            public Gun gun;
            /// <summary>
            /// The spawned crab. Attach replaces it when it is missing or parented under a
            /// different root.
            /// </summary>
            public GameObject go;
            /// <summary>
            /// Clones from CrabResources.CloneMaterials that this entry owns; Destroy frees them.
            /// Attach indexes them by the slot numbers in the resources' slotMap.
            /// </summary>
            public Material[] mats;

            /// <summary>Which eye mesh variant this crab wears (River);
            /// reused on reattach.</summary>
            public int variant;

            /// <summary>0..1 per-crab value rolled at Apply and handed to the rig.</summary>
            public float personality;
        }

        /// <summary>
        /// Leaves kind at 0 and does not warm the template.
        /// </summary>
        public KatanaCrabProperty()
        {
        }

        public KatanaCrabProperty(CrabKind k)
        {
            kind = (int)k;
            // Warm the template up front.
            TryEnsureTemplate(null, force: false);
        }

        private CrabKind Kind
        {
            get { return (CrabKind)kind; }
        }

        /// <summary>
        /// On success, copies the resource template into the inherited crab field so the base
        /// rendering uses it. On failure the field keeps its old value and false is returned.
        /// </summary>
        private bool TryEnsureTemplate(Transform hint, bool force)
        {
            CrabResources res = CrabResources.Get(Kind, hint, force);
            if (res != null && res.template != null)
            {
                crab = res.template;
                return true;
            }
            return false;
        }

        // The crab itself is always present on the skin.
        public override float GetPropertyChance(Pigeon.Math.Random rand, IUpgradable gear)
        {
            return 1f;
        }

        public override void ModifyProperties(ref string properties, Pigeon.Math.Random rand, IUpgradable gear, UpgradeInstance upgrade)
        {
            // Only River adds this line, and its value is rand.Next(3) + 1.
            if (Kind == CrabKind.River)
                UpgradeProperty.AddProperty(ref properties,
                    (KatanaLoc.Ru ? "<font=H>глазки</font>: " : "<font=H>eyes</font>: ") + ((rand.Next(3) + 1)));
        }

        /// <summary>River: draws the eye variant picked from the seed instead of the
        /// template's eye mesh.</summary>
        protected override void RenderPreviewMesh(in Matrix4x4 localToWorld, in RenderParams renderParams, Mesh mesh, int subMeshIndex, int seed)
        {
            // Falls back to the template mesh when no variant applies, for example when Peek finds
            // nothing loaded yet.
            Mesh drawn = mesh;
            if (Kind == CrabKind.River)
            {
                CrabResources res = CrabResources.Peek(Kind);
                Mesh[] variants;
                if (res != null && res.eyeVariants.TryGetValue(mesh, out variants) && variants != null && variants.Length > 0)
                {
                    // A separate Random built from ModifyPropertySeed(seed, 1) makes the pick
                    // depend on the seed alone. The modulo keeps the index inside the array.
                    Pigeon.Math.Random eyes = new Pigeon.Math.Random(Upgrade.ModifyPropertySeed(seed, 1));
                    Mesh sel = variants[eyes.Next(variants.Length) % variants.Length];
                    if (sel != null) drawn = sel;
                }
            }
            base.RenderPreviewMesh(in localToWorld, in renderParams, drawn, subMeshIndex, seed);
        }

        /// <summary>We mount the crab on the katana via hook; the base spawn is skipped.</summary>
        protected override GameObject SpawnInstance(IUpgradable gear, ref Pigeon.Math.Random rand, Player owner)
        {
            // Returning null means the base spawns nothing, and Attach does the mounting instead.
            return null;
        }

        /// <summary>Adds the materials of this gun's crab.</summary>
        public override void AddModifiableMaterials(IUpgradable gear, Player owner, List<Material> materials)
        {
            if (entries == null) return;
            Entry e;
            if (!(gear is Gun gun) || gun == null) return;
            // Only the materials cloned for this gun's entry are added, and null slots are
            // skipped.
            if (!entries.TryGetValue(gun, out e) || e.mats == null) return;
            for (int i = 0; i < e.mats.Length; i++)
                if (e.mats[i] != null) materials.Add(e.mats[i]);
        }

        /// <summary>
        /// The order of steps matters here. Prune first drops entries whose gun compares equal to
        /// null. Release then clears any earlier entry for this gun, so the Add below cannot hit a
        /// duplicate key. The entry is registered even without a model root, so OnModelBuilt can
        /// attach it later.
        /// </summary>
        public override void Apply(IUpgradable gear, Upgrade upgrade, int seed, ref Pigeon.Math.Random rand, Player owner,
            ref bool modifiedSkin, List<SkinOverrideMaterial> overrideMaterials)
        {
            // Skip override-material passes.
            if (overrideMaterials != null) return;

            if (!(gear is Gun gun) || gun == null) return;
            try
            {
                Prune();
                // Only River draws a variant, and % 3 keeps it in 0..2. For the other kinds the
                // personality below is the first value taken from rand.
                int variant = Kind == CrabKind.River ? rand.Next(3) % 3 : 0;

                float personality = rand.NextFloat();

                Release(gun);

                Transform root = KatanaCosmetics.GetModelRoot(gun);
                // If the template cannot be made, no entry is recorded, so OnModelBuilt ignores
                // this gun until the next Apply.
                if (!TryEnsureTemplate(root, force: true))
                    return;
                CrabResources res = CrabResources.Peek(Kind);
                if (res == null) return;

                Entry e = new Entry { gun = gun, variant = variant, personality = personality, mats = res.CloneMaterials() };
                (entries ?? (entries = new Dictionary<Gun, Entry>())).Add(gun, e);

                if (root != null)
                {
                    // When Apply attaches directly, layer, mask and first-person all come from the
                    // gun's own renderers.
                    GetStyle(root, out int layer, out uint mask, out ShadowCastingMode shadows, out bool fp);
                    Attach(e, root, layer, mask, shadows, fp);
                }
            }
            catch (Exception ex)
            {
                // Never throw out of a game-mutating Apply.
                KatanaPlugin.Logger?.LogError(string.Format("[Katana] crab Apply failed: {0}", ex));
            }
        }

        /// <summary>
        /// Releases this gun's crab, then prunes entries for destroyed guns, logging any exception
        /// instead of throwing.
        /// </summary>
        public override void Remove(IUpgradable gear, IUpgradable prefab, Upgrade upgrade, int seed, ref Pigeon.Math.Random rand, Player owner)
        {
            try
            {
                if (gear is Gun gun)
                    Release(gun);
                Prune();
            }
            catch (Exception ex)
            {
                KatanaPlugin.Logger?.LogError(string.Format("[Katana] crab Remove failed: {0}", ex));
            }
        }

        /// <summary>
        /// Uses the layer and mask passed in by the event but takes the shadow mode from the gun's
        /// renderers. Shadows are forced off for the owner's first-person model.
        /// </summary>
        internal void OnModelBuilt(Gun gun, Transform root, int layer, uint mask, bool ownerFirstPerson)
        {
            Entry e;
            if (entries == null || !entries.TryGetValue(gun, out e))
                return;
            // Re-attach on every built model; this also brings back a crab whose
            // GameObject was switched off.
            if (!TryEnsureTemplate(root, force: true))
                return;
            GetStyle(root, out _, out _, out ShadowCastingMode shadows, out _);
            if (ownerFirstPerson)
                shadows = ShadowCastingMode.Off;
            Attach(e, root, layer, mask, shadows, ownerFirstPerson);
        }

        /// <summary>
        /// Reuses the existing instance when it is already under this root, so repeated model-built
        /// events do not multiply crabs.
        /// </summary>
        private void Attach(Entry e, Transform root, int layer, uint mask, ShadowCastingMode shadows, bool firstPerson)
        {
            CrabResources res = CrabResources.Peek(Kind);
            if (res == null || res.template == null) return;

            if (e.go == null || e.go.transform.parent != root)
            {
                if (e.go != null)
                    UnityEngine.Object.Destroy(e.go);
                e.go = UnityEngine.Object.Instantiate(res.template, root);
                e.go.name = "[KatanaCrab] " + Kind;
            }

            Transform t = e.go.transform;
            // Ghost sits at the root's origin, while every other kind uses the anchor pose. Scale
            // is reset to one in both cases.
            if (Kind == CrabKind.Ghost)
            {
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
            }
            else
            {
                AnchorPose(root, out Vector3 ap, out Quaternion ar);
                t.localPosition = ap;
                t.localRotation = ar;
            }
            t.localScale = Vector3.one;

            if (!e.go.activeSelf)
                e.go.SetActive(true);

            // Passing true includes inactive children, so hidden parts also end up on the live
            // layer.
            Transform[] kids = e.go.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < kids.Length; i++)
                kids[i].gameObject.layer = layer;

            MeshRenderer[] mrs = e.go.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < mrs.Length; i++)
            {
                MeshRenderer mr = mrs[i];
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                Mesh[] lidVariants;
                // The eye mesh is swapped first, so the slotMap lookup below is keyed by the
                // swapped mesh. The variant index is bounds-checked against the list.
                if (mf != null && res.eyeVariants.TryGetValue(mf.sharedMesh, out lidVariants)
                    && lidVariants != null && e.variant < lidVariants.Length && lidVariants[e.variant] != null)
                    mf.sharedMesh = lidVariants[e.variant];
                int[] slots;
                if (mf != null && mf.sharedMesh != null && res.slotMap.TryGetValue(mf.sharedMesh, out slots))
                {
                    // Each slot takes the entry's clone, or the shared palette material when the
                    // clone is null. For example, slots {2, 0} give [mats[2] ?? palette[2],
                    // mats[0] ?? palette[0]].
                    Material[] set = new Material[slots.Length];
                    for (int s = 0; s < slots.Length; s++)
                        set[s] = e.mats[slots[s]] ?? res.palette[slots[s]];
                    mr.sharedMaterials = set;
                }
                mr.renderingLayerMask = mask;
                mr.shadowCastingMode = shadows;
                // First-person renders neither cast nor receive shadows.
                mr.receiveShadows = !firstPerson;
                mr.enabled = true;
            }

            KatanaCrabRig rig = e.go.GetComponent<KatanaCrabRig>();
            if (rig == null)
                rig = e.go.AddComponent<KatanaCrabRig>();
            // Init runs on every attach, so a reused rig gets the current root, layer and mask.
            rig.Init(Kind, e.gun, root, e.mats, e.personality, layer, mask, firstPerson);
        }

        internal static void AnchorPose(Transform root, out Vector3 pos, out Quaternion rot)
        {
            // Transform.Find with a plain name searches only the direct children of root.
            Transform anchor = root != null ? root.Find(AnchorName) : null;
            if (anchor != null)
            {
                pos = anchor.localPosition;
                rot = anchor.localRotation;
                return;
            }
            pos = DefaultAnchorPos;
            rot = Quaternion.identity;
        }

        /// <summary>Live layer + renderer settings to mirror from the gun's own renderers.</summary>
        private static void GetStyle(Transform root, out int layer, out uint mask, out ShadowCastingMode shadows, out bool fp)
        {
            // Defaults apply when no probe is found: the root's layer, mask 1 and shadows off.
            // Because fp is derived from shadows, it is then true.
            layer = root.gameObject.layer;
            mask = 1u;
            shadows = ShadowCastingMode.Off;
            Renderer probe = null;
            Transform blade = root.Find("blade");
            if (blade != null)
                probe = blade.GetComponent<Renderer>();
            if (probe == null)
            {
                Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    // Skips renderers under a KatanaCrabRig so the crab's own renderers are never
                    // copied back from.
                    if (rs[i] is MeshRenderer && rs[i].GetComponentInParent<KatanaCrabRig>() == null)
                    {
                        probe = rs[i];
                        break;
                    }
                }
            }
            if (probe != null)
            {
                layer = probe.gameObject.layer;
                mask = probe.renderingLayerMask;
                shadows = probe.shadowCastingMode;
            }
            fp = shadows == ShadowCastingMode.Off;
        }

        /// <summary>
        /// Destroys the instance and every cloned material, ignoring exceptions from each call, and
        /// nulls both fields so a second call does nothing.
        /// </summary>
        private static void Destroy(Entry e)
        {
            try
            {
                if (e.go != null)
                    UnityEngine.Object.Destroy(e.go);
            }
            catch { }
            e.go = null;
            if (e.mats != null)
                for (int i = 0; i < e.mats.Length; i++)
                {
                    try
                    {
                        if (e.mats[i] != null)
                            UnityEngine.Object.Destroy(e.mats[i]);
                    }
                    catch { }
                }
            e.mats = null;
        }

        private void Release(Gun gun)
        {
            Entry e;
            if (entries == null || !entries.TryGetValue(gun, out e))
                return;
            // The entry is removed before it is destroyed, so nothing can look up a half-destroyed
            // entry.
            entries.Remove(gun);
            Destroy(e);
        }

        private void Prune()
        {
            if (entries == null || entries.Count == 0)
                return;
            // Keys are collected first because the dictionary cannot be changed while it is being
            // enumerated. A key qualifies when it compares == null.
            List<Gun> dead = null;
            foreach (KeyValuePair<Gun, Entry> kv in entries)
                if (kv.Key == null)
                    (dead ?? (dead = new List<Gun>())).Add(kv.Key);
            if (dead == null)
                return;
            for (int i = 0; i < dead.Count; i++)
            {
                Entry e;
                if (entries.TryGetValue(dead[i], out e))
                    Destroy(e);
                entries.Remove(dead[i]);
            }
        }
    }
}
