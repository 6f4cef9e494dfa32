/*
 * Turns the Specs table into eight skin cosmetic definitions with ids starting at FirstId, and
 * connects the KatanaCosmetics events to the crab code. Defs wires the events once; each
 * definition's properties and icon are lazy delegates. Properties keeps one KatanaCrabProperty per
 * kind in AllProperties, and the model-built handler walks that list so every property can
 * reattach its crab. Swing, hit and kill events are passed on through KatanaCrabRig.Broadcast.
 * Icons are painted once per kind and cached.
 */
using System;
using System.Collections.Generic;
using Pigeon.Math;
using Pigeon.Movement;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Katana crabs: eight skin upgrades that each attach a crab to the blade.
    /// Mounting and shading: KatanaCrabProperty.
    /// </summary>
    internal static class KatanaCrabs
    {
        /// <summary>
        /// Specs uses FirstId through FirstId + 7.
        /// </summary>
        public const int FirstId = 940411;

        /// <summary>
        /// Filled only by Properties, with at most one entry per kind; OnModelBuilt iterates it.
        /// </summary>
        internal static readonly List<KatanaCrabProperty> AllProperties = new List<KatanaCrabProperty>();

        public static KatanaCosmeticDef[] Defs()
        {
            // The hooks are wired before any property can exist, so no model-built event is
            // missed.
            Hook();
            KatanaCosmeticDef[] d = new KatanaCosmeticDef[Specs.Length];
            for (int i = 0; i < Specs.Length; i++)
            {
                // s is a fresh copy on each iteration, so each definition's lambdas see their own
                // kind.
                Spec s = Specs[i];
                d[i] = new KatanaCosmeticDef
                {
                    id = s.id,
                    nameRu = s.name,
                    nameEn = s.nameEn,
                    rarity = s.rarity,
                    type = SkinType.Skin,
                    properties = () => Properties(s.kind),
                    icon = () => Icon(s.kind),
                };
            }
            return d;
        }

        private static UpgradeProperty[] Properties(CrabKind kind)
        {
            // The same instance is handed out for a kind on every call, so its per-gun entries
            // stay in one object and AllProperties gets no duplicates.
            if (!propertyCache.TryGetValue(kind, out KatanaCrabProperty prop) || prop == null)
            {
                prop = new KatanaCrabProperty(kind);
                propertyCache[kind] = prop;
                AllProperties.Add(prop);
            }
            // The crab property is always first. The extra modifiers below are new objects on each
            // call.
            List<UpgradeProperty> list = new List<UpgradeProperty> { prop };
            try
            {
                switch (kind)
                {
                    case CrabKind.River:
                        // A linear curve from 0.02 to 0.09; at 0.5, for example, it gives 0.055.
                        list.Add(new SkinUpgradeProperty_Hue
                        {
                            chance = 0.30f,
                            curve = AnimationCurve.Linear(0f, 0.02f, 1f, 0.09f),
                        });
                        break;
                    case CrabKind.Hermit:
                        list.Add(new SkinUpgradeProperty_Saturation
                        {
                            chance = 0.30f,
                            curve = AnimationCurve.Linear(0f, 0.55f, 1f, 1.45f),
                        });
                        break;
                    case CrabKind.Paper:
                        list.Add(new SkinUpgradeProperty_Hue
                        {
                            chance = 0.50f,
                            curve = AnimationCurve.Linear(0f, 0.08f, 1f, 0.92f),
                        });
                        break;
                }
            }
            catch (Exception ex)
            {
                // The list already holds the crab, so a failed modifier leaves only the plain
                // crab.
                KatanaPlugin.Logger?.LogWarning(string.Format(
                    "[Katana] crab modifier setup failed ({0}); plain crab only.", ex.Message));
            }
            return list.ToArray();
        }

        private struct Spec
        {
            public int id;
            public string name;
            public string nameEn;
            public Rarity rarity;
            public CrabKind kind;
        }

        /// <summary>
        /// Entries are in id order, and Defs returns them in this order.
        /// </summary>
        private static readonly Spec[] Specs = new Spec[]
        {
            new Spec { id = FirstId,     name = "Крабик-страж",       nameEn = "Guard Crab",        rarity = Rarity.Common,    kind = CrabKind.Basic },
            new Spec { id = FirstId + 1, name = "Речной крабик",      nameEn = "River Crab",        rarity = Rarity.Common,    kind = CrabKind.River },
            new Spec { id = FirstId + 2, name = "Отшельник",          nameEn = "Hermit Crab",       rarity = Rarity.Rare,      kind = CrabKind.Hermit },
            new Spec { id = FirstId + 3, name = "Бумажный краб",      nameEn = "Paper Crab",        rarity = Rarity.Rare,      kind = CrabKind.Paper },
            new Spec { id = FirstId + 4, name = "Краб-фонарщик",      nameEn = "Lantern Crab",      rarity = Rarity.Epic,      kind = CrabKind.Lantern },
            new Spec { id = FirstId + 5, name = "Краб-ронин",         nameEn = "Ronin Crab",        rarity = Rarity.Epic,      kind = CrabKind.Ronin },
            new Spec { id = FirstId + 6, name = "Золотой краб удачи", nameEn = "Golden Lucky Crab",  rarity = Rarity.Legendary, kind = CrabKind.Golden },
            new Spec { id = FirstId + 7, name = "Призрачный краб",    nameEn = "Ghost Crab",        rarity = Rarity.Legendary, kind = CrabKind.Ghost },
        };
        private static readonly Dictionary<CrabKind, KatanaCrabProperty> propertyCache =
            new Dictionary<CrabKind, KatanaCrabProperty>();
        private static readonly Dictionary<CrabKind, Texture2D> iconCache =
            new Dictionary<CrabKind, Texture2D>();

        /// <summary>
        /// Guards against subscribing twice. The handlers are never removed.
        /// </summary>
        private static bool hooked;
        private static void Hook()
        {
            if (hooked) return;
            hooked = true;
            KatanaCosmetics.ModelBuilt += (gun, root, layer, mask, own) => OnModelBuilt(gun, root, layer, mask, own);
            KatanaCosmetics.Swing += (gun, move) =>
                KatanaCrabRig.Broadcast(gun, r => r.OnSwing(move));
            // The hit point is dropped, and only the heavy flag reaches the rigs.
            KatanaCosmetics.Hit += (gun, point, heavy) =>
                KatanaCrabRig.Broadcast(gun, r => r.OnHit(heavy));
            KatanaCosmetics.Kill += (gun, kills) =>
                KatanaCrabRig.Broadcast(gun, r => r.OnKill(kills));
        }

        private static void OnModelBuilt(Gun gun, Transform root, int layer, uint mask, bool ownerFirstPerson)
        {
            if (gun == null || root == null) return;
            for (int i = 0; i < AllProperties.Count; i++)
            {
                // Each property runs in its own try, so one failure does not stop the others.
                // Properties with no entry for this gun return at once.
                try { AllProperties[i].OnModelBuilt(gun, root, layer, mask, ownerFirstPerson); }
                catch (Exception ex)
                {
                    KatanaPlugin.Logger?.LogError(string.Format("[Katana] crab attach failed: {0}", ex));
                }
            }
        }

        /// <summary>Crab pose in the space of <paramref name="katanaRoot"/>'s parent, with the
        /// anchor offset scaled by the root's x scale.</summary>
        public static void GetPreviewPlacement(Transform katanaRoot, out Vector3 localPosition, out Quaternion localRotation, out float scale)
        {
            KatanaCrabProperty.AnchorPose(katanaRoot, out Vector3 ap, out Quaternion ar);
            scale = katanaRoot != null ? katanaRoot.localScale.x : 1f;
            if (katanaRoot == null)
            {
                localPosition = ap;
                localRotation = ar;
                return;
            }
            // Only the x scale is used. With a root at (1,0,0), identity rotation, x scale 2 and
            // the default anchor, the crab lands at (1, 0.104, 0.152).
            localPosition = katanaRoot.localPosition + katanaRoot.localRotation * (ap * scale);
            localRotation = katanaRoot.localRotation * ar;
        }

        /// <summary>One-time icon paint, cached per kind.</summary>
        private static Texture2D Icon(CrabKind kind)
        {
            Texture2D cached;
            if (iconCache.TryGetValue(kind, out cached) && cached != null)
                return cached;
            // iconCache is written last, so after an exception nothing is stored and the next call
            // paints again.
            try
            {
                Color32[] data = KatanaCrabIcons.Paint((int)kind, 128);
                Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "katana_crab_icon_" + kind };
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                cached = t;
                cached.SetPixels32(data);
                cached.Apply(false, false);
                // Keeps the texture from being unloaded as an unused asset while only this cache
                // refers to it.
                cached.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                iconCache[kind] = cached;
            }
            catch (Exception ex)
            {
                KatanaPlugin.Logger?.LogWarning(string.Format("[Katana] crab icon {0} failed: {1}", kind, ex.Message));
            }
            return cached;
        }
    }
}
