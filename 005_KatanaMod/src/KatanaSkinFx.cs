using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// A look's live effects on one katana model: the blade's breathing glow (through the painted
    /// blade material's emission, so it follows the bright hamon and edge of the painted steel),
    /// the sheen that runs down the blade, and motes, sparkles and swing / hit / kill bursts on
    /// the crabs' cheap particle mesh (KatanaCrabFx). Scaled by Cosmetics.EffectsLevel.
    /// </summary>
    internal sealed class KatanaSkinFx : MonoBehaviour
    {
        private KatanaSkinLook look;
        private SkinFxSpec spec;
        private Material blade;
        private bool owner;
        private KatanaCrabFx particles;
        private const string Emission = "_EmissionColor";
        private int fxVersion = -1;
        private Color baseEmission;
        private bool emissive;

        // colours as this variant shows them
        private Color glowColor, sheenColor, mote1, mote2, spark1, spark2, aurora1, aurora2;

        private float time, swing, flare, sheenT = -1f, sheenTimer, trailTimer;
        private float moteBudget, sparkleBudget;

        /// <summary>
        /// Adds the effects object under the model root. Null when the look has nothing to animate
        /// or there is no root.
        /// </summary>
        public static KatanaSkinFx Attach(Transform root, KatanaSkinLook look, int variant, Material bladeMaterial, bool owner)
        {
            if (root == null || look == null || look.fx == null || !look.Animated) return null;
            var go = new GameObject("[Katana] skin fx") { layer = root.gameObject.layer };
            go.transform.SetParent(root, false);
            var fx = go.AddComponent<KatanaSkinFx>();
            fx.look = look;
            fx.spec = look.fx;
            fx.blade = bladeMaterial;
            fx.owner = owner;

            var s = look.fx;
            fx.glowColor = KatanaSkinPaint.Accent(look, variant, s.glowColor);
            fx.sheenColor = KatanaSkinPaint.Accent(look, variant, s.sheenColor.a > 0f ? s.sheenColor : Color.white);
            fx.mote1 = KatanaSkinPaint.Accent(look, variant, s.moteColor);
            fx.mote2 = KatanaSkinPaint.Accent(look, variant, s.moteColor2.a > 0f ? s.moteColor2 : s.moteColor);
            fx.spark1 = KatanaSkinPaint.Accent(look, variant, s.sparkleColor.a > 0f ? s.sparkleColor : Color.white);
            fx.spark2 = KatanaSkinPaint.Accent(look, variant, s.sparkleColor2.a > 0f ? s.sparkleColor2 : fx.spark1);
            var b = look.blade;
            fx.aurora1 = KatanaSkinPaint.Accent(look, variant, b != null && b.accent.a > 0f ? b.accent : fx.glowColor);
            fx.aurora2 = KatanaSkinPaint.Accent(look, variant, b != null && b.accent2.a > 0f ? b.accent2 : fx.aurora1);
            fx.sheenTimer = s.sheenPeriod;

            if (bladeMaterial != null)
            {
                if (s.glow != GlowStyle.None && bladeMaterial.HasProperty(Emission))
                {
                    fx.emissive = true;
                    fx.baseEmission = bladeMaterial.GetColor(Emission);
                    bladeMaterial.EnableKeyword("_EMISSION");
                }
            }

            bool wantsParticles = s.motes > 0 || s.sparkles > 0 || s.swingBurst > 0 || s.killBurst > 0 || s.trail || s.auroraBand || s.sheen;
            if (wantsParticles)
            {
                var r = KatanaVisual.FirstRenderer(root);
                fx.particles = KatanaCrabFx.Create(go.transform, go.layer, r != null ? r.renderingLayerMask : 1u);
            }
            fx.ApplyFxLevel();
            return fx;
        }

        private void ApplyFxLevel()
        {
            fxVersion = KatanaFxLevel.Version;
            if (particles != null)
            {
                particles.Density = KatanaFxLevel.ParticleMul(owner);
                if (particles.Density <= 0f) particles.Clear();
            }
        }

        // ---- events from KatanaCosmetics ------------------------------------

        public void OnSwing(int move)
        {
            // The finisher (move 2) and the special moves swing harder.
            float heavy = move >= 2 ? 1.5f : 1f;
            swing = 1f;
            if (spec.sheenOnSwing) sheenT = 0f;
            if (spec.trail) trailTimer = 0.3f;
            Burst(Mathf.RoundToInt(spec.swingBurst * heavy), 0.05f);
        }

        public void OnHit(bool heavy)
        {
            flare = Mathf.Max(flare, heavy ? 0.6f : 0.3f);
            Burst(Mathf.CeilToInt(spec.swingBurst * (heavy ? 1f : 0.5f)), 0.035f);
        }

        public void OnKill(int kills)
        {
            if (!spec.reactsToKills) return;
            flare = 1f;
            if (spec.sheen) sheenT = 0f;
            Burst(Mathf.RoundToInt(spec.killBurst * Mathf.Clamp(0.6f + 0.4f * kills, 1f, 2f)), 0.08f);
        }

        // ---- per frame ---------------------------------------------------------

        private void LateUpdate()
        {
            if (fxVersion != KatanaFxLevel.Version) ApplyFxLevel();
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0f) return;
            time += dt;
            swing = Mathf.Max(0f, swing - dt * 3f);
            flare = Mathf.Max(0f, flare - dt * 1.6f);
            trailTimer -= dt;

            // the timed sheen
            if (spec.sheen && spec.sheenPeriod > 0f)
            {
                sheenTimer -= dt;
                if (sheenTimer <= 0f) { sheenTimer = spec.sheenPeriod; sheenT = 0f; }
            }
            float sheen = 0f;
            if (sheenT >= 0f)
            {
                // The band runs from the guard to the tip in 0.45 s.
                sheenT += dt / 0.45f;
                sheen = Mathf.Sin(Mathf.Clamp01(sheenT) * Mathf.PI);
                if (particles != null && Random.value < 0.6f)
                    particles.Emit(OnBlade(sheenT * KatanaVisual.TipT, 0.3f + 0.4f * Random.value), Vector3.zero,
                        0.35f, 0.008f, sheenColor, KatanaCrabFx.Star, 0f);
                if (sheenT >= 1f) sheenT = -1f;
            }

            Glow(sheen);
            Particles(dt);
        }

        private void Glow(float sheen)
        {
            if (!emissive || blade == null) return;
            Color c = glowColor;
            if (spec.auroraColors)
                c = Color.Lerp(aurora1, aurora2, 0.5f + 0.5f * Mathf.Sin(time * 0.7f));
            if (spec.hueCycleAmplitude > 0f && spec.hueCyclePeriod > 0f)
            {
                Color.RGBToHSV(c, out float h, out float s, out float v);
                c = Color.HSVToRGB(Mathf.Repeat(h + spec.hueCycleAmplitude * Mathf.Sin(time * 6.2831855f / spec.hueCyclePeriod), 1f), s, v);
            }
            float pulse = 1f;
            if (spec.pulsePeriod > 0f)
            {
                float wave = 0.5f + 0.5f * Mathf.Sin(time * 6.2831855f / spec.pulsePeriod);
                // The hamon line breathes in a sharper beat than a glowing edge.
                if (spec.glow == GlowStyle.HamonLine) wave *= wave;
                pulse = 1f - spec.pulseDepth * KatanaFxLevel.PulseMul(owner) * wave;
            }
            float k = spec.glowIntensity * KatanaFxLevel.GlowMul(owner) * pulse + swing * 0.4f + flare * 1.2f;
            Color e = c * k + sheenColor * (sheen * 0.8f);
            e.a = 1f;
            blade.SetColor(Emission, e);
        }

        private void Particles(float dt)
        {
            if (particles == null) return;
            // Motes drift up off the blade, a few a second.
            if (spec.motes > 0)
            {
                moteBudget += spec.motes * 0.8f * dt;
                while (moteBudget >= 1f)
                {
                    moteBudget -= 1f;
                    Vector3 v = new Vector3(Random.Range(-0.01f, 0.01f), Random.Range(0.01f, 0.03f), Random.Range(-0.01f, 0.01f));
                    particles.Emit(OnBlade(Random.value, Random.value), v, Random.Range(1.2f, 2.2f), Random.Range(0.004f, 0.007f),
                        Color.Lerp(mote1, mote2, Random.value), KatanaCrabFx.Dot, 0.004f);
                }
            }
            // Sparkles twinkle on the steel, keeping about `sparkles` alive.
            if (spec.sparkles > 0)
            {
                sparkleBudget += spec.sparkles / 0.8f * dt;
                while (sparkleBudget >= 1f)
                {
                    sparkleBudget -= 1f;
                    Vector3 v = new Vector3(0f, 0f, spec.sparkleSpeed);
                    particles.Emit(OnBlade(Random.value, Random.value), v, Random.Range(0.5f, 0.9f), Random.Range(0.004f, 0.008f),
                        Color.Lerp(spark1, spark2, Random.value), KatanaCrabFx.Star, 0f);
                }
            }
            // The aurora band: a drifting line of colour along the flat.
            if (spec.auroraBand && Random.value < dt * 10f)
            {
                float t = Mathf.Repeat(time * 0.12f, 1f);
                particles.Emit(OnBlade(t, 0.35f), new Vector3(0f, 0.004f, 0.01f), 1.4f, 0.012f,
                    Color.Lerp(aurora1, aurora2, Random.value) * new Color(1f, 1f, 1f, 0.5f), KatanaCrabFx.Dot, 0f);
            }
            // After a swing, an afterimage trail along the blade.
            if (spec.trail && trailTimer > 0f)
                for (int i = 0; i < 2; i++)
                    particles.Emit(OnBlade(Random.value * KatanaVisual.TipT, 0.8f), Vector3.zero, 0.3f, 0.009f,
                        Color.Lerp(glowColor, sheenColor, Random.value), KatanaCrabFx.Dot, 0f);
        }

        private void Burst(int n, float speed)
        {
            if (particles == null || n <= 0) return;
            for (int i = 0; i < n; i++)
            {
                Vector3 v = Random.onUnitSphere * speed * Random.Range(0.5f, 1f);
                Color c = spec.sparkles > 0 ? Color.Lerp(spark1, spark2, Random.value) : Color.Lerp(mote1, mote2, Random.value);
                if (c.a <= 0f) c = glowColor;
                particles.Emit(OnBlade(0.3f + 0.7f * Random.value, Random.value), v, Random.Range(0.4f, 0.8f), Random.Range(0.005f, 0.01f),
                    c, Random.value < 0.4f ? KatanaCrabFx.Star : KatanaCrabFx.Dot, -0.02f);
            }
        }

        /// <summary>A point on the blade (t along it, u from back to edge) in the effects object's space.</summary>
        private static Vector3 OnBlade(float t, float u)
        {
            // The effects object sits at the model root, so the model's own coordinates apply.
            return KatanaVisual.BladePoint(Mathf.Clamp(t, 0f, KatanaVisual.TipT), u);
        }

        private void OnDestroy()
        {
            // Give the material back its own emission; it outlives these effects only when reused.
            if (emissive && blade != null) blade.SetColor(Emission, baseEmission);
        }
    }
}
