/*
 * Draws the corner cards for the fighters. Paint stores the canvas, theme, scale and opacity in
 * fields that every drawing helper reads, so the helpers are only meaningful during a Paint call.
 * Paint collects up to four present cards and shrinks the scale so the row fits. It draws the band
 * if enabled, then places each card and picks the full or compact drawing. Each card draws its
 * panel, badge and texts, then DrawHp (segments plus a SevenSeg number) and DrawEnergy. All
 * placement goes through Box, which flips card-local coordinates for right-hand cards.
 */
using System;

namespace NeonHud.Core;

/// <summary>
/// Corner cards for 1..4 fighters: a chamfered team-coloured card per fighter on an optional dark band,
/// with HP segments, a seven-segment HP number and an SP meter. Cards on the right half are mirrored,
/// and the scale k shrinks when the cards don't fit across.
/// </summary>
public sealed class PlayerCardsPainter
{
    // Stage-space geometry.
    public const float CardW = 380f, CardH = 96f, Margin = 24f, Top = 16f, BandH = 132f;
    /// <summary>
    /// Used instead of the full set when theme.Compact is on.
    /// </summary>
    public const float CompactCardW = 260f, CompactCardH = 58f, CompactMargin = 16f, CompactTop = 10f, CompactBandH = 80f;

    /// <summary>
    /// Holds the indices into cards of the present fighters. It is reused across calls, and only
    /// the first n entries are valid.
    /// </summary>
    private readonly int[] _order = new int[4];
    private ICanvas c;
    private HudTheme th;
    private float k;
    /// <summary>
    /// Every colour passes through A(), so this one value dims the whole card set.
    /// </summary>
    private float op;     // theme opacity

    /// <summary>
    /// The current mode's card width in stage units; Box mirrors against it.
    /// </summary>
    private float _cw;

    /// <summary>Draw cards for every present card, spread side by side. offsetY slides the whole band
    /// down.</summary>
    public void Paint(ICanvas canvas, PlayerCard[] cards, HudTheme theme, float screenW, float time,
                      float scale, float offsetY)
    {
        c = canvas;
        th = theme;
        k = scale;
        op = HudMath.Clamp01(theme.Opacity);
        var compact = theme.Compact;
        _cw = compact ? CompactCardW : CardW;
        var margin = compact ? CompactMargin : Margin;
        var top = compact ? CompactTop : Top;
        var band = compact ? CompactBandH : BandH;

        var n = 0;
        // Stops at four, so a fifth or later present card is never drawn.
        for (var i = 0; i < cards.Length && n < _order.Length; i++)
            if (cards[i] != null && cards[i].Present) _order[n++] = i;
        if (n == 0) return;

        // gap 12 between cards; shrink so mirrored sides can't meet in the middle
        var need = n * _cw + 2f * margin + (n - 1) * 12f;
        // Worked example: four full cards need 4·380 + 2·24 + 3·12 = 1604 units, so on a 1280-px
        // screen at scale 1, k becomes 1280/1604 ≈ 0.80.
        if (need * k > screenW) k = screenW / need;
        var y0 = offsetY * k;
        if (th.PlayerBand) DrawBand(screenW, y0, band);

        var cw = _cw * k;
        var m = margin * k;
        for (var j = 0; j < n; j++)
        {
            // Spreads cards evenly, with the first at the left margin and the last flush to the
            // right margin. With n=2, screenW 1920 and k=1, the second x is 24 + (1920−48−380) =
            // 1516, so it ends at 1896. The n==1 branch avoids dividing by zero.
            var x = n == 1 ? m : m + j * (screenW - 2f * m - cw) / (n - 1);
            // With three cards on 1920 px, the middle card's centre sits at exactly 960, which is
            // not past 961, so it stays unmirrored. A lone card never mirrors.
            var mirror = n > 1 && x + cw * 0.5f > screenW * 0.5f + 1f;
            if (compact) DrawCompactCard(cards[_order[j]], x, y0 + top * k, mirror, time);
            else DrawCard(cards[_order[j]], x, y0 + top * k, mirror, time);
        }
    }

    /// <summary>
    /// The first overload scales the colour's own alpha by opacity. The second replaces that alpha
    /// with a·op.
    /// </summary>
    private Col A(Col col) => col.WithA(col.A * op);
    private Col A(Col col, float a) => col.WithA(a * op);

