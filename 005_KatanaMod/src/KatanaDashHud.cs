/*
 * Shows a centred HUD readout for the local KatanaBehaviour: either a dash recharge timer with a
 * thin progress bar, or a parry gauge with a fill bar when parry replaces the dash. Update runs
 * each frame and watches for the moment the dash stops recharging, then stamps readyAt so OnGUI
 * can fade a short "ready" message. OnGUI draws only during the Repaint pass and sends gauge mode
 * to DrawGauge. The static text builders are pure. Both paths cache their label string behind an
 * integer key, so a new string is built only when that key changes.
 */
using System;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Draws the dash cooldown readout, or the parry gauge when parry replaces the dash.
    /// Reads KatanaBehaviour state only. Purely a HUD element.
    /// </summary>
    internal sealed class KatanaDashHud : MonoBehaviour
    {
        /// <summary>
        /// Starts far in the past so sinceReady is large at startup and no ready flash shows before
        /// a real cooldown has ended.
        /// </summary>
        private float readyAt = -100f;
        private readonly char[] buf = new char[16];
        // Cooldown text is rebuilt only when the displayed value changes, else the cached
        // string is reused.
        private string text = "";
        /// <summary>
        /// Holds a packed key, not raw tenths: positive keys are cooldown states, keys from -2 down
        /// are ready states, and -1 matches neither, so the first draw always builds text.
        /// </summary>
        private int lastTenths = -1;


        // Parry-gauge text: the number is built into a reused char[] and the string is only
        // rebuilt when the displayed number, state or language changes.
        private readonly char[] gaugeBuf = new char[8];
        private string gaugeText = "";
        /// <summary>
        /// Packs gauge percent, text state and language; int.MinValue can never equal a packed key,
        /// so the first DrawGauge call always builds text.
        /// </summary>
        private int gaugeKey = int.MinValue;

        /// <summary>
        /// Seconds the ready text takes to fade from full opacity to gone after the cooldown ends.
        /// </summary>
        private const float ReadyFlash = 0.7f;

        // Flash windows (s) for the transient event readouts, and the fade once the gauge is full.
        private const float PerfectFlash = 0.6f;
        private const float BreakFlash   = 0.9f;
        private const float DenyFlash    = 0.45f;
        private const float FullFlash    = 0.7f;
        private GUIStyle label;
        /// <summary>
        /// Font size the cached label style was built with; the style is rebuilt when the
        /// screen-scaled size differs.
        /// </summary>
        private int labelSize;
        private bool wasCooling;
        /// <summary>
        /// Stops a failure that repeats every frame from filling the log; only the first exception
        /// is written.
        /// </summary>
        private bool loggedError;

        /// <summary>
        /// Ticks localisation each frame, then sets readyAt on the exact frame the dash goes from
        /// recharging to not recharging while a local behaviour exists.
        /// </summary>
        private void Update()
        {
            KatanaLoc.Tick();

            // Track the cooldown → ready transition for the ready flash.
            try
            {
                KatanaBehaviour k = KatanaBehaviour.LocalActive;
                bool cooling = k != null && k.DashRechargeRemaining > 0f;
                // Requiring k != null keeps a lost behaviour from looking like a finished cooldown
                // and setting off the flash.
                if (wasCooling && !cooling && k != null) { readyAt = Time.time; }
                wasCooling = cooling;
            }
            catch { }
        }

        // Gauge text states: 0 normal, 1 perfect parry, 2 guard broken, 3 full / ready.
        internal static string GaugeText(int state, string num, bool ru)
        {
            // Checked from state 3 down; the caller computes the state, and any value outside 1 to
            // 3 gives the plain gauge text.
            if (state == 3) { return ru ? ("Парирование готово " + num) : ("Parry ready " + num); }
            if (state == 2) { return ru ? "Защита сломлена!" : "Guard broken!"; }
            if (state == 1) { return ru ? "Идеальное парирование!" : "Perfect parry!"; }
            return ru ? ("Парирование " + num) : ("Parry " + num);
        }

        /// <summary>
        /// Example: tenths 13, charges 1, max 2 gives "Dash 1/2  ·  next 1.3 s". Charges 0 gives
        /// "Dash 1.3 s  [0/2]", and with max 1 the result is just "Dash 1.3 s".
        /// </summary>
        internal static string CooldownText(int tenths, int charges, int maxCharges, bool ru)
        {
            string name = ru ? "Рывок" : "Dash";
            string time = (tenths / 10).ToString() + "." + (tenths % 10).ToString() + (ru ? " с" : " s");
            if (maxCharges <= 1) { return name + " " + time; }
            if (charges <= 0) { return name + " " + time + "  [0/" + maxCharges.ToString() + "]"; }
            return name + " " + charges.ToString() + "/" + maxCharges.ToString()
                + (ru ? "  ·  следующий " : "  ·  next ") + time;
        }

        /// <summary>
        /// With more than one charge the count is shown full, e.g. max 3 gives "Dash ready  [3/3]".
        /// </summary>
        internal static string ReadyText(int maxCharges, bool ru)
        {
            string ready = ru ? "Рывок готов" : "Dash ready";
            if (maxCharges <= 1) { return ready; }
            return ready + "  [" + maxCharges.ToString() + "/" + maxCharges.ToString() + "]";
        }

        /// <summary>
        /// Draws the label, drop shadow, bar, shimmer and break tick in one pass. Every colour
        /// takes the alpha `visible`, so the whole widget fades together.
        /// </summary>
        private void DrawGauge(KatanaBehaviour k)
        {
            float now = Time.time;
            float g   = k.ParryGauge;
            float cap = Mathf.Max(1f, k.ParryGaugeMax);

            bool stance = k.StanceActive;
            bool broken = k.ParryGaugeBroken;
            bool perfect = k.InPerfectWindow;
            float perfAge  = now - k.LastPerfectParryTime;
            float breakAge = now - k.LastGuardBreakTime;
            float denyAge  = now - k.LastGuardDenyTime;
            float fullAge  = now - k.LastGuardFullTime;

            // The 0.001 tolerance treats a float gauge that has stopped just under capacity as
            // full.
            bool full = g >= cap - 0.001f;

            // Once the guard is full outside stance, the gauge fades out.
            float visible = 1f;
            bool perfRecent    = perfAge < PerfectFlash;
            bool breakRecent   = breakAge < BreakFlash;
            bool denyRecent    = denyAge  < DenyFlash;
            // Fades from the later of the gauge filling or a perfect parry. At 0.35 s linger
            // visible is 0.5, and from 0.7 s on nothing is drawn.
            if (!stance && full && !broken)
            {
                float linger = Mathf.Min(fullAge, perfAge);
                visible = Mathf.Clamp01(1f - linger / FullFlash);
                if (visible <= 0f) { return; }
            }

            // Scale relative to 1080p, never below 0.6, so on a 720p screen ui is 0.667 and the
            // font is 10.
            float ui = Mathf.Max(PerfectFlash, Screen.height / 1080f);
            int fontSize = Mathf.RoundToInt(15f * ui);            // game font, scales with UI
            // GUIStyle is built lazily inside OnGUI, where GUI.skin can be used, and reused until
            // the font size changes.
            if (label == null || labelSize != fontSize)
            {
                label = new GUIStyle(GUI.skin.label)
                {
                    fontSize = fontSize,
                    alignment = TextAnchor.LowerCenter,
                    fontStyle = FontStyle.Bold
                };
                labelSize = fontSize;
            }
            // Vertical position comes from the config offset.
            float cx = Screen.width * 0.5f;
            // The config offset is clamped to ±0.45 of screen height, so the centre stays on
            // screen. With no config entry it uses 0.09, just below mid-screen.
            float cy = Screen.height
                * (0.5f + Mathf.Clamp(KatanaPlugin.DashHudOffset != null
                    ? KatanaPlugin.DashHudOffset.Value : 0.09f, -0.45f, 0.45f));
            // Adding 0.001 before flooring stops a value like 44.9999 showing as 44. The clamp
            // keeps the number at three digits at most.
            int gInt = Mathf.Clamp(Mathf.FloorToInt(g + 0.001f), 0, 999);
            // A recent perfect parry wins over a recent guard break, and both win over the
            // full-and-idle "ready" state.
            int gState = perfRecent ? 1 : breakRecent ? 2 : (!stance && full ? 3 : 0);

            bool ru = KatanaLoc.Ru;
            // Gives a unique key because gState is below 4 and language is 0 or 1. For example
            // 45%, state 0, English gives (180+0)*2 = 360.
            int key = ((gInt * 4 + gState) * 2) + (ru ? 1 : 0);
            if (key != gaugeKey)
            {
                gaugeKey = key;
                // Writes decimal digits into the reused buffer without allocating. For 45 the
                // divisor starts at 10 and yields '4' then '5'. For 0 it yields a single '0'.
                int v = gInt, div = v >= 100 ? 100 : (v >= 10 ? 10 : 1), len = 0;
                while (div > 0) { gaugeBuf[len++] = (char)('0' + v / div); v %= div; div /= 10; }
                string num = new string(gaugeBuf, 0, len) + "%";
                gaugeText = GaugeText(gState, num, ru);
            }

            Color orange   = new Color(1.0f, 0.82f, 0.30f, visible);
            Color blue     = new Color(0.78f, 0.90f, 1.0f, visible);
            Color red      = new Color(1.00f, 0.32f, 0.26f, visible);
            Color cyan     = new Color(0.55f, 0.95f, 0.85f, visible);
            Color green    = new Color(0.6f, 1f, 0.65f, visible);

            bool atMin  = !broken && g <= 10.001f;
            // Colour priority: perfect parry orange, then broken or low (10 or less) red, then
            // in-stance blue, then full green, otherwise cyan.
            Color col = (perfect || perfRecent) ? orange : (broken || atMin) ? red : stance ? blue : full ? green : cyan;
            // The blend weight runs 0.5+0.5·cos(3π·t). It starts fully red and swings through one
            // and a half cycles, reaching the base colour at 0.45 s.
            if (denyRecent && !stance)
            {
                // denied: flash toward red
                col = Color.Lerp(col, new Color(1f, 0.15f, 0.10f, visible),
                    0.5f + 0.5f * Mathf.Cos(denyAge / DenyFlash * Mathf.PI * 3f));
            }

            Color prev = GUI.color;
            // The text box is 300·ui wide and centred on cx. The shadow copy is drawn first,
            // offset by 1.5·ui, so the coloured text covers it.
            Rect textRect = new Rect(cx - 150f * ui, cy - (fontSize + 6f) * 0.5f, 300f * ui, fontSize + 6f);
            GUI.color = new Color(0f, 0f, 0f, 0.8f * visible);
            GUI.Label(new Rect(textRect.x + 1.5f * ui, textRect.y + 1.5f * ui,
                textRect.width, textRect.height), gaugeText, label);
            GUI.color = col;
            GUI.Label(textRect, gaugeText, label);
            Texture2D tex = Texture2D.whiteTexture;

            // Bar widens with the gauge capacity, up to double width.
            float barW = 160f * ui * Mathf.Clamp(cap / 100f, 1f, 2f), barH = 5f * ui;
            // Width is 160·ui times cap/100 clamped to 1 to 2, so cap 150 gives 1.5× width. The
            // bar sits 3·ui under the text.
            Rect rect = new Rect(cx - barW * 0.5f, textRect.yMax + 3f * ui, barW, barH);
            float fill = Mathf.Clamp01(g / cap);
            // Track flashes red right after a guard break, fading back to dark.
            Color track = new Color(0f, 0f, 0f, 0.6f * visible);
            // At the break moment the track is bright red, and it blends linearly back to dark
            // over 0.9 s.
            if (breakRecent) { track = Color.Lerp(new Color(0.9f, 0.1f, 0.05f, 0.85f * visible), track, Mathf.Clamp01(breakAge / BreakFlash)); }

            // A slightly larger translucent rect is drawn first as a one-ui outline behind the
            // track.
            GUI.color = new Color(0f, 0f, 0f, 0.35f * visible);
            GUI.DrawTexture(new Rect(rect.x - ui, rect.y - ui, rect.width + 2f * ui, rect.height + 2f * ui), tex);
            GUI.color = track;
            GUI.DrawTexture(rect, tex);
            if (fill > 0f)
            {
                GUI.color = col;
                GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * fill, rect.height), tex);
                // shimmer sweeping the filled part while the gauge refills outside stance
                if (!stance && !full && k.ParryGaugeRefilling)
                {
                    // The highlight segment, at most 26·ui wide, sweeps across the filled part
                    // every 0.625 s (1/1.6). A separate bright line marks the fill edge.
                    float segW = Mathf.Min(rect.width * fill, 26f * ui);
                    float sweep = Mathf.Repeat(now * 1.6f, 1f);
                    float sx = rect.x + (rect.width * fill - segW) * sweep;
                    GUI.color = new Color(1f, 1f, 1f, 0.35f * visible);
                    GUI.DrawTexture(new Rect(sx, rect.y, segW, rect.height), tex);
                    // thin leading-edge line on top of the shimmer
                    GUI.color = new Color(1f, 1f, 1f, 0.8f * visible);
                    GUI.DrawTexture(new Rect(rect.x + rect.width * fill - 1.5f * ui, rect.y - ui, 1.5f * ui, rect.height + 2f * ui), tex);
                }
            }
            // The tick sits at 30/cap of the bar width, e.g. 30% across when cap is 100.
            if (broken)
            {
                // white tick at 30 on the gauge while broken
                float threshX = rect.x + rect.width * Mathf.Clamp01(30f / cap);
                GUI.color = new Color(1f, 1f, 1f, 0.85f * visible);
                GUI.DrawTexture(new Rect(threshX - 0.75f * ui, rect.y - 2f * ui, 1.5f * ui, rect.height + 4f * ui), tex);
            }
            // Restores the colour that came in, so later OnGUI drawing is not tinted.
            GUI.color = prev;
        }

        /// <summary>
        /// OnGUI runs for several event types each frame; drawing only on Repaint avoids drawing
        /// again during Layout and input events.
        /// </summary>
        private void OnGUI()
        {
            // Draw only in the Repaint pass.
            if (Event.current == null || Event.current.type != EventType.Repaint) { return; }
            try
            {
                // Each early return hides the HUD. Checks run in order: config toggle, a local
                // behaviour with an active gun, dash enabled (skipped in gauge mode), then no open
                // menu.
                if (KatanaPlugin.DashHud == null || !KatanaPlugin.DashHud.Value) { return; }
                KatanaBehaviour k = KatanaBehaviour.LocalActive;
                if (k == null || k.Gun == null || !k.Gun.Active) { return; }
                bool gauge = k.ParryReplacesDash;
                if (!gauge && KatanaPlugin.DashEnabled != null && !KatanaPlugin.DashEnabled.Value) { return; }
                if (Menu.Instance != null && Menu.Instance.IsOpen) { return; }

                if (gauge)
                {
                    DrawGauge(k);
                    return;
                }

                bool ru = KatanaLoc.Ru;
                float remaining = k.DashRechargeRemaining;
                // The floor of 0.01 keeps the progress division finite when the total cooldown is
                // zero.
                float total = Mathf.Max(0.01f, k.DashCooldownTotal);
                int charges = k.DashCharges;
                int maxCharges = k.DashMaxCharges;
                bool cooling = remaining > 0f;
                float sinceReady = Time.time - readyAt;
                bool flash = !cooling && sinceReady < ReadyFlash;
                // Once recharged and past the flash window, nothing is drawn.
                if (!cooling && !flash) { return; }

                float ui = Mathf.Max(0.6f, Screen.height / 1080f);
                float barW = 140f * ui;
                // Vertical position comes from the config offset.
                float cx = Screen.width * 0.5f;
                float cy = Screen.height
                    * (0.5f + Mathf.Clamp(KatanaPlugin.DashHudOffset != null
                        ? KatanaPlugin.DashHudOffset.Value : 0.09f, -0.45f, 0.45f));
                float barH = 6f * ui;
                // While recharging the timer is fully opaque. After the cooldown ends it fades
                // linearly over ReadyFlash seconds.
                float targetFade = cooling ? 1f : Mathf.Clamp01(1f - sinceReady / ReadyFlash);
                Color prev = GUI.color;
                Texture2D tex = Texture2D.whiteTexture;
                int fontSize = Mathf.RoundToInt(15f * ui);          // game font, scales with UI
                if (label == null || labelSize != fontSize)
                {
                    label = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = fontSize,
                        alignment = TextAnchor.LowerCenter,
                        fontStyle = FontStyle.Bold
                    };
                    labelSize = fontSize;
                }

                if (cooling)
                {
                    // Rebuild the text only when the tenths, charges or language change.
                    int tenths = Mathf.CeilToInt(remaining * 10f);
                    // Tenths is at least 1 while recharging (e.g. 1.23 s becomes 13), so this key
                    // is always positive. Charges and max are clamped to 0 to 7 so they fit the
                    // 8-wide fields.
                    int key = ((tenths * 64 + Mathf.Clamp(charges, 0, 7) * 8
                                + Mathf.Clamp(maxCharges, 0, 7)) * 2) + (ru ? 1 : 0);
                    if (key != lastTenths)
                    {
                        lastTenths = key;
                        text = CooldownText(tenths, charges, maxCharges, ru);
                    }
                }
                else
                {
                    // Always -2 or lower, e.g. max 3 in Russian gives -9, so it cannot match a
                    // cooldown key or the initial -1.
                    int key = -2 - (Mathf.Clamp(maxCharges, 0, 7) * 2 + (ru ? 1 : 0));
                    if (key != lastTenths)
                    {
                        lastTenths = key;
                        text = ReadyText(maxCharges, ru);
                    }
                }

                Rect textRect = new Rect(cx - 150f * ui, cy - (fontSize + 6f) * 0.5f, 300f * ui,
                    fontSize + 6f);
                GUI.color = new Color(0f, 0f, 0f, 0.8f * targetFade);
                GUI.Label(new Rect(textRect.x + 1.5f * ui, textRect.y + 1.5f * ui,
                    textRect.width, textRect.height), text, label);
                // Green while a charge is available, white when depleted.
                bool charged = !cooling || charges > 0;
                // With several charges, recharging still shows green while at least one charge is
                // left.
                GUI.color = charged
                    ? new Color(0.6f, 1f, 0.65f, targetFade)
                    : new Color(1f, 1f, 1f, targetFade);
                GUI.Label(textRect, text, label);

                if (cooling)
                {
                    // Fill shows elapsed share of the cooldown, e.g. 0.5 s remaining of 2 s total
                    // gives 0.75.
                    float prog = Mathf.Clamp01(1f - remaining / total);
                    Rect barRect = new Rect(cx - barW * 0.5f, textRect.yMax + 2f * ui, barW,
                        barH * 0.6f);
                    GUI.color = new Color(0f, 0f, 0f, 0.55f * targetFade);
                    GUI.DrawTexture(barRect, tex);
                    GUI.color = charged
                        ? new Color(0.6f, 1f, 0.65f, 0.9f * targetFade)
                        : new Color(1f, 1f, 1f, 0.9f * targetFade);
                    GUI.DrawTexture(new Rect(barRect.x, barRect.y, barRect.width * prog,
                        barRect.height), tex);
                }

                GUI.color = prev;
            }
            catch (Exception e)
            {
                // The exception is caught so one bad frame does not break other GUI, and the flag
                // limits logging to the first error.
                if (!loggedError)
                {
                    loggedError = true;
                    KatanaPlugin.Logger?.LogError("[Katana] dash HUD error (logged once): " + e);
                }
            }
        }
    }
}
