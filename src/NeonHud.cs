/*
 * Runs a BepInEx plugin that draws a HUD overlay and feeds it each frame from configured sources
 * or a demo feed. Update handles hotkeys, then polls the active scene and the match gate, then
 * fills the shared HudState. LateUpdate then hides vanilla HUD objects, and OnGUI paints the state
 * on Repaint events only. All three depend on Update having already set _inMatch and _sceneAllowed
 * for the Showing check. LlbRelease and MatchDetector bind lazily to game types by reflection,
 * retrying with a growing delay until the types appear. ApplyConfig runs on every setting change
 * and rebuilds the sources and game readers, so a reader disabled by a failure comes back after a
 * reload.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using NeonHud.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace NeonHud
{
    // Reads the game's ball hitstun by reflection. The game keeps time in a fixed-point type, so the
    // single int64 inside it is read and compared directly.
    internal sealed class LlbRelease
    {
        /// <summary>
        /// Both public and non-public members are searched because the game's fields are not
        /// assumed to be public.
        /// </summary>
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const long DefaultFrame = 71582788; // assumed length of one 60 fps frame in fixed-point units

        private readonly ManualLogSource _log;
        /// <summary>
        /// Once _bound is true Bind is skipped for good; _broken makes Bind return false forever,
        /// so neither a missing field nor a read failure is ever retried by this instance.
        /// </summary>
        private bool _bound;
        private bool _broken;
        private float _nextBind;
        /// <summary>
        /// Backoff between bind attempts while the HUD type is unresolved: 2, 4, 8, 16 and then 30
        /// seconds, capped by Bind.
        /// </summary>
        private float _retry = 2f;
        private FieldInfo _entity;
        private FieldInfo _reduced;
        private FieldInfo _data;
        private FieldInfo _timer;
        private FieldInfo _duration;
        private FieldInfo _raw;   // int64 backing value inside the fixed-point structs
        private FieldInfo _delta;

        public LlbRelease(ManualLogSource log) { _log = log; }

        /// <summary>
        /// Returns false only when unbound or broken; true means the game is readable, even if
        /// nothing is stunned, in which case active stays false and framesLeft stays -1.
        /// </summary>
        public bool TryRead(float now, out bool active, out float progress, out int framesLeft, out bool reduced)
        {
            active = false; progress = 0f; framesLeft = -1; reduced = false;
            if (!Bind(now)) return false;

            try
            {
                // The static field is read with a null target; casting to UnityEngine.Object makes
                // the == null test use Unity's check, so a destroyed entity counts as absent.
                var entity = _entity.GetValue(null) as Object;
                if (entity == null) return true; // game reachable but nothing live: stay bound, show nothing
                var data = _data.GetValue(entity);
                if (data == null) return true;

                long timer = Raw(_timer.GetValue(data));
                long duration = Raw(_duration.GetValue(data));
                // The timer counts up toward the duration, so reaching it, or a zero duration,
                // means no stun is in progress.
                if (duration <= 0 || timer >= duration) return true; // not stunned

                active = true;
                // Fraction of the stun elapsed, e.g. timer 30 of duration 120 gives 0.25; a zero
                // or negative timer gives 0.
                progress = timer <= 0 ? 0f : (float)((double)timer / duration);
                long frame = _delta != null ? Raw(_delta.GetValue(null)) : DefaultFrame;
                if (frame <= 0) frame = DefaultFrame;
                // Ceiling division of the remaining time by one frame, e.g. 250 units left with a
                // 100-unit frame gives (250 + 99) / 100 = 3 frames.
                framesLeft = (int)((duration - timer + frame - 1) / frame);
                // The flag is optional; if the field exists but isn't a bool the cast throws, and
                // the catch below disables the meter.
                reduced = _reduced != null && (bool)_reduced.GetValue(null);
                return true;
            }
            catch (Exception ex)
            {
                // Marks the reader broken so every later call returns false without touching the
                // game again, until ApplyConfig replaces this instance.
                _broken = true;
                _log.LogWarning("Release meter: reading the game's hitstun failed, meter disabled until config reload: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Unboxes the int64 found in the timer's field type; the (long) cast only succeeds because
        /// RawField accepts fields typed exactly long.
        /// </summary>
        private long Raw(object fixedPoint)
        {
            return (long)_raw.GetValue(fixedPoint);
        }

        /// <summary>
        /// Resolves the whole reflection chain at most once, skipping attempts until the backoff
        /// time has passed.
        /// </summary>
        private bool Bind(float now)
        {
            if (_bound) return true;
            if (_broken || now < _nextBind) return false;

            Type hudType = ReflectionPath.FindType("LLScreen.ScreenGameHud");
            // A null type is treated as not loaded yet, which is the only failure that is retried
            // rather than marking the reader broken.
            if (hudType == null)
            {
                // Not loaded yet: retry with a growing delay.
                _nextBind = now + _retry;
                _retry = Math.Min(30f, _retry * 2f);
                return false;
            }

            _entity = hudType.GetField("hitStunEntity", Static);
            _reduced = hudType.GetField("hitStunReduced", Static);
            // Each lookup depends on the previous one, so a null propagates down the chain and the
            // message below names the first missing link.
            _data = _entity != null ? FindField(_entity.FieldType, "hitableData", Inst) : null;
            _timer = _data != null ? FindField(_data.FieldType, "hitstunTimer", Inst) : null;
            _duration = _data != null ? FindField(_data.FieldType, "hitstunDuration", Inst) : null;
            // Find the single int64 the fixed-point type carries.
            _raw = _timer != null ? RawField(_timer.FieldType) : null;
            Type worldType = ReflectionPath.FindType("World");
            // The frame length is optional; without it framesLeft falls back to DefaultFrame.
            _delta = worldType != null ? worldType.GetField("FDELTA_TIME", Static) : null;
            // A frame length of another type can't be read the same way: fall back to the 60 fps assumption.
            if (_delta != null && _timer != null && _delta.FieldType != _timer.FieldType) _delta = null;

            // Checked in chain order so the log names the earliest missing piece; the release flag
            // and frame length are left out because they are optional.
            string missing = _entity == null ? "ScreenGameHud.hitStunEntity"
                           : _data == null ? "HitableEntity.hitableData"
                           : _timer == null ? "HitableData.hitstunTimer"
                           : _duration == null ? "HitableData.hitstunDuration"
                           : _raw == null ? "fixed-point raw value" : null;
            if (missing != null)
            {
                _broken = true;
                _log.LogWarning("Release meter: couldn't find " + missing + " in this game version; meter disabled.");
                return false;
            }

            _bound = true;
            _log.LogInfo("Release meter linked to the game's ball hitstun" + (_delta == null ? " (assuming 60 fps frames)" : "") + ".");
            return true;
        }

        /// <summary>
        /// Walks the type and each base type with DeclaredOnly, because GetField on a derived type
        /// does not return private instance fields declared by its bases.
        /// </summary>
        private static FieldInfo FindField(Type t, string name, BindingFlags flags)
        {
            for (Type at = t; at != null; at = at.BaseType)
            {
                var fi = at.GetField(name, flags | BindingFlags.DeclaredOnly);
                if (fi != null) return fi;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the type is already a plain long, has no long instance field, or has
        /// more than one, since then no single value can be picked.
        /// </summary>
        private static FieldInfo RawField(Type fixedType)
        {
            if (fixedType == typeof(long)) return null;
            FieldInfo found = null;
            foreach (var fi in fixedType.GetFields(Inst))
            {
                if (fi.FieldType != typeof(long)) continue;
                if (found != null) return null; // several candidates — can't tell which one IS the clock
                found = fi;
            }
            return found;
        }
    }

    /// <summary>
    /// Gates the HUD on a live object of a configured type: Poll is true when the gate is off, the
    /// type can't be found, or an object exists, and false only while the type is known but no
    /// object is live.
    /// </summary>
    internal sealed class MatchDetector
    {
        private readonly ManualLogSource _log;
        private string _typeName;
        private Type _type;
        private bool _typeMissing;
        /// <summary>
        /// Cached until Unity destroys it; after that == null is true and Poll searches again.
        /// </summary>
        private Object _obj;
        private float _next;
        private float _typeRetry = 2f; // retry cadence while the type is unresolved — types can show up late

        public MatchDetector(ManualLogSource log) { _log = log; }

        /// <summary>
        /// A null or blank name turns the gate off; an unchanged name keeps the cached type, object
        /// and backoff.
        /// </summary>
        public void Configure(string typeName)
        {
            typeName = (typeName ?? "").Trim();
            if (typeName == _typeName) return;
            _typeName = typeName;
            _type = null;
            _obj = null;
            _typeMissing = false;
            _next = 0f;
            _typeRetry = 2f;
        }

        public bool Poll(float now)
        {
            if (string.IsNullOrEmpty(_typeName)) return true; // gate disabled
            if (_obj != null) return true;
            // Between polls the answer is true only if the type is missing, so a resolved type
            // with no object keeps the HUD hidden until the next search.
            if (now < _next) return _typeMissing; // never hide over a type we simply haven't resolved
            // FindObjectOfType scans the loaded objects, so searches are limited to one every half
            // second.
            _next = now + 0.5f;
            if (_type == null)
            {
                _type = ReflectionPath.FindType(_typeName);
                if (_type == null)
                {
                    // Logged once per missing streak, since _typeMissing stays true across
                    // retries.
                    if (!_typeMissing) _log.LogWarning("Match type '" + _typeName + "' not found; showing the HUD everywhere.");
                    _typeMissing = true;
                    _next = now + _typeRetry;
                    _typeRetry = Math.Min(30f, _typeRetry * 2f);
                    return true;
                }
                _typeMissing = false;
            }
            _obj = Object.FindObjectOfType(_type);
            return _obj != null;
        }
    }

    [BepInPlugin(Guid, PluginName, Version)]
    public sealed class NeonHudPlugin : BaseUnityPlugin
    {
        public const string Guid = "NeonHUD";
        public const string PluginName = "NeonHUD";
        public const string Version = "1.5.0";

        /// <summary>
        /// Static so other classes can log through the plugin's source; set first in Awake.
        /// </summary>
        internal static ManualLogSource Log;

        private HudConfig _cfg;
        private readonly HudTheme _theme = new HudTheme();
        private readonly HudState _state = new HudState();
        private readonly HudPainter _painter = new HudPainter();
        private readonly DemoFeed _demo = new DemoFeed();
        private readonly VanillaHider _hider = new VanillaHider();
        private MatchDetector _match;
        private readonly SongText _songText = new SongText();
        private readonly PlayerCardsPainter _cardsPainter = new PlayerCardsPainter();
        private LlbRelease _llbRelease;
        private LlbPlayers _llbPlayers;
        private float _nextPlayerRead;

        /// <summary>
        /// Set from the pipe-separated release source list, e.g. " LLB | feed " enables both;
        /// unknown tokens are ignored.
        /// </summary>
        private bool _releaseFeed, _releaseLlb;
        private ImguiCanvas _canvas;
        private SpectrumAnalyzer _spectrum;
        private Source _speedSrc, _timerSrc, _songSrc;
        private bool _ready;
        private bool _visible = true;
        private bool _demoOn;
        private bool _sceneAllowed = true;
        /// <summary>
        /// Scene filters compare names case-insensitively.
        /// </summary>
        private readonly HashSet<string> _showScenes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _hideScenes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _fontPending;
        private bool _inMatch;
        private bool _wasInMatch;
        private string _scene;
        private float _nextScenePoll;
        private float _nextClock;
        private float _fpsTime;
        private int _fpsFrames;

        /// <summary>
        /// Any exception during setup disables the component, so Unity stops calling Update,
        /// LateUpdate and OnGUI and _ready stays false.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Log.LogInfo("NeonHUD " + Version + " starting...");
            try
            {
                _cfg = new HudConfig(Config);
                _canvas = new ImguiCanvas();
                _spectrum = new SpectrumAnalyzer();
                _match = new MatchDetector(Log);
                _llbRelease = new LlbRelease(Log);
                // With GUILayout off, OnGUI skips the Layout event pass; painting below only needs
                // Repaint.
                useGUILayout = false;
                ApplyConfig();
                Config.SettingChanged += (s, e) => ApplyConfig();
                _ready = true;
                Log.LogInfo("NeonHUD " + Version + " loaded. F7 toggle, F8 vanilla HUD, F10 demo, F9 dump, F6 reload config.");
            }
            catch (Exception ex)
            {
                Log.LogError("NeonHUD failed to start: " + ex);
                enabled = false;
            }
        }

        private void ApplyConfig()
        {
            // Rebuilds every derived object from the current settings; it runs from Awake, from
            // the reload key and from any setting change.
            _cfg.ApplyTo(_theme);
            _speedSrc = SourceFactory.Create(_cfg.SpeedSource.Value, ValueKind.Speed, Log);
            _timerSrc = SourceFactory.Create(_cfg.TimerSource.Value, ValueKind.Timer, Log);
            _songSrc = SourceFactory.Create(_cfg.SongSource.Value, ValueKind.Song, Log);
            _releaseFeed = _releaseLlb = false;
            foreach (var tok in (_cfg.ReleaseSource.Value ?? "").Split('|'))
            {
                var t = tok.Trim().ToLowerInvariant();
                if (t == "feed") _releaseFeed = true;
                else if (t == "llb") _releaseLlb = true;
            }
            // Fresh readers clear a broken or backed-off state, so a config reload retries binding
            // to the game.
            _llbRelease = new LlbRelease(Log);
            _llbPlayers = new LlbPlayers(Log);

            var hide = new List<string>();
            if (_cfg.HideVanillaHud.Value)
            {
                hide.AddRange(VanillaHider.Split(_cfg.VanillaHudElements.Value));
                // Vanilla player elements are hidden only when the custom player cards replace
                // them.
                if (_cfg.PlayerCards.Value) hide.AddRange(VanillaHider.Split(_cfg.VanillaPlayerElements.Value));
                hide.AddRange(VanillaHider.Split(_cfg.HideVanillaObjects.Value));
            }
            _hider.Configure(hide, Log);
            // Passing an empty name turns the match gate off when OnlyInMatch is false.
            _match.Configure(_cfg.OnlyInMatch.Value ? _cfg.MatchScreenType.Value : "");
            FillSet(_showScenes, _cfg.ShowInScenes.Value);
            FillSet(_hideScenes, _cfg.HideInScenes.Value);
            // Before the first scene poll _scene is null, which SceneAllowed treats as allowed.
            _sceneAllowed = SceneAllowed(_scene);
            _canvas.Font = null;
            // The font lookup is deferred to PollScene; the canvas uses the default font until
            // then.
            _fontPending = !string.IsNullOrEmpty(_cfg.FontName.Value);
        }

        private static void FillSet(HashSet<string> set, string csv)
        {
            set.Clear();
            if (string.IsNullOrEmpty(csv)) return;
            foreach (var part in csv.Split(','))
                if (part.Trim().Length > 0) set.Add(part.Trim());
        }

        /// <summary>
        /// The hide list wins over the show list, and an empty show list allows every scene, e.g.
        /// show empty and hide "Menu" allows everything except "Menu".
        /// </summary>
        private bool SceneAllowed(string scene)
        {
            if (scene == null) return true;
            if (_hideScenes.Contains(scene)) return false;
            return _showScenes.Count == 0 || _showScenes.Contains(scene);
        }

        private void Update()
        {
            if (!_ready) return;
            float now = Time.unscaledTime;
            // Hotkeys are read before polling so a toggle takes effect in this same frame.
            if (_cfg.ToggleKey.Value.IsDown()) _visible = !_visible;
            if (_cfg.VanillaKey.Value.IsDown())
            {
                // Setting the entry raises SettingChanged, whose handler reruns ApplyConfig and
                // rebuilds the hide list.
                _cfg.HideVanillaHud.Value = !_cfg.HideVanillaHud.Value;
                Log.LogInfo("Vanilla HUD " + (_cfg.HideVanillaHud.Value ? "hidden" : "shown"));
            }
            if (_cfg.DemoKey.Value.IsDown())
            {
                _demoOn = !_demoOn;
                // The match state is reset whenever demo mode flips, so demo and live data don't
                // mix.
                _state.ResetMatch();
                Log.LogInfo("Demo mode " + (_demoOn ? "on" : "off"));
            }
            if (_cfg.ReloadKey.Value.IsDown())
            {
                Config.Reload();
                ApplyConfig();
                Log.LogInfo("Config reloaded");
            }
            if (_cfg.DumpKey.Value.IsDown())
            {
                try { Log.LogInfo("Dump written to " + DevDump.Write()); }
                catch (Exception ex) { Log.LogError("Dump failed: " + ex); }
            }

            PollScene(now);
            _inMatch = _match.Poll(now);
            // Reset on the rising edge only, so the match state starts clean each time a match
            // begins.
            if (_inMatch && !_wasInMatch) _state.ResetMatch(); // entering a match
            _wasInMatch = _inMatch;
            _state.Time = now;

            // Data is not read while the HUD is hidden.
            if (!Showing) return;

            if (_demoOn)
            {
                _demo.Step(_state, now);
            }
            else
            {
                UpdateData(now);
            }
            UpdateTelemetry(now);
        }

        private void UpdateData(float now)
        {
            object raw;
            float f;

            if (_speedSrc.TryGet(out raw) && ValueConv.ToFloat(raw, out f)) _state.SetSpeed(f * _cfg.SpeedMultiplier.Value, now);
            else _state.ClearSpeed();

            if (_timerSrc.TryGet(out raw) && ValueConv.ToSeconds(raw, out f))
            {
                // A source labelled ELAPSED is never shown as a countdown, whatever the theme
                // says.
                bool cd = _theme.TimerCountsDown && _timerSrc.Label != "ELAPSED";
                _state.SetTimer(f * _cfg.TimerMultiplier.Value, cd, _timerSrc.Label);
            }
            else _state.ClearTimer();

            string song = null;
            // Non-string values are turned into text with ToString before cleaning.
            if (_songSrc.TryGet(out raw) && raw != null) song = _songText.Clean(raw as string ?? raw.ToString());
            _state.SetSong(song, now);

            _state.SourceLabel = SourceLabel(_songSrc.Label);
            UpdateRelease(now);
            UpdatePlayers(now);

            if (_theme.Spectrum) _spectrum.Update(_state, Time.unscaledDeltaTime, _cfg.SpectrumGainDb.Value);
            else SpectrumAnalyzer.Clear(_state);
        }

        private void UpdatePlayers(float now)
        {
            var p = _state.Players;
            if (!_theme.PlayerCards)
            {
                // With cards off, every player slot is marked absent so stale cards can't be
                // drawn.
                for (int i = 0; i < p.Length; i++) p[i].Present = false;
                return;
            }
            if (now < _nextPlayerRead) return;
            // The game's player data is read at most about 30 times a second.
            _nextPlayerRead = now + 1f / 30f; // ~30 Hz
            _llbPlayers.Read(p, now);
        }

        private void UpdateRelease(float now)
        {
            if (!_theme.ShowRelease)
            {
                _state.ClearRelease();
                return;
            }
            bool ready, reduced;
            float progress;
            int frames;

            // The feed is asked first, then the game's own state.
            if (_releaseFeed && NeonHudFeed.TryGetRelease(out ready, out progress, out frames, out reduced))
                _state.SetRelease(ready, progress, frames, reduced, now);
            else if (_releaseLlb && _llbRelease.TryRead(now, out ready, out progress, out frames, out reduced))
                _state.SetRelease(ready, progress, frames, reduced, now);
            else
                _state.ClearRelease();
        }

        /// <summary>
        /// Any label not listed, including game-specific ones, is shown as the game source.
        /// </summary>
        private static string SourceLabel(string label)
        {
            switch (label)
            {
                case "AUDIO": return "SRC:AUDIO";
                case "SCENE": return "SRC:SCENE";
                case "FEED": return "SRC:FEED";
                case "NO LINK": return "SRC:NONE";
                default: return "SRC:GAME";
            }
        }

        private void UpdateTelemetry(float now)
        {
            _fpsFrames++;
            // The rate is frames counted over a window of at least half a second, e.g. 31 frames
            // in 0.5 s gives FPS 62.
            if (now - _fpsTime >= 0.5f)
            {
                _state.FpsLabel = "FPS " + ((int)Math.Round(_fpsFrames / (now - _fpsTime))).ToString();
                _fpsFrames = 0;
                _fpsTime = now;
            }
            if (now >= _nextClock)
            {
                _nextClock = now + 1f;
                // The wall clock label is refreshed once per second.
                _state.ClockLabel = "LOCAL " + DateTime.Now.ToString("HH:mm");
            }
        }

        /// <summary>
        /// Checks the active scene twice a second; a change resets the match, relabels the scene,
        /// reapplies the scene filters and queues another font lookup if none was found.
        /// </summary>
        private void PollScene(float now)
        {
            if (now < _nextScenePoll) return;
            _nextScenePoll = now + 0.5f;
            string name = SceneManager.GetActiveScene().name;
            if (name != _scene)
            {
                _scene = name;
                _state.ResetMatch();
                var pretty = Pretty.Name(name) ?? "";
                // The scene label is cut to 18 characters.
                if (pretty.Length > 18) pretty = pretty.Substring(0, 18);
                _state.SceneLabel = "SCN " + pretty;
                _sceneAllowed = SceneAllowed(name);
                if (!string.IsNullOrEmpty(_cfg.FontName.Value) && _canvas.Font == null) _fontPending = true;
            }
            if (_fontPending)
            {
                _fontPending = false;
                // A failed lookup leaves the font null, so the next scene change queues another
                // attempt.
                _canvas.Font = FindFont(_cfg.FontName.Value);
                if (_canvas.Font == null) Log.LogWarning("Font '" + _cfg.FontName.Value + "' not found; using Unity default (will retry next scene).");
            }
        }

        /// <summary>
        /// Looks in loaded fonts first, matching case-insensitively, then tries an OS font at size
        /// 32 through reflection, returning null if the method is absent or throws.
        /// </summary>
        private static Font FindFont(string name)
        {
            foreach (var f in Resources.FindObjectsOfTypeAll(typeof(Font)))
                if (string.Equals(f.name, name, StringComparison.OrdinalIgnoreCase)) return (Font)f;

            var create = typeof(Font).GetMethod("CreateDynamicFontFromOSFont", new[] { typeof(string), typeof(int) });
            if (create == null) return null;
            try
            {
                var f = create.Invoke(null, new object[] { name, 32 }) as Font;
                // HideAndDontSave keeps the created font out of the hierarchy and stops scene
                // unloads from destroying it.
                if (f != null) f.hideFlags = HideFlags.HideAndDontSave;
                return f;
            }
            catch { return null; }
        }

        private bool Showing
        {
            // Outside demo mode the HUD needs the match gate open; demo mode bypasses the gate but
            // not the scene filter or toggle.
            get { return _ready && _cfg.Enabled.Value && _visible && _sceneAllowed && (_demoOn || _inMatch); }
        }

        private void LateUpdate()
        {
            if (!_ready) return;
            // Vanilla elements are hidden only while the real HUD is drawn, not in demo mode.
            _hider.Apply(Showing && !_demoOn);
        }

        private void OnGUI()
        {
            if (!Showing) return;
            var e = UnityEngine.Event.current;
            // Only the Repaint event draws; other events would paint twice.
            if (e == null || e.type != EventType.Repaint) return;

            float w, h;
            HudPainter.Size(_theme, out w, out h);
            // Scale is relative to a 1080-pixel-high screen, then shrunk to fit 98% of the width,
            // e.g. 1920x1080 at scale 1 with a 2000-wide layout gives s = 1881.6 / 2000 = 0.94.
            float s = Screen.height / 1080f * _cfg.Scale.Value;
            float maxW = Screen.width * 0.98f;
            if (w * s > maxW) s = maxW / w;
            float scaledW = w * s, scaledH = h * s;
            // The HUD is centred horizontally; offsets are in layout units, so they scale with the
            // HUD.
            float x = (Screen.width - scaledW) * 0.5f + _cfg.OffsetX.Value * s;
            float y = _cfg.Anchor.Value == HudAnchor.Bottom
                ? Screen.height - scaledH - _cfg.OffsetY.Value * s
                : _cfg.OffsetY.Value * s;

            // A very low depth draws the HUD above other OnGUI content.
            GUI.depth = -1000;
            _canvas.Begin();
            try
            {
                _painter.Paint(_canvas, _state, _theme, x, y, s);
                if (_theme.PlayerCards)
                    _cardsPainter.Paint(_canvas, _state.Players, _theme, Screen.width, _state.Time, Screen.height / 1080f * _cfg.PlayerCardsScale.Value, _cfg.PlayerCardsOffsetY.Value);
            }
            catch (Exception ex)
            {
                // A paint error hides the HUD so it isn't rethrown every frame; the toggle key
                // shows it again.
                _visible = false;
                Log.LogError("HUD paint failed, hiding HUD (press toggle key to retry): " + ex);
            }
            finally { _canvas.End(); }
        }

        private void OnDestroy()
        {
            // Puts back the vanilla HUD elements; the canvas can be null if Awake failed before
            // creating it.
            _hider.Restore();
            if (_canvas != null) _canvas.Release();
        }
    }
}
