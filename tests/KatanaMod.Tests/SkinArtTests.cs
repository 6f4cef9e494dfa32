using System.Collections.Generic;
using System.Linq;
using KatanaMod;
using UnityEngine;
using Xunit;

namespace KatanaMod.Tests
{
    // The cosmetic art: skin looks painted into pixels, the icon rasteriser, the crab designs.
    public class SkinArtTests
    {
        /// <summary>
        /// Copies every field except rarity, so any icon difference comes from rarity alone; a
        /// field added to KatanaSkinLook must be copied here too.
        /// </summary>
        private static KatanaSkinLook WithRarity(KatanaSkinLook l, Rarity r) => new KatanaSkinLook
        {
            id = l.id, name = l.name, nameEn = l.nameEn, rarity = r, blade = l.blade, handle = l.handle,
            fittings = l.fittings, fx = l.fx, iconGlow = l.iconGlow, hueShiftsAccents = l.hueShiftsAccents, variants = l.variants,
        };

        [Fact]
        public void HueVariantRepaintsOnlyTheAccents()
        {
            // Neon Night: variant 1 turns the neon 0.40 of the hue wheel, the steel stays.
            var neon = KatanaSkinLooks.Get(940405);
            // Neon Night's variant 1 gets its own blade texture, unlike Star Abyss below.
            Assert.Equal(1, KatanaSkinWorker.TextureVariant(neon, 1, KatanaVisual.Part.Blade));
            var v0 = KatanaSkinPaint.Paint(neon, 0, KatanaVisual.Part.Blade);
            var v1 = KatanaSkinPaint.Paint(neon, 1, KatanaVisual.Part.Blade);
            // 128 * 512 = 65536 pixels, so index 200 * 128 + 2 is row 200, column 2 if rows are
            // 128 wide.
            Assert.Equal(128 * 512, v0.albedo.Length);
            int back = 200 * 128 + 2;   // the mune, not an accent
            Assert.Equal(v0.albedo[back], v1.albedo[back]);
            // The same pixel matching while the arrays differ shows that only the accent pixels
            // were recoloured.
            Assert.NotEqual(v0.albedo, v1.albedo);

            // Star Abyss: its second variant is spectral only, so both share texture 0.
            var abyss = KatanaSkinLooks.Get(940408);
            // A variant that changes only the spectral value shares texture 0 rather than needing
            // a texture of its own.
            Assert.Equal(0, KatanaSkinWorker.TextureVariant(abyss, 1, KatanaVisual.Part.Blade));
            Assert.Equal(0.6f, abyss.Variant(1).spectral);
        }

        [Theory]
        [InlineData(0.56f, 1)]
        [InlineData(1.00f, 3)]
        public void VariantRollFollowsTheWeights(float roll, int variant)
        {
            var neon = KatanaSkinLooks.Get(940405);   // weights 0.55 / 0.20 / 0.15 / 0.10
            // Cumulative weights are 0.55, 0.75, 0.90 and 1.00, so a roll of 0.56 falls just past
            // the first bound into variant 1. A roll of exactly 1.00 must still land on the last
            // variant, 3.
            Assert.Equal(variant, neon.PickVariant(roll));
            Assert.Equal(0.20f, neon.VariantProbability(1), 3);
        }

        [Fact]
        public void IconDecorationGrowsWithRarity()
        {
            var look = KatanaSkinLooks.Get(940408);
            // RenderPixels returns null on failure and gives the reason through its out string,
            // which the asserts below use as the failure message.
            Color32[] common = KatanaSkinIcons.RenderPixels(WithRarity(look, Rarity.COMMON), out var r0);
            Color32[] rare = KatanaSkinIcons.RenderPixels(WithRarity(look, Rarity.RARE), out var r1);
            Color32[] legend = KatanaSkinIcons.RenderPixels(WithRarity(look, Rarity.LEGENDARY), out var r2);
            Assert.True(common != null, r0);
            Assert.True(rare != null, r1);
            Assert.True(legend != null, r2);
            // Counts every pixel with any alpha, including a faint glow.
            int Covered(Color32[] px) => px.Count(p => p.a > 0);
            // Experimental and up: a glow around the sword; Masterpiece: sparkles on top.
            Assert.True(Covered(rare) > Covered(common));
            Assert.NotEqual(rare, legend);
            // Sparkles may add little coverage beyond the glow, so total alpha is compared
            // instead.
            Assert.True(legend.Sum(p => p.a) > rare.Sum(p => p.a));
        }

