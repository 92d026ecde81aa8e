/*
 * Defines the value sources the HUD reads from. Each TryGet returns false when there is no value
 * right now, and Label names where the value came from. ChainSource tries its sources in order and
 * keeps the first one that gives a value usable for its ValueKind, taking that source's label. The
 * other sources read the feed, reflection paths, the scene name, level time, a UI text member, a
 * tracked object's movement or the longest playing audio clip. Sources that search the scene limit
 * failed searches with unscaled-time timers.
 */
namespace NeonHud;

using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

internal abstract class Source
{
    public abstract bool TryGet(out object value);
    public virtual string Label { get { return "CFG"; } }
}

internal sealed class NullSource : Source
{
    public override bool TryGet(out object value) { value = null; return false; }
    public override string Label { get { return "NO LINK"; } }
}

internal sealed class ChainSource : Source
{
    private readonly Source[] _items;
    private readonly ValueKind _kind;
    private string _label;

    public ChainSource(Source[] items, ValueKind kind)
    {
        _items = items; _kind = kind;
        // Until the first TryGet, the label is the one of the first source.
        _label = items.Length > 0 ? items[0].Label : "NO LINK";
    }

    public override string Label { get { return _label; } }

    public override bool TryGet(out object value)
    {
        for (int i = 0; i < _items.Length; i++)
        {
            // A source that returns true with an unusable value, such as a negative speed, is
            // passed over in favour of the next one.
            if (_items[i].TryGet(out value) && Usable(_kind, value)) { _label = _items[i].Label; return true; }
        }
        value = null;
        _label = "NO LINK";
        return false;
    }

    internal static bool Usable(ValueKind kind, object v)
    {
        if (v == null) return false;
        float f;
        switch (kind)
        {
            case ValueKind.Speed: return ValueConv.ToFloat(v, out f) && f >= 0f && !float.IsNaN(f) && !float.IsInfinity(f);
            // A timer is usable when it converts, including "m:ss" strings, to at least 0 and less
            // than 360000 seconds, which is 100 hours.
            case ValueKind.Timer: return ValueConv.ToSeconds(v, out f) && f >= 0f && f < 360000f;
            default:
                // For the song, any object whose text is not blank is accepted.
                string s = v as string ?? v.ToString();
                return s != null && s.Trim().Length > 0;
        }
    }
}

internal sealed class StaticSource : Source
{
    private readonly string _text;
    public StaticSource(string text) { _text = text; }
    /// <summary>
    /// Always reports success, even with null text; ChainSource.Usable then rejects null or blank
    /// values.
    /// </summary>
    public override bool TryGet(out object value) { value = _text; return true; }
}

internal sealed class FeedSource : Source
{
    private readonly ValueKind _kind;
    public FeedSource(ValueKind kind) { _kind = kind; }
    public override bool TryGet(out object value) { return NeonHudFeed.TryGet(_kind, out value); }
    public override string Label { get { return "FEED"; } }
}

internal sealed class ReflectSource : Source
{
    private readonly ReflectionPath _path;
    public ReflectSource(ReflectionPath path) { _path = path; }
    public override bool TryGet(out object value) { return _path.TryEvaluate(out value); }
    public override string Label { get { return "MATCH"; } }
}

internal sealed class ElapsedSource : Source
{
    public override bool TryGet(out object value) { value = Time.timeSinceLevelLoad; return true; }
    public override string Label { get { return "ELAPSED"; } }
}

internal sealed class SceneSource : Source
{
    private string _scene;
    private string _pretty;

    public override bool TryGet(out object value)
    {
        string s = SceneManager.GetActiveScene().name;
        // Pretty.Name is recomputed only when the active scene name changes.
        if (s != _scene) { _scene = s; _pretty = Pretty.Name(s); }
        value = _pretty;
        return !string.IsNullOrEmpty(_pretty);
    }

    public override string Label { get { return "SCENE"; } }
}

internal sealed class UiTextSource : Source
{
    private readonly string _path;
    private Component _comp;
    private PropertyInfo _prop;
    private FieldInfo _field;
    private float _nextFind;

    public UiTextSource(string path) { _path = path; }

    public override bool TryGet(out object value)
    {
        value = null;
        // A destroyed component also compares equal to null, so it is searched for again, at most
        // once per second.
        if (_comp == null)
        {
            float now = Time.unscaledTime;
            if (now < _nextFind) return false;
            _nextFind = now + 1f;
            GameObject go = GameObject.Find(_path);
            if (go == null) return false;
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c == null) continue;
                // The first component on the object that exposes a readable string "text" member
                // is used, and its member is cached alongside it.
                if (TextAccess.Find(c.GetType(), out _prop, out _field)) { _comp = c; break; }
            }
            if (_comp == null) return false;
        }
        value = _prop != null ? _prop.GetValue(_comp, null) : _field.GetValue(_comp);
        return value != null;
    }

    public override string Label { get { return "MATCH"; } }
}

internal sealed class TrackSource : Source
{
    private readonly string _name;
    private Transform _t;
    private float _nextFind;
    private float _lastMoving;
    private float _speed;
    private Vector3 _last;
    private bool _hasLast;
    private int _lastFrame = -1;

    public TrackSource(string name) { _name = name; }