    private Col Dark => new(0.03f, 0.03f, 0.07f, op); // the near-black that sits on a team-coloured badge

    private Col TeamCol(int team)
    {
        // A team outside the array falls back to the text colour.
        var t = th.TeamColours;
        return team >= 0 && team < t.Length ? t[team] : th.Text;
    }

    // ── band ────────────────────────────────────────────────────────────────────────────────────────

    private void DrawBand(float screenW, float y0, float bandH)
    {
        var h = bandH * k;
        // Gradient: a translucent fade that thins out towards the bottom of the band.
        const int steps = 6;
        for (var s = 0; s < steps; s++)
        {
            // Alpha falls by a sixth of 0.75·Background.A per strip, ending at 0.125·A. Each strip
            // is half a pixel taller so it overlaps the next.
            var a = th.Background.A * 0.75f * (1f - s / (float)steps);
            c.Fill(new RectF(0, y0 + h * s / steps, screenW, h / steps + 0.5f), A(th.Background, a));
        }
        var line = y0 + h - 2f * k;
        c.Fill(new RectF(0, line, screenW, Math.Max(1f, 1.5f * k)), A(th.Primary, 0.35f));
        for (var x = 0f; x < screenW; x += 40f * k)
            c.Fill(new RectF(x, line - 3f * k, Math.Max(1f, 1.5f * k), 7f * k), A(th.Primary, 0.25f));
        if (th.Scanlines) c.Scanlines(new RectF(0, y0, screenW, h), Math.Max(2f, 3f * k), new Col(0, 0, 0, 0.18f * op));
    }

    // ── one card ────────────────────────────────────────────────────────────────────────────────────

    /// <summary>A box at logical x=lx (px from the card's left when not mirrored, from its right when
    /// mirrored) with stage-space width w/height h.</summary>
    private RectF Box(float x, float y, float lx, float ly, float w, float h, bool mirror)
    {
        // Mirrored, rx counts from the right. For example, the full badge (lx 14, w 44) lands at
        // rx 322, 14 units from the right edge.
        var rx = mirror ? _cw - lx - w : lx;
        return new RectF(x + rx * k, y + ly * k, w * k, h * k);
    }

    private void DrawCard(PlayerCard p, float x, float y, bool mirror, float t)
    {
        var tc = TeamCol(p.Team);
        // Blinks at 4 Hz: on for 0.125 s, off for 0.125 s.
        var flash = p.Lethal && (int)(t * 8f) % 2 == 0;
        var edge = p.Lethal ? (flash ? th.Warn : th.Warn.WithA(0.5f)) : tc;

        var card = new RectF(x, y, CardW * k, CardH * k);
        // In the dim lethal phase, the edge keeps Warn's 0.5 alpha. Otherwise its alpha is forced
        // to 0.9.
        c.Panel(card, 14f * k, 14f * k, A(th.Background), p.Lethal && !flash ? A(edge) : A(edge, 0.9f), Math.Max(1f, 1.5f * k));
        c.Fill(Box(x, y, 6f, 8f, 4f, 80f, mirror), A(tc));
        if (th.Scanlines) c.Scanlines(card, Math.Max(2f, 3f * k), new Col(0, 0, 0, 0.2f * op));

        var tag = Box(x, y, 14f, 6f, 44f, 22f, mirror);
        c.Panel(tag, 6f * k, 0f, A(tc, 0.95f), default, 0f);
        c.Text(tag, p.Tag, 14f * k, Dark, TextAlign.Center, true);
        var al = mirror ? TextAlign.Right : TextAlign.Left;
        var ar = mirror ? TextAlign.Left : TextAlign.Right;
        c.Text(Box(x, y, 64f, 6f, 170f, 22f, mirror), p.Character, 15f * k, A(th.Text), al, true);
        // The second line appears only when Name is set and differs from the badge text.
        if (p.Name.Length > 0 && p.Name != p.Tag)
            c.Text(Box(x, y, 64f, 26f, 200f, 14f, mirror), p.Name, 10f * k, A(th.Primary, 0.6f), al, false);
        if (p.ScoreText.Length > 0)
            c.Text(Box(x, y, 250f, 6f, 116f, 22f, mirror), p.ScoreText, 14f * k, A(th.Accent), ar, true);

        // Each of the 24 segments is (260 − 23·2.5)/24 ≈ 8.44 units wide.
        DrawHp(p, x, y, mirror, t, new HpGeom
        {
            X = 18f, Y = 44f, W = 260f, H = 28f, Gap = 2.5f, Segs = 24,
            NumX = 290f, NumY = 42f, NumW = 56f, NumH = 30f, DigitH = 26f, DigitW = 15f, Stroke = 3.6f, Spacing = 4f,
        });
        // The max sits to the right of the number and is blank when HP is off.
        c.Text(Box(x, y, 348f, 50f, 30f, 20f, mirror), p.HpOff ? "" : p.HpMaxText, 9f * k, A(th.Primary, 0.5f), al, false);
        if (p.Lethal)
            c.Text(Box(x, y, 250f, 26f, 116f, 16f, mirror), "!! LETHAL", 11f * k, flash ? A(th.Warn) : A(th.Warn, 0.4f), ar, true);

        DrawEnergy(p, Box(x, y, 18f, 80f, 260f, 7f, mirror), mirror, t);
        c.Text(Box(x, y, 284f, 74f, 82f, 18f, mirror), p.EnergyFull ? "SP READY" : "SP", 10f * k,
            p.EnergyFull ? A(th.Hit) : A(th.Primary, 0.55f), ar, true);
    }