        /// <summary>
        /// A rectangle in the x = 0 plane spanning z0..z1 by y0..y1, drawn as two triangles with a
        /// single red texel.
        /// </summary>
        private static KatanaVisual.IconPart Quad(float z0, float z1, float y0, float y1) => new KatanaVisual.IconPart
        {
            Name = "quad",
            Vertices = new[] { new Vector3(0, y0, z0), new Vector3(0, y0, z1), new Vector3(0, y1, z1), new Vector3(0, y1, z0) },
            Triangles = new[] { 0, 1, 2, 0, 2, 3 },
            Albedo = new[] { new Color32(200, 40, 40, 255) },
            TexWidth = 1, TexHeight = 1,
            ShadowTint = new Color(0.6f, 0.6f, 0.6f, 1f),
        };

        [Fact]
        public void RasterDrawsThePartsInsideTheImage()
        {
            // A 2:1 quad fitted into a 64x32 image fills it up to the margin, centred.
            var px = KatanaIconRaster.Render(new List<KatanaVisual.IconPart> { Quad(-1f, 1f, 0f, 1f) }, 64, 32, 2, out var summary, out var reason);
            Assert.True(px != null, reason);
            Assert.Equal(64 * 32, px.Length);
            Assert.Contains("1 parts, 2 triangles", summary);
            // Row 16, column 32 is the centre pixel.
            Assert.Equal(255, px[16 * 64 + 32].a);
            // The 200/40/40 albedo stays red-dominant after shading.
            Assert.True(px[16 * 64 + 32].r > px[16 * 64 + 32].g);
            Assert.Equal(0, px[0].a);
            Assert.Equal(0, px[31 * 64 + 63].a);
        }

        [Theory]
        [InlineData("no parts")]
        [InlineData("bad size")]
        [InlineData("no usable triangles")]
        [InlineData("degenerate bounds")]
        public void RasterSaysWhyItCannotDraw(string why)
        {
            var parts = new List<KatanaVisual.IconPart> { Quad(-1f, 1f, 0f, 1f) };
            int w = 32;
            if (why == "no parts") parts.Clear();
            if (why == "bad size") w = 0;
            // The quad has only 4 vertices, so index 9 is out of range.
            if (why == "no usable triangles") parts[0].Triangles = new[] { 0, 1, 9 };
            // z0 == z1 gives the quad zero width.
            if (why == "degenerate bounds") parts[0] = Quad(0.5f, 0.5f, 0f, 1f);
            Assert.Null(KatanaIconRaster.Render(parts, w, 32, 2, out _, out var reason));
            // Each case name must be the leading text of Render's reason.
            Assert.StartsWith(why, reason);
        }

        /// <summary>
        /// One case per CrabKind value, so a newly added kind is tested without editing this file.
        /// </summary>
        public static IEnumerable<object[]> Kinds() => System.Enum.GetValues(typeof(CrabKind)).Cast<int>().Select(k => new object[] { k });

        [Theory]
        [MemberData(nameof(Kinds))]
        public void EveryCrabKindBuildsAndPaintsItsIcon(int k)
        {
            var kind = (CrabKind)k;
            var d = CrabDesigns.Build(kind);
            Assert.NotNull(d.Find("crab"));
            Assert.True(d.TriangleCount > 100);
            // Every slot the faces use has a palette entry.
            foreach (var p in d.parts.Where(p => p.geo != null))
                for (int s = 0; s < Geo.SlotCount; s++)
                    if (p.geo.T[s] != null && p.geo.T[s].Count > 0) Assert.True(d.palette[s].used, p.name + " uses " + (Slot)s);

            var px = KatanaCrabIcons.Paint(k, 64);
            Assert.Equal(64 * 64, px.Length);
            // More than an eighth of the pixels must be opaque, so more than 512 of 4096.
            Assert.True(px.Count(c => c.a > 0) > 64 * 64 / 8);
            Assert.Equal(0, px[0].a);
        }
    }
}
