namespace NeonHud.Core;

/// <summary>
/// Seven-segment digits built from plain quads on ICanvas, so every backend draws them.
/// </summary>
public static class SevenSeg
{
    /// <summary>
    /// Only the middle segment (bit 6) is lit.
    /// </summary>
    private const byte Dash = 1 << 6;

    // segment bits: 0 top, 1 top-right, 2 bottom-right, 3 bottom, 4 bottom-left, 5 top-left, 6 middle
    private static readonly byte[] DigitMask = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };

    /// <summary>Advance width of one character: a digit is dw wide, a colon/dot is a narrow stack.</summary>
    public static float CharWidth(char ch, float dw, float t)
        => ch == ':' || ch == '.' ? t * 1.6f : dw;

    /// <summary>Total width of a seg7 run; centering callers measure first.</summary>
    public static float Measure(string s, float dw, float t, float spacing)
    {
        if (string.IsNullOrEmpty(s)) return 0f;
        var w = 0f;
        for (var i = 0; i < s.Length; i++)
        {
            w += CharWidth(s[i], dw, t);
            // Spacing sits only between characters, not after the last. Example: "123" with dw 15,
            // t 3.6, spacing 4 measures 53.
            if (i < s.Length - 1) w += spacing;
        }
        return w;
    }

    /// <summary>Draw s at (x,y). (x,y) is the top-left of a full-height digit cell; the unlit segments
    /// are a dim ghost so the display keeps its shape mid-change.</summary>
    public static void Draw(ICanvas c, string s, float x, float y, float dw, float dh, float t, float spacing, Col on, Col ghost)
    {
        if (string.IsNullOrEmpty(s)) return;
        for (var i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            if (ch == ':')
            {
                var d = t * 1.1f;
                var cx = x + (t * 1.6f - d) * 0.5f;
                c.Fill(new RectF(cx, y + dh * 0.3f - d * 0.5f, d, d), on);
                c.Fill(new RectF(cx, y + dh * 0.7f - d * 0.5f, d, d), on);
            }
            else if (ch == '.')
            {
                var d = t * 1.1f;
                c.Fill(new RectF(x + (t * 1.6f - d) * 0.5f, y + dh - d, d, d), on);
            }
            else
            {
                byte mask = 0;
                // Characters other than digits, '-', ':' and '.' get mask 0 and draw as a
                // full-width all-ghost cell.
                if (ch >= '0' && ch <= '9') mask = DigitMask[ch - '0'];
                else if (ch == '-') mask = Dash;
                DrawDigit(c, mask, x, y, dw, dh, t, on, ghost);
            }
            // The advance must match Measure exactly, or right-aligned numbers drift.
            x += CharWidth(ch, dw, t) + spacing;
        }
    }

    private static void DrawDigit(ICanvas c, byte mask, float x, float y, float w, float h, float t, Col on, Col ghost)
    {
        // The pad leaves a small gap where segments meet. Example: w 15, h 26, t 3.6 gives pad
        // 0.54, vh 10.66 and hw 6.72.
        var pad = t * 0.15f;
        var half = h * 0.5f;
        var vh = half - t * 0.5f - pad;
        var hw = w - 2f * t - pad * 2f;
        var hx = x + t + pad;
        for (var s = 0; s < 7; s++)
        {
            var lit = (mask & (1 << s)) != 0;
            // With a fully transparent ghost, unlit segments are skipped instead of filled
            // invisibly.
            if (!lit && ghost.A <= 0f) continue;
            RectF r;
            switch (s)
            {
                case 0: r = new RectF(hx, y, hw, t); break;
                case 1: r = new RectF(x + w - t, y, t, vh); break;
                case 2: r = new RectF(x + w - t, y + half + t * 0.5f + pad, t, vh); break;
                case 3: r = new RectF(hx, y + h - t, hw, t); break;
                case 4: r = new RectF(x, y + half + t * 0.5f + pad, t, vh); break;
                case 5: r = new RectF(x, y, t, vh); break;
                default: r = new RectF(hx, y + half - t * 0.5f, hw, t); break;
            }
            c.Fill(r, lit ? on : ghost);
        }
    }
}