    /// <summary>Compact card: one row of HP segments and an HP number.</summary>
    private void DrawCompactCard(PlayerCard p, float x, float y, bool mirror, float t)
    {
        var tc = TeamCol(p.Team);
        var flash = p.Lethal && (int)(t * 8f) % 2 == 0;
        var edge = p.Lethal ? (flash ? th.Warn : th.Warn.WithA(0.5f)) : tc;

        var al = mirror ? TextAlign.Right : TextAlign.Left;
        var ar = mirror ? TextAlign.Left : TextAlign.Right;
        var card = new RectF(x, y, CompactCardW * k, CompactCardH * k);
        c.Panel(card, 9f * k, 9f * k, A(th.Background), p.Lethal && !flash ? A(edge) : A(edge, 0.9f), Math.Max(1f, 1.2f * k));
        c.Fill(Box(x, y, 4f, 6f, 3f, 46f, mirror), A(tc));
        if (th.Scanlines) c.Scanlines(card, Math.Max(2f, 3f * k), new Col(0, 0, 0, 0.2f * op));

        var tag = Box(x, y, 11f, 5f, 28f, 15f, mirror);
        c.Panel(tag, 4f * k, 0f, A(tc, 0.95f), default, 0f);
        c.Text(tag, p.Tag, 10f * k, Dark, TextAlign.Center, true);
        c.Text(Box(x, y, 45f, 5f, 140f, 15f, mirror), p.Character, 10f * k, A(th.Text), al, true);

        if (p.Lethal)
        {
            // LETHAL takes over the score slot, so the score is hidden while lethal.
            c.Text(Box(x, y, 168f, 5f, 84f, 15f, mirror), "LETHAL", 10f * k, flash ? A(th.Warn) : A(th.Warn, 0.4f), ar, true);
        }
        else if (p.ScoreText.Length > 0)
        {
            c.Text(Box(x, y, 168f, 5f, 84f, 15f, mirror), p.ScoreText, 10f * k, A(th.Accent), ar, true);
        }

        // Each of the 20 segments is (186 − 19·2)/20 = 7.4 units wide.
        DrawHp(p, x, y, mirror, t, new HpGeom
        {
            X = 11f, Y = 24f, W = 186f, H = 17f, Gap = 2f, Segs = 20,
            NumX = 201f, NumY = 22f, NumW = 51f, NumH = 21f, DigitH = 17f, DigitW = 10f, Stroke = 2.5f, Spacing = 3f,
        });
        DrawEnergy(p, Box(x, y, 11f, 46f, 186f, 4f, mirror), mirror, t);
        if (p.EnergyFull)
            c.Text(Box(x, y, 201f, 42f, 51f, 12f, mirror), "SP", 8f * k, A(th.Hit), ar, true);
    }

