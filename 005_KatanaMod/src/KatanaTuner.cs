using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.InputSystem;

namespace KatanaMod;

// In-game panel for re-aiming the katana. It edits the bound BepInEx config entries directly, so
// every value shows its real current value and every change applies on the spot - no restart.
// Edits live in this session only; press F8 inside the tuner to write them to the config file so
// they survive a game restart.
internal sealed class KatanaTuner : MonoBehaviour
{
    // One editable row. A "VecAxis" row edits a single axis of a Vector3 entry (so all six grip /
    // rest axes get their own smooth, signed input); Bool and Float rows each edit a whole entry.
    private enum Kind
    {
        VecAxis,
        Float,
        Bool,
    }

    private sealed class Row
    {
        public string Label;
        public Kind Kind;

        // exactly one of these is set, matching Kind (VecAxis / Float / Bool respectively)
        public ConfigEntry<Vector3> Vec;
        public int Axis;
        public ConfigEntry<float> Flt;
        public ConfigEntry<bool> Bool;

        public float Step;          // per press, before modifiers
        public float Min = float.NegativeInfinity;
        public float Max = float.PositiveInfinity;
        public bool IsAngle;        // wrap to [-180, 180] instead of clamping
        public string Format;       // numeric ToString format: "F1"/"F2"/"F3"
        public string Unit;         // appended after the number
        public bool HasEntry => Kind switch
        {
            Kind.VecAxis => Vec != null,
            Kind.Float => Flt != null,
            _ => Bool != null,
        };

        // The value text is cached so OnGUI does not re-format it every frame; CachedValue lets us
        // skip the ToString when the value has not moved.
        public string CachedText;
        public float CachedValue = float.NaN;
    }

    // Base step per press before Shift (x5) / Ctrl (x0.2): 5 mm for positions, 1 degree for
    // angles, 0.02 for scales.
    private const float StepPosition = 0.005f;
    private const float StepAngle = 1f;
    private const float StepScale = 0.02f;

    // Held arrow-key repeat: the first repeat waits RepeatDelay, then repeats every RepeatInterval.
    private const float RepeatDelay = 0.35f;
    private const float RepeatInterval = 0.05f;

    // Bottom help line.
    private const string HelpText =
        "Up/Down select | Left/Right adjust (Shift x5, Ctrl x0.2) | Enter toggle | Bksp reset (+Shift: whole entry) | F8 save | F9 dump rig | Esc close";

    // Time-limited feedback line ("Saved", "Reset", rig-dump confirmation) that replaces the
    // "equip the katana" hint while it is being shown.
    private const float StatusDuration = 3f;

    private Row[] rows;
    private int selected;
    private bool open;

    // Toggle-key cache: the TunerKey string is read from Update() every frame, so re-resolve only
    // when the underlying string changes.
    private string parsedKeyName;
    private bool keyParsedOnce;
    private Key toggleKey;
    private bool loggedBadKey;

    // Held arrow navigation (see RepeatDelay / RepeatInterval).
    private Key heldKey;
    private float nextRepeat;

    // Unsaved session edits (cleared by F8).
    private bool dirty;

    // While the tuner is OPEN, the save-on-edit setting is forced off so the tuner's edits are not
    // persisted automatically; the user's original value is restored on close (or when the tuner
    // is disabled), so their config is otherwise left exactly as it was.
    private bool savedSaveOnSet = true;     // the user's setting, restored when the tuner closes
    private bool overrodeSaveOnSet;

    // Status line ("Saved to config"), drawn over the "equip the katana" hint until it expires.
    private string status;
    private float statusUntil;

    // Cached "is the player holding the katana" result (false when no local player yet), refreshed
    // at most every 0.5 s from Update().
    private bool katanaHeld;
    private float nextHeldCheck;

    private bool loggedUpdateError;
    private bool loggedGuiError;
    private bool loggedDumpError;
    private bool loggedKeyboardMissing;