    public override bool TryGet(out object value)
    {
        value = null;
        if (_t == null)
        {
            float now = Time.unscaledTime;
            if (now < _nextFind) return false;
            _nextFind = now + 1f;
            GameObject go = GameObject.Find(_name);
            if (go == null) return false;
            _t = go.transform; _hasLast = false;
        }

        // Several reads in one frame return the same speed instead of measuring a zero movement
        // again.
        if (Time.frameCount == _lastFrame) { value = _speed; return true; }
        _lastFrame = Time.frameCount;

        Vector3 pos = _t.position;
        float dt = Time.deltaTime;
        // Right after the object is found, or on a zero-length frame, only the position is
        // recorded.
        if (!_hasLast || dt <= 0f) { _last = pos; _hasLast = true; value = _speed; return true; }

        float inst = (pos - _last).magnitude / dt;
        _last = pos;

        float now2 = Time.unscaledTime;
        if (inst > 0.01f)
        {
            // Smoothing with factor 0.35: going from 10 toward a reading of 20 gives 10 + 10 ×
            // 0.35 = 13.5, while a speed of 0 jumps straight to the first reading.
            _speed = _speed <= 0f ? inst : _speed + (inst - _speed) * 0.35f;
            _lastMoving = now2;
        }
        else if (now2 - _lastMoving > 0.75f)
        {
            // Speed drops to zero only after 0.75 s without movement above 0.01, so short pauses
            // do not make the display flicker.
            _speed = 0f;
        }
        value = _speed;
        return true;
    }

    public override string Label { get { return "TRACK"; } }
}

internal sealed class AudioSongSource : Source
{
    private float _next;
    private AudioClip _clip;
    private string _title;

    public override bool TryGet(out object value)
    {
        float now = Time.unscaledTime;
        // All AudioSources are scanned at most once per second; between scans the cached title is
        // returned.
        if (now >= _next)
        {
            _next = now + 1f;
            AudioSource best = null;
            float bestLen = 0f;
            UnityEngine.Object[] all = UnityEngine.Object.FindObjectsOfType(typeof(AudioSource));
            for (int i = 0; i < all.Length; i++)
            {
                AudioSource a = all[i] as AudioSource;
                if (a == null || !a.isPlaying || a.clip == null) continue;
                float len = a.clip.length;
                if (len < 30f) continue; // too short for music
                // Looping clips count double, so a looping 60 s clip, scored 120, beats a one-shot
                // 100 s clip.
                float est = len * (a.loop ? 2f : 1f);
                if (est > bestLen) { best = a; bestLen = est; }
            }
            // The title is cleared when nothing qualifies and is recomputed only when the chosen
            // clip changes.
            if (best == null) { _clip = null; _title = null; }
            else if (best.clip != _clip)
            {
                _clip = best.clip;
                _title = Pretty.Name(_clip.name);
            }
        }
        value = _title;
        return _title != null;
    }

    public override string Label { get { return "AUDIO"; } }
}

internal static class TextAccess
{
    /// <summary>
    /// Misses are cached as null too, so types without a text member are not probed again.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<System.Type, MemberInfo> Cache =
        new System.Collections.Generic.Dictionary<System.Type, MemberInfo>();

    public static bool Find(System.Type t, out PropertyInfo prop, out FieldInfo field)
    {
        prop = null; field = null;
        MemberInfo m;
        if (!Cache.TryGetValue(t, out m))
        {
            const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // A public readable string property "text" is preferred; otherwise fields named text,
            // m_text or m_Text of any visibility are tried.
            PropertyInfo pi = t.GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
            if (pi != null && pi.PropertyType == typeof(string) && pi.CanRead && pi.GetIndexParameters().Length == 0)
            {
                m = pi;
            }
            else
            {
                FieldInfo f = t.GetField("text", F) ?? t.GetField("m_text", F) ?? t.GetField("m_Text", F);
                if (f != null && f.FieldType == typeof(string)) m = f;
            }
            Cache[t] = m;
        }
        prop = m as PropertyInfo;
        field = m as FieldInfo;
        return m != null;
    }
}

internal sealed class SongText
{
    private string _raw;
    private string _clean;

    public string Clean(string raw)
    {
        if (raw == null) return null;
        // Returns the stored result when the input equals the previous input.
        if (raw == _raw) return _clean;
        _raw = raw;
        _clean = Convert(raw);
        return _clean;
    }

    internal static string Convert(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        bool inTag = false;
        foreach (char c in raw)
        {
            // Removes anything between '<' and '>', such as rich-text tags; an unclosed '<' drops
            // the rest of the text.
            if (c == '<') { inTag = true; continue; }
            if (inTag) { if (c == '>') inTag = false; continue; }
            sb.Append(c);
        }
        string s = sb.ToString().Trim();
        if (s.Length == 0) return null;

        int slash = s.LastIndexOfAny(new[] { '/', '\\' });
        bool oneToken = s.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) < 0;
        // A single token with a path separator keeps only its last part: "Audio/bgm_stage1"
        // becomes "bgm_stage1" and then "STAGE1" through Pretty.Name.
        if (slash >= 0 && slash < s.Length - 1 && oneToken) s = s.Substring(slash + 1);

        if (oneToken) return Pretty.Name(s);

        sb.Length = 0;
        bool prevBreak = false;
        foreach (char c in s)
        {
            if (c == '\r') continue;
            // Multi-line text becomes one line: "Artist\n  Song" gives "ARTIST // SONG", because
            // each newline turns into " // " and whitespace after a break or other whitespace is
            // dropped.
            if (c == '\n') { sb.Append(" // "); prevBreak = true; continue; }
            if (char.IsWhiteSpace(c)) { if (!prevBreak) sb.Append(' '); prevBreak = true; continue; }
            sb.Append(c); prevBreak = false;
        }
        return sb.ToString().Trim().ToUpperInvariant();
    }
}