    private void DrawEnergy(PlayerCard p, RectF eb, bool mirror, float t)
    {
        c.Fill(eb, A(th.Primary, 0.08f));
        var w = eb.W * HudMath.Clamp01(p.Energy01);
        // When the meter is full, the pulse swings between 0.2 and 1.0.
        var pulse = p.EnergyFull ? 0.6f + 0.4f * (float)Math.Sin(t * 10f) : 1f;
        var col = p.EnergyFull ? Col.Lerp(th.Hit, Col.White, 0.3f * pulse) : th.Primary;
        // A mirrored meter fills from its right edge.
        if (w > 0f) c.Fill(mirror ? new RectF(eb.Right - w, eb.Y, w, eb.H) : new RectF(eb.X, eb.Y, w, eb.H), A(col, 0.9f * pulse));
    }

    /// <summary>
    /// Stage-space layout for DrawHp; each card size passes its own values.
    /// </summary>
    private struct HpGeom
    {
        public float X, Y, W, H, Gap;
        public int Segs;
        public float NumX, NumY, NumW, NumH;
        public float DigitH, DigitW, Stroke, Spacing;
    }

    /// <summary>HP segments with the ghost trail and a pulse for pending damage, then the exact points as
    /// a seven-segment number, right-aligned in its box (left-aligned when mirrored).</summary>
    private void DrawHp(PlayerCard p, float x, float y, bool mirror, float t, HpGeom g)
    {
        var gap = g.Gap;
        var seg = (g.W - gap * (g.Segs - 1)) / g.Segs;
        // With HP off, every segment counts as filled and the pending-damage pulse is skipped.
        var dmg = p.HpOff ? 1f : p.Hp;
        // Segments whose centres lie between fill and dmg pulse as pending damage. For example, Hp
        // 0.6 and Threat 0.25 give fill 0.35; on 24 segments, segments 8..13 pulse and 0..7 stay
        // solid.
        var fill = Math.Max(0f, dmg - p.Threat);
        var since = t - p.GhostAt;
        // The ghost range lasts 0.7 s after GhostAt, and its alpha falls linearly to zero.
        var ghost = since < 0.7f ? Math.Max(dmg, p.GhostFrom) : dmg;
        var trail = HudMath.Clamp01(1f - since / 0.7f);
        var flash = p.Lethal && (int)(t * 8f) % 2 == 0;

        // Above half HP the colour is Primary. Below it, the colour blends from Warn at 0 towards
        // Accent; at 0.25 HP it is halfway.
        var hp = dmg > 0.5f ? th.Primary : Col.Lerp(th.Warn, th.Accent, dmg / 0.5f);
        for (var i = 0; i < g.Segs; i++)
        {
            var center = (i + 0.5f) / g.Segs;
            var r = Box(x, y, g.X + i * (seg + gap), g.Y, seg, g.H, mirror);
            Col sc;
            float sa;
            // A segment counts as filled when its centre is at or below dmg. Lethal overrides
            // pending damage, which overrides the normal colour.
            if (center <= dmg)
            {
                if (p.Lethal) { sc = th.Warn; sa = flash ? 1f : 0.45f; }
                else if (!p.HpOff && center > fill) { sc = Col.Lerp(th.Warn, th.Secondary, 0.3f); sa = 0.55f + 0.35f * (float)Math.Sin(t * 12f); }
                else { sc = hp; sa = 0.95f; }
            }
            else if (center <= ghost) { sc = th.Ghost; sa = 0.85f * trail; }
            else { sc = th.Primary; sa = 0.07f; }
            // Skips faded-out ghost segments, whose alpha reaches zero.
            if (sa > 0f) c.Fill(r, A(sc, sa));
        }

        var digitH = g.DigitH * k;
        var digitW = g.DigitW * k;
        var stroke = g.Stroke * k;
        var spacing = g.Spacing * k;
        var on = p.Lethal ? (flash ? A(th.Warn) : A(th.Warn, 0.5f)) : A(th.Text);
        var nb = Box(x, y, g.NumX, g.NumY, g.NumW, g.NumH, mirror);
        var w = SevenSeg.Measure(p.HpText, digitW, stroke, spacing);
        // The number is right-aligned in its box, and left-aligned when mirrored.
        var sx = mirror ? nb.X : nb.Right - w;
        // The number is centred vertically, and its unlit segments draw as a faint Primary ghost.
        SevenSeg.Draw(c, p.HpText, sx, nb.Y + (nb.H - digitH) * 0.5f, digitW, digitH, stroke, spacing, on, A(th.Primary, 0.06f));
    }
}
