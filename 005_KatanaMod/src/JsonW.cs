using System;
using System.Globalization;
using System.Text;

namespace KatanaMod
{
    /// <summary>
    /// Small JSON writer that places the commas itself. Numbers are written with the
    /// invariant culture and trimmed to the requested decimals.
    /// Not thread-safe; use one instance per writer thread.
    /// </summary>
    internal sealed class JsonW
    {
        /// <summary>
        /// Invariant culture always writes '.' as the decimal separator, whatever the game's
        /// locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly string[] Fmt = BuildFormats();

        static string[] BuildFormats()
        {
            string[] f = new string[10];
            f[0] = "0";
            // Fmt[i] allows up to i decimals with trailing zeros dropped. For example, 1.5 with 6
            // decimals is written "1.5", and Fmt[0] rounds to an integer.
            for (int i = 1; i < 10; i++) f[i] = "0." + new string('#', i);
            return f;
        }

        public readonly StringBuilder sb;

        public JsonW(int capacity = 4096) { sb = new StringBuilder(capacity); }

        public int Length { get { return sb.Length; } }
        public override string ToString() { return sb.ToString(); }

        public static void Esc(StringBuilder sb, string s)
        {
            sb.Append('"');
            int n = s.Length;
            for (int i = 0; i < n; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); continue;
                    case '\\': sb.Append("\\\\"); continue;
                    case '\n': sb.Append("\\n"); continue;
                    case '\r': sb.Append("\\r"); continue;
                    case '\t': sb.Append("\\t"); continue;
                }
                if (c < 0x20 || c == 0x2028 || c == 0x2029)
                    sb.Append("\\u").Append(((int)c).ToString("x4", Inv));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        public static string Quote(string s)
        {
            var sb = new StringBuilder(s == null ? 4 : s.Length + 2);
            if (s == null) sb.Append("null"); else Esc(sb, s);
            return sb.ToString();
        }

        // ---------------- flow ----------------

        readonly System.Collections.Generic.List<bool> first = new System.Collections.Generic.List<bool>();
        /// <summary>
        /// Set by Key, so that the value right after it does not get a comma.
        /// </summary>
        bool afterKey;   // suppress the comma between a key and its value

        /// <summary>
        /// Called before every value or key. It writes a comma unless this is the first item in the
        /// open container, or the value follows a key.
        /// </summary>
        void Pre()
        {
            if (afterKey) { afterKey = false; return; }
            // first has one entry per open object or array, so its last entry tracks the innermost
            // container.
            int d = first.Count - 1;
            if (d >= 0) { if (!first[d]) sb.Append(','); first[d] = false; }
        }

        public JsonW Obj() { Pre(); sb.Append('{'); first.Add(true); return this; }
        /// <summary>
        /// Every Obj or Arr must be closed by its matching End call. The nesting stack is not
        /// checked for type.
        /// </summary>
        public JsonW EndObj() { first.RemoveAt(first.Count - 1); sb.Append('}'); return this; }
        public JsonW Arr() { Pre(); sb.Append('['); first.Add(true); return this; }
        public JsonW EndArr() { first.RemoveAt(first.Count - 1); sb.Append(']'); return this; }

        /// <summary>Emit an explicit newline (between array elements and objects).</summary>
        public JsonW Nl() { sb.Append('\n'); return this; }

        public JsonW Key(string k) { Pre(); Esc(sb, k); sb.Append(':'); afterKey = true; return this; }

        // ---------------- values ----------------

        public JsonW Str(string s) { Pre(); if (s == null) sb.Append("null"); else Esc(sb, s); return this; }
        public JsonW Bool(bool b) { Pre(); sb.Append(b ? "true" : "false"); return this; }
        public JsonW Null() { Pre(); sb.Append("null"); return this; }
        public JsonW Int(long v) { Pre(); sb.Append(v.ToString(Inv)); return this; }
        /// <summary>A value that is already valid JSON (precomputed string, e.g. from a helper).</summary>
        public JsonW Raw(string json) { Pre(); sb.Append(string.IsNullOrEmpty(json) ? "null" : json); return this; }

        public JsonW Val(double v, int decimals = 6)
        {
            Pre();
            AppendNum(sb, v, decimals);
            return this;
        }

        /// <summary>Finite, trimmed decimal with the requested precision (no exponent, no NaN/Infinity).</summary>
        public static void AppendNum(StringBuilder sb, double v, int decimals)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) { sb.Append("null"); return; }
            // decimals is clamped to 0..9 because Fmt only has 10 entries.
            if (decimals < 0) decimals = 0; else if (decimals > 9) decimals = 9;
            string s = v.ToString(Fmt[decimals], Inv);
            // Rounding can produce "-0", for example -0.0000001 with 6 decimals, so it is
            // normalized to "0".
            if (s == "-0") s = "0"; // small negative values that round to zero
            sb.Append(s);
        }

        public static string Num(double v, int decimals = 6)
        {
            var sb = new StringBuilder(16); AppendNum(sb, v, decimals); return sb.ToString();
        }

        /// <summary>Write a float array as a JSON array.</summary>
        public JsonW Nums(float[] a, int decimals = 6)
        {
            if (a == null) return Null();
            return Nums(a, 0, a.Length, decimals);
        }

        /// <summary>
        /// The caller must ensure that start+count lies within the array.
        /// </summary>
        public JsonW Nums(float[] a, int start, int count, int decimals = 6)
        {
            if (a == null) return Null();
            Pre();
            sb.Append('[');
            // Elements are joined directly without Pre, because the array is not pushed onto the
            // nesting stack.
            for (int i = 0; i < count; i++)
            {
                if (i > 0) sb.Append(',');
                AppendNum(sb, a[start + i], decimals);
            }
            sb.Append(']');
            return this;
        }

        /// <summary>int[] as a JSON array (indices, tris, bones).</summary>
        public JsonW Ints(int[] a)
        {
            if (a == null) return Null();
            Pre();
            sb.Append('[');
            for (int i = 0; i < a.Length; i++) { if (i > 0) sb.Append(','); sb.Append(a[i].ToString(Inv)); }
            sb.Append(']');
            return this;
        }

        /// <summary>String[] as a JSON array of strings (null if the array is null, so
        /// "not specified" stays distinct from "empty" at every call site).</summary>
        public JsonW Strs(System.Collections.Generic.IList<string> a)
        {
            if (a == null) return Null();
            Arr();
            foreach (string s in a) Str(s);
            return EndArr();
        }

        // ---------------- common convenience ----------------

        public JsonW KStr(string k, string v) { return Key(k).Str(v); }
        public JsonW KNum(string k, double v, int decimals = 6) { return Key(k).Val(v, decimals); }
        public JsonW KInt(string k, long v) { return Key(k).Int(v); }
        public JsonW KBool(string k, bool v) { return Key(k).Bool(v); }
        public JsonW KNums(string k, float[] v, int decimals = 6) { return Key(k).Nums(v, decimals); }
    }
}