    // IMGUI styles and panel widths, rebuilt by EnsureStyles when the font size changes.
    private GUIStyle labelStyle;
    private GUIStyle selStyle;
    private GUIStyle valueStyle;
    private GUIStyle onStyle;
    private GUIStyle offStyle;
    private GUIStyle dimStyle;
    private GUIStyle titleStyle;
    private float boxWidth;             // fixed width fitted to the longest label/help line
    private float labelWidth;           // precomputed label/value split
    private GUIContent measureContent;  // reused for the style-font CalcSize calls while styles are built
    private int styleFontSize = -1;

    // Title strings cache per toggleKey, so the per-frame OnGUI does not concatenate.
    private string titleClean;
    private string titleDirty;
    private Key titleKey;

    // Error-throttled rig-dump reflection access, via HarmonyLib.AccessTools.FieldRefAccess.
    private static AccessTools.FieldRef<Gun, PlayerAnimation> gunAnimatorRef;
    private static bool gunAnimatorRefFailed;

    private void Start()
    {
        try
        {
            BuildRows();
        }
        catch (Exception e)
        {
            KatanaPlugin.Logger?.LogError($"[Tuner] setup failed: {e}");
        }
    }

    private void BuildRows()
    {
        rows = new[]
        {
            // Hand position and rest rotation.
            VecRow("Grip X (right)", KatanaPlugin.GripPosition, 0),
            VecRow("Grip Y (up)", KatanaPlugin.GripPosition, 1),
            VecRow("Grip Z (forward)", KatanaPlugin.GripPosition, 2),
            AngleRow("Rest pitch", KatanaPlugin.RestAngles, 0),
            AngleRow("Rest yaw", KatanaPlugin.RestAngles, 1),
            AngleRow("Rest roll", KatanaPlugin.RestAngles, 2),

            // Idle + movement pose.
            VecRow("ViewOffset X (right)", KatanaPlugin.ViewOffset, 0),
            VecRow("ViewOffset Y (up)", KatanaPlugin.ViewOffset, 1),
            VecRow("ViewOffset Z (forward)", KatanaPlugin.ViewOffset, 2),

            FloatRow("ModelScale", KatanaPlugin.ModelScale, StepScale, 0.05f, 10f, "F2", ""),
            FloatRow("FirstPersonScale", KatanaPlugin.FirstPersonScale, StepScale, 0.05f, 5f, "F2", ""),
            FloatRow("MotionScale", KatanaPlugin.MotionScale, StepScale, 0f, 2f, "F2", ""),
            FloatRow("CameraKick", KatanaPlugin.CameraKick, StepScale, 0f, 5f, "F2", ""),
            FloatRow("LeftHandOffset", KatanaPlugin.LeftHandOffset, StepPosition, -1f, 1f, "F3", " m"),
            FloatRow("MovementSway", KatanaPlugin.MovementSway, StepScale, 0f, 10f, "F2", ""),

            BoolRow("ArmsIK", KatanaPlugin.ArmsIK),
            BoolRow("TwoHandedGrip", KatanaPlugin.TwoHandedGrip),
            BoolRow("SwordGrip", KatanaPlugin.SwordGrip),
            BoolRow("HideArms", KatanaPlugin.HideArms),
            BoolRow("ShowTrail", KatanaPlugin.ShowTrail),
        };
    }

    private static Row VecRow(string label, ConfigEntry<Vector3> e, int axis)
    {
        return new Row
        {
            Label = label,
            Kind = Kind.VecAxis,
            Vec = e,
            Axis = axis,
            Step = StepPosition, // positions are per-axis, so each axis has its own base step
            Min = -3f,
            Max = 3f,
            Format = "F3",
            Unit = " m",
        };
    }

    private static Row AngleRow(string label, ConfigEntry<Vector3> e, int axis)
    {
        return new Row
        {
            Label = label,
            Kind = Kind.VecAxis,
            Vec = e,
            Axis = axis,
            Step = StepAngle,
            IsAngle = true,
            Format = "F1",
            Unit = "°",
        };
    }

    private static Row FloatRow(string label, ConfigEntry<float> e, float step, float min, float max, string fmt, string unit)
    {
        return new Row { Label = label, Kind = Kind.Float, Flt = e, Step = step, Min = min, Max = max, Format = fmt, Unit = unit };
    }

