/*
 * Parses compact, space-separated "position:value" text into Unity gradients and animation curves,
 * so colour and size profiles can be written as short strings. Grad and Curve split each token at
 * its colon and pass the numbers to F and the colours to Hex.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace KatanaMod
{
    internal static class FxUtil
    {
        /// <summary>
        /// Colour tokens are time:colour and alpha tokens are time:alpha; for example, colors
        /// "0:ff8000 1:.15" fades from orange to a 0.15 grey. Every non-empty token needs a colon,
        /// or Substring(0, -1) throws.
        /// </summary>
        public static Gradient Grad(string colors, string alphas)
        {
            var ck = new List<GradientColorKey>();
            foreach (var kv in colors.Split(' '))
            {
                // Empty tokens produced by repeated spaces are skipped.
                if (kv.Length == 0) continue;
                int i = kv.IndexOf(':');
                ck.Add(new GradientColorKey(Hex(kv.Substring(i + 1)), F(kv.Substring(0, i))));
            }
            var ak = new List<GradientAlphaKey>();
            foreach (var kv in alphas.Split(' '))
            {
                if (kv.Length == 0) continue;
                int i = kv.IndexOf(':');
                ak.Add(new GradientAlphaKey(F(kv.Substring(i + 1)), F(kv.Substring(0, i))));
            }
            if (ck.Count == 1) ck.Add(new GradientColorKey(ck[0].color, 1f));   // single key: extend so every sample has a colour
            if (ak.Count == 1) ak.Add(new GradientAlphaKey(ak[0].alpha, 1f));
            Gradient g = new Gradient();
            g.SetKeys(ck.ToArray(), ak.ToArray());
            return g;
        }

        /// <summary>
        /// Tokens are time:value, for example "0:1 .5:.3 1:0"; each key's tangents are then
        /// smoothed with weight 0, giving an eased curve through the points.
        /// </summary>
        public static AnimationCurve Curve(string spec)
        {
            var keys = new List<Keyframe>();
            foreach (var kv in spec.Split(' '))
            {
                if (kv.Length == 0) continue;
                int i = kv.IndexOf(':');
                keys.Add(new Keyframe(F(kv.Substring(0, i)), F(kv.Substring(i + 1))));
            }
            var c = new AnimationCurve(keys.ToArray());
            for (int i = 0; i < c.length; i++) c.SmoothTangents(i, 0f);
            return c;
        }

        /// <summary>
        /// Accepts a missing leading zero, so ".5" becomes "0.5" and "-.5" becomes "-0.5";
        /// invariant culture keeps '.' as the decimal separator on any locale.
        /// </summary>
        private static float F(string s) => float.Parse(s.StartsWith(".") ? "0" + s : (s.StartsWith("-.") ? "-0" + s.Substring(1) : s), CultureInfo.InvariantCulture);
        private static Color Hex(string h)
        {
            // For example "ff8000" gives (1, 0.502, 0). Only the low 24 bits are used, and alpha
            // is always 1.
            // A leading '#' is skipped, and a token shorter than six digits is a grey level: ".15"
            // gives (0.15, 0.15, 0.15).
            if (h.Length < 6) { float g = F(h); return new Color(g, g, g, 1f); }
            int v = Convert.ToInt32(h.TrimStart('#'), 16);
            return new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f, 1f);
        }
    }
}
