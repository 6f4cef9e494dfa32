/*
 * Renders one catalog look as a katana skin, picking a variant of that look from the caller's
 * random generator. When the look exists, the chance, name tag and apply paths each draw one float
 * from rand and pass it to PickVariant. Apply paints override materials as a preview when a list
 * is given, or paints the live weapon otherwise. Remove and the material-list methods depend only
 * on lookId, and errors from colouring, applying or removing are caught so they do not escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Pigeon.Movement;
using UnityEngine;

namespace KatanaMod {
    [Serializable]
    internal sealed class KatanaSkinMaterial : SkinUpgradeProperty, ISkinMaterialProperty {
        /// <summary>Which look (catalog entry) this skin renders.</summary>
        public int lookId;

        public override float Chance => 1f; // the per-look variant meter carries the real odds

        public int MaterialCount => 3;
        public Material GetMaterialAt(int index) => KatanaSkins.CatalogPartMaterial(index);

        private KatanaSkinLook Look => KatanaSkinLooks.Get(lookId);

        /// <summary>The rolled variant's probability; 1 for the base variant or when the look is missing.</summary>
        public override float GetPropertyChance(Pigeon.Math.Random rand, IUpgradable gear) {
            KatanaSkinLook look = Look;
            if (look == null) return 1f;
            int v = look.PickVariant(rand.NextFloat());
            // Variant 0 is the base look and reports 1, so only rarer variants lower the chance
            // the upgrade reports.
            return v == 0 ? 1f : look.VariantProbability(v);
        }

        /// <summary>Tags the rolled variant's suffix as a modifier coloured by the look's rarity.
        /// No tag when the suffix is empty or already part of the name.</summary>
        public override string GetNameModifier(Upgrade upgrade, string name, Pigeon.Math.Random rand, int seed, out ModifierInfo info) {
            info = default;
            KatanaSkinLook look = Look;
            if (look == null) return null;
            SkinVariant v = look.Variant(look.PickVariant(rand.NextFloat()));
            // Russian locale, or an empty English suffix, falls back to suffix; otherwise suffixEn
            // is used, and that text also becomes the modifier ID.
            string modifierId = KatanaLoc.Ru || string.IsNullOrEmpty(v.suffixEn) ? v.suffix : v.suffixEn;
            // Skipping a suffix the name already contains keeps the tag from appearing twice.
            if (string.IsNullOrEmpty(modifierId) || (name != null && name.Contains(modifierId))) return null;
            info.ID = modifierId;
            try { return SkinUpgradeProperty.ColorizeModifierUsingRarity(modifierId, look.rarity, ref info.Color); }
            catch { return modifierId; } // plain tag still shows
        }

        public override void Apply(IUpgradable gear, Upgrade upgrade, int seed, ref Pigeon.Math.Random rand, Player owner, ref bool modifiedSkin, List<SkinOverrideMaterial> overrideMaterials) {
            KatanaSkinLook look = Look;
            if (look == null) return;
            int variant = look.PickVariant(rand.NextFloat());
            // The flag is set before the try, so a failed apply is still reported as a modified
            // skin.
            modifiedSkin = true;
            try {
                if (overrideMaterials != null)
                    KatanaSkins.ApplyPreview(look, variant, overrideMaterials);
                else
                    KatanaSkins.ApplyLive(gear, look, variant);
            } catch (Exception e) { KatanaPlugin.Logger?.LogWarning($"[Katana] Skin {lookId} apply failed: {e}"); }
        }

        public override void Remove(IUpgradable gear, IUpgradable prefab, Upgrade upgrade, int seed, ref Pigeon.Math.Random rand, Player owner) {
            try { KatanaSkins.RemoveLive(gear, lookId); }
            catch (Exception e) { KatanaPlugin.Logger?.LogWarning($"[Katana] Skin {lookId} remove failed: {e.Message}"); }
        }
        public override void AddModifiableMaterials(IUpgradable gear, Player owner, List<Material> materials) {
            // With no range given, n only absorbs the running index that AddInstances takes by
            // reference.
            int n = 0;
            KatanaSkins.AddInstances(gear, lookId, materials, null, ref n);
        }
        public void AddInstancesToList(IUpgradable gear, Player player, List<Material> materialBuffer, Range<int>? materialRange, ref int matRangeIndex) {
            KatanaSkins.AddInstances(gear, lookId, materialBuffer, materialRange, ref matRangeIndex);
        }
    }
}
