using System;

namespace NeonHud.Core;

/// <summary>
/// One fighter's live corner card: the fighter state pushed in from outside plus its formatting
/// (HP points, points-vs-stocks, HP-drop ghost trail).
/// </summary>
public sealed class PlayerCard
{
    public bool Present;
    public int Team = 4;
    public int Index;
    public string Tag = "P1";    // slot badge text
    public string Character = ""; // display name
    public string Name = "";     // internal name, shown on a second line when present

    // ── HP ────────────────────────────────────────────────────────────────────────────────────────
    public bool HpOff;           // no display HP
    public float Hp;             // 0..1
    public float Threat;
    public bool Lethal;
    public int HpMax = 100;
    public string HpText = "--"; // exact HP points, for the seven-seg display
    public string HpMaxText = "/100"; // slash-prefixed max shown beside the current HP

    public int HpPoints;         // exact HP points, 0..HpMax
    public int Stocks = -1;      // -1 = unknown
    public int Points = -1;      // -1 = unknown
    public string ScoreText = ""; // the display string for either mode, already formatted

    // SP meter
    public float Energy01;       // 0..1
    public bool EnergyFull;

    /// <summary>True when the score shows points instead of stocks.</summary>
    public bool PointsMode;

    /// <summary>HP the ghost trail is chasing down (>= Hp when a drop is in flight).</summary>
    public float GhostFrom;
    /// <summary>Seconds timestamp of the last drop that arms the ghost trail.</summary>
    public float GhostAt = -100f;

    /// <summary>Identity of the fighter in this corner. Recomputes the tag only when the
    /// index changes.</summary>
    public void SetIdentity(int index, int team, string character, string name)
    {
        Index = index;
        // A team outside 0..4 falls back to 4, the neutral palette slot.
        Team = team < 0 || team > 4 ? 4 : team;
        // Tag is rebuilt only when its digit no longer matches the index. From index 9 up the tag
        // has three characters, so it is rebuilt on every call.
        if (Tag.Length != 2 || Tag[1] != (char)('1' + index)) Tag = "P" + (index + 1);
        Character = character ?? "";
        Name = name ?? "";
    }

    /// <summary>Update the HP value. `now` is seconds; a drop larger than 0.2% arms the ghost trail,
    /// which fades out over 0.7 s.</summary>
    public void SetHp(float hp, int hpMax, bool hpOff, float threat, bool lethal, float now)
    {
        hp = HudMath.Clamp01(hp);
        // A negative _lastHp means no earlier sample, so the first sample after construction or
        // Reset never arms the trail. 0.002 is the 0.2% threshold.
        if (_lastHp >= 0f && hp < _lastHp - 0.002f)
        {
            // A drop landing while a previous ghost is still showing must not cut the trail short.
            GhostFrom = (now - GhostAt) < 0.6f ? Math.Max(GhostFrom, _lastHp) : _lastHp;
            GhostAt = now;
        }
        _lastHp = hp;
        Hp = hp;
        HpOff = hpOff;
        Threat = Math.Max(0f, threat);
        Lethal = lethal;
        HpMax = hpMax;
        // Any nonzero HP shows at least 1 point, and above 0.98 shows full. With hpMax 100: 0.005
        // gives 1, 0.5 gives 51, 0.985 gives 100.
        var points = hp <= 0f ? 0 : hp > 0.98f ? hpMax : 1 + (int)Math.Floor(hp * hpMax);
        HpPoints = points;
        // The string is formatted only when the shown value changes, not on every frame.
        if (points != _lastHpPoints || hpOff != _lastHpOff)
        {
            _lastHpPoints = points;
            _lastHpOff = hpOff;
            HpText = hpOff ? "--" : points.ToString();
        }
        if (hpMax != _lastHpMax)
        {
            _lastHpMax = hpMax;
            HpMaxText = "/" + hpMax;
        }
    }

    /// <summary>Points vs stocks. A negative value is unknown and renders as an empty string.</summary>
    public void SetScore(bool pointsMode, int stocks, int points)
    {
        PointsMode = pointsMode;
        Stocks = stocks;
        Points = points;
        var val = pointsMode ? points : stocks;
        // The raw fields above are already stored. Only the text formatting is skipped.
        if (val == _lastScore && pointsMode == _lastPointsMode) return;
        _lastScore = val;
        _lastPointsMode = pointsMode;
        ScoreText = pointsMode
            ? points < 0 ? "" : points + " PTS"
            : stocks < 0 ? "" : "x" + stocks;
    }

    /// <summary>
    /// Clearing _lastHp keeps the next fighter's HP from reading as a drop. GhostAt -100 puts the
    /// trail well past its 0.7 s window.
    /// </summary>
    public void Reset()
    {
        Present = false;
        _lastHp = -1f;
        GhostAt = -100f;
    }

    // Dedup so text is only re-formatted when it changes.
    private float _lastHp = -1f;
    /// <summary>
    /// int.MinValue never matches a real value, so the first call always formats.
    /// </summary>
    private int _lastHpPoints = int.MinValue;
    private bool _lastHpOff;
    private int _lastHpMax = int.MinValue;
    private int _lastScore = int.MinValue;
    private bool _lastPointsMode;
}