    private static Row BoolRow(string label, ConfigEntry<bool> e)
    {
        return new Row { Label = label, Kind = Kind.Bool, Bool = e };
    }

    // ---------------------------------------------------------------------------
    // Input + lifecycle.
    // ---------------------------------------------------------------------------

    // The toggle key is read from the TunerKey config (resolved lazily and re-checked on change,
    // so the player may rebind it at runtime).
    private void Update()
    {
        try
        {
            if (rows == null)
            {
                return;
            }

            RefreshToggleKey();
            // With no valid toggle key and the panel closed, there is no way to open it, so
            // keyboard access is skipped. If the key goes bad while open, Esc still works because
            // open is true.
            if (toggleKey == Key.None && !open)
            {
                return;
            }

            var kb = Keyboard.current;
            if (kb == null)
            {
                if (!loggedKeyboardMissing)
                {
                    loggedKeyboardMissing = true;
                    KatanaPlugin.Logger?.LogWarning("[Tuner] Keyboard.current is null; tuner input unavailable.");
                }
                return;
            }

            // The toggle is handled before the open check so it both opens and closes. The early
            // return stops the same press from also driving the panel's keys on that frame.
            if (toggleKey != Key.None && kb[toggleKey].wasPressedThisFrame)
            {
                SetOpen(!open);
                return;
            }

            if (!open)
            {
                return;
            }

            if (kb.escapeKey.wasPressedThisFrame)
            {
                SetOpen(false);
                return;
            }

            float now = Time.unscaledTime;
            if (now >= nextHeldCheck)
            {
                nextHeldCheck = now + 0.5f;
                katanaHeld = IsKatanaHeld();
            }

            bool shift = kb.shiftKey.isPressed;
            bool ctrl = kb.ctrlKey.isPressed;

            if (Repeat(kb, Key.UpArrow, now))
            {
                Move(-1);
            }
            if (Repeat(kb, Key.DownArrow, now))
            {
                Move(1);
            }
            if (Repeat(kb, Key.LeftArrow, now))
            {
                Adjust(-1, shift, ctrl);
            }
            if (Repeat(kb, Key.RightArrow, now))
            {
                Adjust(1, shift, ctrl);
            }

            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                ToggleSelected();
            }
            if (kb.backspaceKey.wasPressedThisFrame)
            {
                ResetSelected(shift);
            }
            if (kb.f8Key.wasPressedThisFrame)
            {
                Save();
            }
            if (kb.f9Key.wasPressedThisFrame)
            {
                DumpRig();
            }
        }
        catch (Exception e)
        {
            if (!loggedUpdateError)
            {
                loggedUpdateError = true;
                KatanaPlugin.Logger?.LogError($"[Tuner] Update failed (logged once): {e}");
            }
        }
    }

    // True on the first press and then, while that key stays held, on RepeatDelay / RepeatInterval.
    // Releasing the key drops the repeat.
    private bool Repeat(Keyboard kb, Key key, float now)
    {
        var control = kb[key];
        // Only one key repeats at a time. Pressing another arrow takes over heldKey, and the first
        // key stops repeating even if it stays held.
        if (control.wasPressedThisFrame)
        {
            heldKey = key;
            nextRepeat = now + RepeatDelay;
            return true;
        }
        if (heldKey != key)
        {
            return false;
        }
        // Release is only noticed while this key owns heldKey. Clearing it here stops a later
        // re-press from inheriting an old nextRepeat.
        if (!control.isPressed)
        {
            heldKey = Key.None;
            return false;
        }
        // nextRepeat moves forward from now, not from the old deadline. A slow frame then gives
        // one step, not a burst to catch up.
        if (now >= nextRepeat)
        {
            nextRepeat = now + RepeatInterval;
            return true;
        }
        return false;
    }

    // Resolve TunerKey into the toggle Key once (and again whenever the stored string changes), so
    // Update() never re-parses the config string or re-runs Enum.TryParse per frame.
    private void RefreshToggleKey()
    {
        string keyName = KatanaPlugin.TunerKey?.Value;
        // A reference compare, not a string compare. The config hands back the same string
        // instance until the value is reassigned, so an unchanged setting costs one pointer check
        // per frame. A new but equal string only causes one extra re-parse.
        if (keyParsedOnce && ReferenceEquals(keyName, parsedKeyName))
        {
            return;
        }

        // A config string can resolve to any Input System Key value - including None, or a key
        // with no runtime control - none of which is valid as a binding. Reject those, logging
        // once, and disable the toggle (open stays reachable only via a future rebind).
        if (Keyboard.current == null)
        {
            return; // no device to validate against yet; retry on a later frame
        }

        keyParsedOnce = true;
        parsedKeyName = keyName;
        // The toggle is cleared before validation, so a bad new string disables the old binding
        // instead of keeping it. It is re-enabled only when a later rebind parses.
        toggleKey = Key.None;

        string trimmed = keyName?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            LogKeyOnce("[Tuner] TunerKey is empty; in-game tuner disabled.");
            return;
        }

        // Enum.TryParse also accepts numeric strings and comma-joined names, which can yield
        // values outside the enum. IsDefined throws those out, and Key.None is rejected as a
        // binding.
        if (Enum.TryParse(trimmed, true, out Key key) && key != Key.None && Enum.IsDefined(typeof(Key), key))
        {
            try
            {
                // The keyboard indexer can throw, or give nothing, for a defined Key that has no
                // control on this device. Both cases end up at the warning below.
                if (Keyboard.current[key] == null)
                {
                    throw new ArgumentException("no control");
                }
                toggleKey = key;
                KatanaPlugin.Verbose($"[Tuner] toggle key = {key}");
                return;
            }
            catch
            {
                // fall through to the bad-key warning below
            }
        }

        LogKeyOnce($"[Tuner] TunerKey '{keyName}' is not a valid Input System key name (e.g. F7); in-game tuner disabled.");
    }

    private void LogKeyOnce(string msg)
    {
        if (!loggedBadKey)
        {
            loggedBadKey = true;
            KatanaPlugin.Logger?.LogWarning(msg);
        }
    }

    // Transitions open/closed. While open, save-on-edit is switched off so the tuner's own edits
    // are not auto-saved (F8 is the deliberate save).
    private void SetOpen(bool value)
    {
        if (open == value)
        {
            return;
        }

        open = value;
        // The held repeat is dropped on every open or close, so an arrow held across the toggle
        // does not keep stepping.
        heldKey = Key.None;
        if (open)
        {
            try
            {
                ConfigFile cfg = KatanaPlugin.Instance != null ? KatanaPlugin.Instance.Config : null;
                // overrodeSaveOnSet stops a second override from recording false as the user's
                // setting. Only the first captured value is ever restored.
                if (cfg != null && !overrodeSaveOnSet)
                {
                    savedSaveOnSet = cfg.SaveOnConfigSet; // restored exactly (default true)
                    cfg.SaveOnConfigSet = false; // this session's tuner edits never touch the file
                    overrodeSaveOnSet = true;
                }
            }
            catch
            {
                // ignore - the save-on-edit guard is a convenience, not load-bearing
            }

            // The held check fires once at open; the Update() refresh keeps it current.
            katanaHeld = IsKatanaHeld();
            nextHeldCheck = Time.unscaledTime + 0.5f;
            KatanaPlugin.Verbose("[Tuner] opened");
        }
        else
        {
            RestoreSaveOnSet();

            // Closing discards nothing - edits are already live in the running session. Just
            // remind the player that unsaved changes won't survive a restart.
            if (dirty)
            {
                KatanaPlugin.Logger?.LogInfo("[Tuner] closed with unsaved changes (active this session only; press F8 in the tuner to save).");
            }
        }
    }

    private void RestoreSaveOnSet()
    {
        if (overrodeSaveOnSet)
        {
            // The flag is cleared before the write. If restoring throws, the next open captures
            // the setting again instead of trying to restore an old value forever.
            overrodeSaveOnSet = false;
            try
            {
                if (KatanaPlugin.Instance != null)
                {
                    KatanaPlugin.Instance.Config.SaveOnConfigSet = savedSaveOnSet;
                }
            }
            catch
            {
                // ignore
            }
        }
    }

    // Keeps the SaveOnConfigSet override balanced if the tuner goes away while open (scene change,
    // plugin teardown); the edits themselves are intentionally NOT reverted.
    private void OnDisable()
    {
        try
        {
            // The panel is marked closed with no SetOpen call, so the unsaved-changes log is
            // skipped. The config values the tuner wrote stay as they are.
            open = false;
            RestoreSaveOnSet();
        }
        catch
        {
            // ignore
        }
    }

    // Up/Down moves the selection, wrapping around at either end.
    private void Move(int dir)
    {
        int count = rows.Length;
        // This is a true modulo for negative sums too: Up from row 0 gives ((0-1)%n+n)%n = n-1. A
        // bare % would give -1 and index out of range.
        selected = ((selected + dir) % count + count) % count;
    }

    // Left/Right on a value row: one step in the given direction, scaled by Shift/Ctrl. On a
    // toggle row it flips the setting, same as Enter.
    private void Adjust(int dir, bool shift, bool ctrl)
    {
        Row r = rows[selected];
        if (!r.HasEntry)
        {
            return;
        }

        if (r.Kind == Kind.Bool)
        {
            ToggleSelected(); // left/right flips a setting: same as Enter
            return;
        }

        // Shift and Ctrl multiply, so both together give 5 × 0.2 = 1, the plain step. Example: a
        // position with Shift moves 0.025 m, and with Ctrl moves 0.001 m.
        float mul = 1f;
        if (shift)
        {
            mul *= 5f;
        }
        if (ctrl)
        {
            mul *= 0.2f;
        }

        float delta = dir * r.Step * mul;
        if (r.Kind == Kind.VecAxis)
        {
            // A Vector3 is a value type. The copy is edited and then assigned back, because
            // setting .Value is what stores the change and triggers the entry's change handling.
            Vector3 v = r.Vec.Value;
            v[r.Axis] = Clean(r, v[r.Axis] + delta);
            r.Vec.Value = v;
        }
        else
        {
            r.Flt.Value = Clean(r, r.Flt.Value + delta);
        }
        dirty = true;
    }

    // Rounds to the row's precision (drops float noise from repeated steps), wraps angles and
    // clamps to the row's range.
    private static float Clean(Row r, float value)
    {
        if (r.IsAngle)
        {
            // Mathf.Repeat maps value+180 into [0, 360), so angles land in [-180, 180). Example:
            // 181 becomes -179 and -181 becomes 179. Exactly 180 wraps to -180.
            value = Mathf.Repeat(value + 180f, 360f) - 180f;
            // Angles round to 0.01 degree, which is finer than the F1 display. The angle row's
            // Min/Max stay infinite, so the clamp below never changes an angle.
            value = Mathf.Round(value * 100f) / 100f;
        }
        else
        {
            // 0.1 mm resolution
            value = Mathf.Round(value * 10000f) / 10000f;
        }

        // The clamp runs after rounding, so a bound that is not on the 1e-4 grid is still
        // respected exactly.
        return Mathf.Clamp(value, r.Min, r.Max);
    }

    // Enter flips the selected Bool entry; value rows ignore it (Left/Right owns adjusting).
    private void ToggleSelected()
    {
        Row r = rows[selected];
        if (r.Kind != Kind.Bool || r.Bool == null)
        {
            return;
        }

        r.Bool.Value = !r.Bool.Value;
        dirty = true;
    }

    // Backspace restores the default for the selected entry. A vector row resets only its own
    // axis; with Shift it resets the whole Vector3. Scalars ignore the modifier.
    private void ResetSelected(bool wholeEntry)
    {
        Row r = rows[selected];
        if (!r.HasEntry)
        {
            return;
        }

        switch (r.Kind)
        {
            case Kind.VecAxis:
                // DefaultValue is typed as object, so it must be cast. A per-axis reset keeps the
                // other two axes exactly as they are now.
                Vector3 def = ((Vector3)r.Vec.DefaultValue);
                if (wholeEntry)
                {
                    r.Vec.Value = def;
                }
                else
                {
                    Vector3 v = r.Vec.Value;
                    v[r.Axis] = def[r.Axis];
                    r.Vec.Value = v;
                }
                break;
            case Kind.Float:
                r.Flt.Value = (float)r.Flt.DefaultValue;
                break;
            default:
                r.Bool.Value = (bool)r.Bool.DefaultValue;
                break;
        }

        dirty = true;
        // This is shown after every reset. The "whole entry" wording is used only when Shift
        // actually affected a vector row.
        SetStatus(wholeEntry && r.Kind == Kind.VecAxis ? "Whole entry reset to default" : "Reset to default");
    }

    // Commits the session to the config file (the F8 "Save to config" action).
    private void Save()
    {
        try
        {
            KatanaPlugin.Instance.Config.Save();
            // dirty is cleared only after Save returns without throwing. A failed save leaves the
            // unsaved marker on.
            dirty = false; // the session now matches the file
            SetStatus("Saved to config file");
            KatanaPlugin.Logger?.LogInfo("[Tuner] config saved.");
        }
        catch (Exception e)
        {
            SetStatus("Save FAILED (see log)");
            KatanaPlugin.Logger?.LogError($"[Tuner] config save failed: {e}");
        }
    }

    // F9: dump the local player's rig to the BepInEx log, to see what the rig actually calls its
    // bones.
    private void DumpRig()
    {
        try
        {
            Player lp = Player.LocalPlayer;
            if (lp == null)
            {
                SetStatus("No local player (join a level first)");
                return;
            }

            PlayerAnimation anim = null;

            // Prefer the animator of the gun the player is currently holding.
            Gun held = lp.SelectedGear as Gun;
            if (held != null)
            {
                // The field accessor is resolved once per process. After one failure it stays
                // null, and the player's own Animator is used instead.
                var getter = GetGunAnimatorRef();
                if (getter != null)
                {
                    anim = getter(held); // plain private FIELD, no property indirection
                }
            }

            // Fall back to the player's own rig when nothing is held / the field is unreadable.
            if (anim == null)
            {
                anim = lp.Animator;
            }
            if (anim == null)
            {
                SetStatus("Player rig not available");
                return;
            }

            KatanaArmsIK.DumpRig(anim);
            if (KatanaRigExport.Enabled) KatanaRigExport.Export(anim);
            SetStatus("Rig dumped to LogOutput.log");
        }
        catch (Exception e)
        {
            SetStatus("Dump FAILED (see log)");
            if (!loggedDumpError)
            {
                loggedDumpError = true;
                KatanaPlugin.Logger?.LogError($"[Tuner] rig dump failed: {e}");
            }
        }
    }

    // Gun.animator is a private field in the game assembly (field ref resolved once and cached,
    // error-throttled). Returns null when the reflected member is unavailable.
    private static AccessTools.FieldRef<Gun, PlayerAnimation> GetGunAnimatorRef()
    {
        if (gunAnimatorRef == null && !gunAnimatorRefFailed)
        {
            try
            {
                gunAnimatorRef = AccessTools.FieldRefAccess<Gun, PlayerAnimation>("animator");
            }
            catch (Exception e)
            {
                gunAnimatorRefFailed = true;
                KatanaPlugin.Logger?.LogWarning("[Tuner] Gun.animator not accessible: " + e.Message);
            }
        }
        return gunAnimatorRef;
    }

    private static bool IsKatanaHeld()
    {
        try
        {
            Player lp = Player.LocalPlayer;
            if (lp == null)
            {
                return false;
            }
            Gun held = lp.SelectedGear as Gun;
            // This runs every 0.5 s from Update while open. Any exception is read as "not held",
            // so the hint text just falls back.
            return held != null && KatanaBehaviour.TryGet(held, out _);
        }
        catch
        {
            return false;
        }
    }

    private void SetStatus(string msg)
    {
        status = msg;
        statusUntil = Time.unscaledTime + StatusDuration;
    }

    // ---------------------------------------------------------------------------
    // On-screen panel.
    // ---------------------------------------------------------------------------

    private void OnGUI()
    {
        if (!open || rows == null)
        {
            return;
        }

        try
        {
            // Repaint only: the panel draws with plain GUI calls, so the other event passes have
            // nothing to do.
            Event e = Event.current;
            // Event filtering happens inside the try block, so a failure in style setup is also
            // logged only once.
            if (e == null || e.type != EventType.Repaint)
            {
                return;
            }

            // Draw above other IMGUI overlays.
            GUI.depth = -1000;
            EnsureStyles();
            BuildTitles();

            int fontSize = styleFontSize;
            float rowH = Mathf.Round(fontSize * 1.45f);
            float pad = Mathf.Round(fontSize * 0.6f);
            // StepScale (0.02) is reused here as a fraction of the screen height. Example: at 1080
            // px the margin is 22 px. Changing the scale step would also move the panel.
            float marginY = Mathf.Round(Screen.height * StepScale);

            float x = marginY;
            float y = marginY;
            float w = boxWidth;
            // The height allows rows.Length + 3 lines: the title, the status or hint line, the
            // help line, and one extra line.
            float h = pad * 2f + rowH * (rows.Length + 3);           // title + rows + status + help

            // Dark backing so the value line stays readable against bright scenes.
            Rect bg = new Rect(x, y, w, h);
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.82f);
            GUI.DrawTexture(bg, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 0.72f, 0.15f, 0.9f);
            GUI.DrawTexture(new Rect(x, y, w, 2f), Texture2D.whiteTexture); // accent strip along the top edge
            GUI.color = prev;

            // Content starts the same inset from the left edge as from the top.
            float cx = x + pad;
            float cy = y + pad;
            float cw = w - pad * 2f;

            GUI.Label(new Rect(cx, cy, cw, rowH), dirty ? titleDirty : titleClean, titleStyle);
            cy += rowH;

            for (int i = 0; i < rows.Length; i++)
            {
                Row r = rows[i];
                bool sel = i == selected;

                if (sel)
                {
                    GUI.color = new Color(1f, 0.72f, 0.15f, 0.3f); // amber wash behind the selected row
                    GUI.DrawTexture(new Rect(x + 2f, cy, w - 4f, rowH), Texture2D.whiteTexture);
                    GUI.color = prev;
                }

                GUI.Label(new Rect(cx, cy, labelWidth, rowH), r.Label, sel ? selStyle : labelStyle);
                string text = ValueText(r, out GUIStyle style);
                GUI.Label(new Rect(cx + labelWidth, cy, cw - labelWidth, rowH), text, style);
                cy += rowH;
            }

            GUIStyle tipStyle = dimStyle;
            string tip;
            if (status != null && Time.unscaledTime < statusUntil)
            {
                tip = status;
                tipStyle = selStyle;
            }
            else
            {
                tip = katanaHeld ? "Changes apply live." : "Equip the katana to see changes.";
            }
            GUI.Label(new Rect(cx, cy, cw, rowH), tip, tipStyle);
            cy += rowH;

            GUI.Label(new Rect(cx, cy, cw, rowH), HelpText, dimStyle);
        }
        catch (Exception e)
        {
            if (!loggedGuiError)
            {
                loggedGuiError = true;
                KatanaPlugin.Logger?.LogError($"[Tuner] OnGUI failed (logged once): {e}");
            }
        }
    }

    // Title for each dirty state, rebuilt only when the toggle key changes.
    private void BuildTitles()
    {
        if (titleClean != null && titleKey == toggleKey)
        {
            return;
        }
        titleKey = toggleKey;
        string keyPart = toggleKey == Key.None ? "" : $"  [{toggleKey}]";
        titleClean = "KATANA TUNER" + keyPart;
        titleDirty = "KATANA TUNER" + keyPart + "   * unsaved (F8 to save)";
    }

    // The value column: toggles come out ON/OFF (colour-coded), rows without a bound entry show
    // "n/a", and numeric rows show the formatted value plus unit. Numeric strings are cached in the
    // row, so a value that is not moving does not re-format.
    private string ValueText(Row r, out GUIStyle style)
    {
        if (!r.HasEntry)
        {
            style = dimStyle;
            return "n/a";
        }

        if (r.Kind == Kind.Bool)
        {
            bool b = r.Bool.Value;
            style = b ? onStyle : offStyle;
            return b ? "ON" : "OFF";
        }

        style = valueStyle;
        float v = r.Kind == Kind.VecAxis ? r.Vec.Value[r.Axis] : r.Flt.Value;
        // float.Equals treats NaN as equal to NaN, unlike ==. The CachedText null check is what
        // forces the first format, since CachedValue starts at NaN.
        if (r.CachedText == null || !v.Equals(r.CachedValue))
        {
            r.CachedValue = v;
            // InvariantCulture keeps '.' as the decimal mark on every system locale.
            r.CachedText = v.ToString(r.Format, CultureInfo.InvariantCulture) + r.Unit;
        }
        return r.CachedText;
    }

    // Colours are fixed per state so text contrast never flips against the black panel; fonts and
    // the panel width scale with the screen height. The panel width is fitted to the longest
    // label + value/help line whenever the font size changes.
    private void EnsureStyles()
    {
        // The font scales with screen height and never drops below 11. Example: 1080/60 = 18 px,
        // and 2160 gives 36 px.
        int size = Mathf.Max(11, Mathf.RoundToInt(Screen.height / 60f));
        // Styles and widths are rebuilt only when the screen-derived size changes, such as on a
        // resolution change. They are never rebuilt per frame.
        if (labelStyle != null && size == styleFontSize)
        {
            return;
        }
        styleFontSize = size;

        GUIStyle skin = GUI.skin != null ? GUI.skin.label : new GUIStyle();
        labelStyle = Make(skin, size, new Color(0.92f, 0.92f, 0.92f, 1f));
        selStyle = Make(skin, size, new Color(1f, 0.82f, 0.3f, 1f));
        valueStyle = Make(skin, size, Color.white);
        onStyle = Make(skin, size, new Color(0.45f, 1f, 0.45f, 1f));
        offStyle = Make(skin, size, new Color(1f, 0.5f, 0.5f, 1f));
        // The help and hint font is 80% of the base size, with a floor of 10. Example: 18 becomes
        // 14 px.
        dimStyle = Make(skin, Mathf.Max(10, Mathf.RoundToInt(size * 0.8f)), new Color(0.78f, 0.78f, 0.78f, 1f));
        titleStyle = Make(skin, size, new Color(1f, 0.72f, 0.15f, 1f));

        // Fit the panel width to the longest possible content (label + value column, the help line
        // and the widest title).
        if (measureContent == null)
        {
            measureContent = new GUIContent();
        }
        float maxLabel = 0f;
        for (int i = 0; i < rows.Length; i++)
        {
            measureContent.text = rows[i].Label;
            maxLabel = Mathf.Max(maxLabel, labelStyle.CalcSize(measureContent).x);
        }
        labelWidth = Mathf.Ceil(maxLabel + size * 1.5f); // label column width = panel's longest label + gutter

        // The value column gets a fixed six font-widths and is never measured, so a very long
        // formatted number can be cut off.
        float maxValue = size * 6f; // value column width
        measureContent.text = HelpText;
        float helpW = dimStyle.CalcSize(measureContent).x;
        // F12 stands in as a wide key name for sizing. A longer bound key name can make the real
        // title wider than the panel.
        measureContent.text = "KATANA TUNER  [F12]   * unsaved (F8 to save)"; // widest title variant
        float titleW = titleStyle.CalcSize(measureContent).x;
        float pad = Mathf.Round(size * 0.6f);
        boxWidth = Mathf.Ceil(Mathf.Max(labelWidth + maxValue, Mathf.Max(helpW, titleW)) + pad * 2f + 4f);
        // The width is capped at the screen width minus 4% of the height. Wide content then clips
        // instead of running off screen, since word wrap is off.
        boxWidth = Mathf.Min(boxWidth, Screen.width - Mathf.Round(Screen.height * 0.04f));
    }

    private static GUIStyle Make(GUIStyle from, int fontSize, Color color)
    {
        return new GUIStyle(from)
        {
            fontSize = fontSize,
            richText = false,
            wordWrap = false,
            padding = new RectOffset(0, 0, 0, 0),
            margin = new RectOffset(0, 0, 0, 0),
            normal = { textColor = color, background = null },
        };
    }
}
