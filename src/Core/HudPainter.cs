/*
 * Renders a HUD of ball speed, hit-release progress, song title, audio level and spectrum, and a
 * match timer onto an ICanvas, using a HudState snapshot and a HudTheme. Paint is the single entry
 * point. It stores the canvas, state, theme, origin, scale and opacity in fields that every
 * private draw method reads, so those fields must be set before any of those methods run. It then
 * draws either the full layout (left, right, core, footer, optional release band and a closing
 * scanline pass) or the compact board. Every position is in design pixels mapped through R, and
 * every colour goes through A to apply the theme opacity.
 */
using System;
using System.Collections.Generic;

namespace NeonHud.Core
{
    /// <summary>
    /// HUD rendering. Every element is drawn from a HudState and a HudTheme onto a pluggable
    /// ICanvas, in either the full layout or the compact band layout.
    /// </summary>
    public sealed class HudPainter
    {
        /// <summary>
        /// Design width of the full layout; the rightmost panels end exactly at x = 1000 + 240.
        /// </summary>
        public const float BaseWidth = 1240f;
        /// <summary>
        /// Height of the fixed top band reserved above the main panels in the full layout.
        /// </summary>
        public const float TopBand = 50f;
        /// <summary>
        /// Design height of the full layout, returned by Size together with BaseWidth; it covers
        /// the top band plus panels and footer text down to about y = 230.
        /// </summary>
        public const float BaseHeight = 282f;

        /// <summary>
        /// Per-call drawing context, assigned at the start of Paint and read by every helper;
        /// nothing is passed between helpers except these fields and explicit arguments.
        /// </summary>
        private ICanvas c;
        private HudState s;
        private HudTheme th;
        /// <summary>
        /// Origin (ox, oy), scale (k) and clamped opacity (op) for the current Paint call; R and A
        /// depend on them.
        /// </summary>
        private float ox, oy, k, op;

        // Stylised "COLL.TEST" log rows, synthesised once so paint allocates nothing.
        private readonly string[] _log;
        // Footer barcode: unit bars over 90 units in a fixed pseudo-random pattern.
        private readonly float[] _barStart, _barWidth;
        /// <summary>
        /// Total barcode length in units including the trailing gap, used by DrawFooter to map
        /// units onto the on-screen bar width.
        /// </summary>
        private readonly float _barUnits;

        // Song title measured lazily, re-measured only when the title or the text size changes.
        private string _measuredSong;
        private float _songWidth;
        /// <summary>
        /// Starts at -1 so the first Marquee call always measures, because no real text size equals
        /// it.
        /// </summary>
        private float _measuredK = -1f;

        /// <summary>
        /// Segments per release-track flank in the full layout; the compact layout passes 12
        /// instead.
        /// </summary>
        private const int ReleaseSegs = 18;

        public HudPainter()
        {
            // Fixed seed, so the same 40 log rows are produced on every run.
            var r = new Random(1337);
            string[] words = { "VEL.SAMPLE", "SYNC.FRAME", "NET.RX", "BALL.VEC", "HIT.REG",
                               "SPIN.CALC", "GRID.SCAN", "BUFFER", "PARRY.WIN", "SIG.LOCK", "HEAT.SINK", "COLL.TEST" };
            // Forty rows; DrawCore shows ten at a time and wraps the index modulo this length.
            _log = new string[40];
            for (int i = 0; i < _log.Length; i++)
                _log[i] = string.Format("0x{0:X4}  {1,-11} {2:0.0000}  {3}",
                    r.Next(0x1000, 0xFFFF), words[r.Next(words.Length)], r.NextDouble(),
                    r.Next(9) == 0 ? "WARN" : "OK");

            var starts = new List<float>();
            var widths = new List<float>();
            // Fixed-seed pseudo-random unit bars.
            var pr = new Random(42);
            int x = 0;
            // Bars are laid out until the cursor reaches 90 units, so the last bar can start as
            // late as unit 89 and the run can end a few units past 90.
            while (x < 90)
            {
                // Bar width is 1 to 3 units, and the gap after each bar is 1 or 2 units. For
                // example, x = 0, width 2, gap 1 gives a bar over units 0 to 2 and moves the
                // cursor to 3.
                int wide = pr.Next(1, 4);
                starts.Add(x); widths.Add(wide);
                x += wide + pr.Next(1, 3);
            }
            _barStart = starts.ToArray();
            _barWidth = widths.ToArray();
            // Keeps the trailing gap in the total, so the scaled barcode ends with a little empty
            // space on its right.
            _barUnits = x;
        }

        /// <summary>
        /// Stores the context fields, then picks a layout. Call it once per frame with the current
        /// state; scale multiplies every design-pixel coordinate and size.
        /// </summary>
        public void Paint(ICanvas canvas, HudState state, HudTheme theme, float originX, float originY, float scale)
        {
            c = canvas; s = state; th = theme; k = scale;
            // Clamped to 0..1 and multiplied into every alpha by A, so one value fades the whole
            // HUD.
            op = HudMath.Clamp01(theme.Opacity);
            // The compact board places its release band at y = 0, so its origin is not shifted
            // down.
            if (theme.Compact)
            {
                // Band-only readout.
                ox = originX; oy = originY;
                PaintCompact(s.Time);
                return;
            }
            // The full layout puts its release band at negative y (-46), so the origin is pushed
            // down by the scaled top band. With originY 0 and scale 1, oy becomes 50 and the
            // release box top lands at y = 4.
            ox = originX; oy = originY + TopBand * scale;
            float t = s.Time;

            // Hit feedback, shared by every overlay: brightness impulse that decays over 0.35s.
            float hitAge = t - s.SpeedChangedAt;
            // Brightness impulse from the last speed change: 1 at the change, 0.5 at 0.175 s, 0
            // from 0.35 s on. A change stamped in the future gives a negative age, which clamps to
            // 1.
            float flash = HudMath.Clamp01(1f - hitAge / 0.35f);
            // Glitch during the first 0.18s after a hit, plus rare random ones.
            bool glitch = th.Glitch && (hitAge < 0.18f || HudMath.Hash01((uint)(t * 5f) + 911u) < 0.015f);

            int tier = Tier();
            Col tierCol = TierColour(tier);

            // Draw order sets overlap: panels first, the release band after the footer, and
            // scanlines last so they cover everything below.
            DrawLeft(t);
            DrawRight(t);
            DrawCore(t, tier, tierCol, flash, glitch, hitAge);
            DrawFooter(t);
            if (th.ShowRelease) DrawRelease(t);

            if (th.Scanlines)
            {
                // Scanline overlay across each panel.
                var line = new Col(0, 0, 0, 0.22f * op);
                // At least 2 px, so the lines stay visible at small scales.
                float thickness = Math.Max(2f, 3f * k);
                // These rectangles repeat the panel rectangles used by the draw methods; change
                // both together when moving a panel. The core one starts at y = 32, below the
                // header, so the header stays unlined.
                if (th.ShowRelease) c.Scanlines(R(470f, -46f, 300f, 40f), thickness, line);
                c.Scanlines(R(0f, 40f, 450f, 38f), thickness, line);
                c.Scanlines(R(0f, 114f, 450f, 86f), thickness, line);
                c.Scanlines(R(790f, 114f, 450f, 86f), thickness, line);
                c.Scanlines(R(790f, 40f, 200f, 68f), thickness, line);
                c.Scanlines(R(1000f, 40f, 240f, 68f), thickness, line);
                c.Scanlines(R(470f, 32f, 300f, 168f), thickness, line);
            }
        }

        // -------------------------------------------------------------- layout

        // Coordinates below are design pixels, offset from the origin and multiplied by the scale.
        private RectF R(float x, float y, float w, float h) => new RectF(ox + x * k, oy + y * k, w * k, h * k);

        /// <summary>
        /// Scales the colour's own alpha by the HUD opacity. The two-argument overload replaces the
        /// alpha with the given value before scaling.
        /// </summary>
        private Col A(Col col) => col.WithA(col.A * op);
        private Col A(Col col, float a) => col.WithA(a * op);
        /// <summary>
        /// Near-black used for text on bright header bars and the burst fill; it carries only the
        /// HUD opacity.
        /// </summary>
        private Col Dark => new Col(0.03f, 0.03f, 0.07f, op);

        // ---------------------------------------------------------------- tiers

        private int Tier()
        {
            // Tier 0 means no speed reading. Thresholds are inclusive and checked from the top, so
            // with Tier1..Tier3 of 100, 200 and 300 a speed of 250 returns 3.
            if (!s.HasSpeed) return 0;
            if (s.Speed >= th.Tier3) return 4;
            if (s.Speed >= th.Tier2) return 3;
            if (s.Speed >= th.Tier1) return 2;
            return 1;
        }

        private Col TierColour(int tier)
        {
            // Uses WithA, not A, so the HUD opacity is still applied later by whichever caller
            // wraps the result in A.
            if (tier == 0) return th.Primary.WithA(0.5f);
            // With reactive colours off, every linked tier shares the primary colour; only tier 0
            // differs, because of its halved alpha.
            if (!th.ReactiveColours) return th.Primary;
            switch (tier)
            {
                case 1: return th.Primary;
                case 2: return th.Accent;
                case 3: return th.Secondary;
                default: return th.Warn;
            }
        }

        private Col Heat(float f)
        {
            // Three-stop gradient over 0..1: primary to accent, accent to secondary, secondary to
            // warn. For example, f = 0 gives primary, f = 1 gives warn (0.34 / 0.34), and f = 0.5
            // is about halfway from accent to secondary.
            if (f < 0.33f) return Col.Lerp(th.Primary, th.Accent, f / 0.33f);
            if (f < 0.66f) return Col.Lerp(th.Accent, th.Secondary, (f - 0.33f) / 0.33f);
            return Col.Lerp(th.Secondary, th.Warn, (f - 0.66f) / 0.34f);
        }

        /// <summary>
        /// Indexed directly by Tier(), so its five entries must stay in tier order 0..4.
        /// </summary>
        private static readonly string[] TierNames = { "NO LINK", "> CRUISE", "> HEATING", "> OVERDRIVE", "!! CRITICAL !!" };

        /// <summary>View-finder corner brackets around a rectangle.</summary>
        private void Brackets(RectF r, float len, float w, Col col)
        {
            // Each corner gets two fills, a horizontal and a vertical bar of length len and
            // thickness w, which together form an L.
            c.Fill(new RectF(r.X, r.Y, len, w), col); c.Fill(new RectF(r.X, r.Y, w, len), col);
            c.Fill(new RectF(r.Right - len, r.Y, len, w), col); c.Fill(new RectF(r.Right - w, r.Y, w, len), col);
            c.Fill(new RectF(r.X, r.Bottom - w, len, w), col); c.Fill(new RectF(r.X, r.Bottom - len, w, len), col);
            c.Fill(new RectF(r.Right - len, r.Bottom - w, len, w), col); c.Fill(new RectF(r.Right - w, r.Bottom - len, w, len), col);
        }

        /// <summary>Song title clipped to the panel: pinned when it fits, marquee when it does not.</summary>
        private void Marquee(RectF clip, float size, float t)
        {
            // Re-measure only when the title or the text size changes.
            if (!ReferenceEquals(s.Song, _measuredSong) || Math.Abs(size - _measuredK) > 1e-4f)
            {
                // The comparison is by instance, so a new string with the same text still triggers
                // one re-measure; the size check tolerates float noise.
                _songWidth = c.Measure(s.Song, size, true);
                _measuredSong = s.Song;
                _measuredK = size;
            }
            c.PushClip(clip);
            // A title that fits is drawn once and stays still.
            if (_songWidth <= clip.W)
                c.Text(clip, s.Song, size, A(th.Text), TextAlign.Left, true);
            else
            {
                // Two copies, one gap apart, follow each other, so the wrap of scroll modulo
                // (width + gap) is seamless. At size 22 the gap is 70.4 px and the speed is 44
                // px/s, so a 500 px title repeats about every 13 s.
                float gap = 3.2f * size;
                float offs = (t - s.SongChangedAt) - 1.5f;
                // No scroll until the player has had a beat to read the new title.
                float scroll = offs > 0f ? offs * 2f * size % (_songWidth + gap) : 0f;
                // The text rect is the measured width plus 8, so the glyphs are not cut by their
                // own rect; only the clip rectangle trims them.
                c.Text(new RectF(clip.X - scroll, clip.Y, _songWidth + 8f, clip.H), s.Song, size, A(th.Text), TextAlign.Left, true);
                c.Text(new RectF(clip.X - scroll + _songWidth + gap, clip.Y, _songWidth + 8f, clip.H), s.Song, size, A(th.Text), TextAlign.Left, true);
            }
            // Must pair with PushClip above on both branches, or later drawing stays clipped.
            c.PopClip();
        }

        // --------------------------------------------------------- left panel

        private void DrawLeft(float t)
        {
            // header bar
            c.Panel(R(0f, 8f, 250f, 26f), 8f * k, 0f, A(th.Accent, 0.95f), default(Col), 0f);
            c.Text(R(10f, 8f, 160f, 26f), "NOW PLAYING", 15f * k, Dark, TextAlign.Left, true);
            if (th.JapaneseAccents) c.Text(R(150f, 8f, 92f, 26f), "再生中", 13f * k, Dark, TextAlign.Right, true);
            c.Text(R(258f, 8f, 96f, 26f), "/////////", 16f * k, A(th.Primary, 0.55f), TextAlign.Left, true);
            c.Text(R(352f, 8f, 98f, 26f), s.SourceLabel, 12f * k, A(th.Primary, 0.8f), TextAlign.Right, false);

            // song panel
            c.Panel(R(0f, 40f, 450f, 38f), 10f * k, 10f * k, A(th.Background), A(th.Secondary, 0.9f), Math.Max(1f, 1.5f * k));
            c.Fill(R(7f, 47f, 4f, 24f), A(th.Secondary));
            Marquee(R(20f, 40f, 420f, 38f), 22f * k, t);

            // signal row
            c.Text(R(0f, 84f, 40f, 24f), "SIG", 12f * k, A(th.Primary, 0.6f), TextAlign.Left, true);
            c.Text(R(32f, 84f, 90f, 24f), s.LevelLabel, 12f * k, A(th.Text, 0.9f), TextAlign.Left, false);

            // Maps -60..0 dB onto 0..20 segments with rounding: -15 dB gives 0.75 × 20 + 0.5, so
            // 15 segments are lit. Anything at or below -60 dB lights none, and anything at or
            // above 0 dB lights all.
            int lit = (int)(HudMath.Clamp01((s.LevelDb + 60f) / 60f) * 20 + 0.5f);
            for (int i = 0; i < 20; i++)
            {
                // Divides by 19, so the last segment reaches the warn end of the Heat gradient.
                Col seg = i < lit ? A(Heat(i / 19f), 0.95f) : A(th.Primary, 0.08f);
                // A 9 px pitch from x = 124 ends the meter at 302, clear of the indicator dot at
                // 318.
                c.Fill(R(124 + i * 9, 90, 7f, 12f), seg);
            }

            // rec indicator
            bool blink = (int)(t * 2f) % 2 == 0;
            c.Fill(R(318f, 91f, 10f, 10f), blink ? A(th.Warn) : A(th.Warn, 0.25f));
            c.Text(R(334f, 84f, 116f, 24f), "LIVE // FEED", 12f * k, A(th.Primary, 0.75f), TextAlign.Right, false);

            DrawSpectrum(R(0f, 114f, 450f, 86f), false);
        }

        // -------------------------------------------------------- right panel

        private void DrawRight(float t)
        {
            c.Panel(R(990f, 8f, 250f, 26f), 8f * k, 0f, A(th.Accent, 0.95f), default(Col), 0f);
            if (th.JapaneseAccents) c.Text(R(1000f, 8f, 90f, 26f), "タイマー", 13f * k, Dark, TextAlign.Left, true);
            c.Text(R(1080f, 8f, 150f, 26f), "TIMER", 15f * k, Dark, TextAlign.Right, true);
            // The backslash run mirrors the slash run on the left header.
            c.Text(R(886f, 8f, 100f, 26f), "\\\\\\\\\\\\\\\\\\", 16f * k, A(th.Primary, 0.55f), TextAlign.Right, true);
            c.Text(R(790f, 8f, 100f, 26f), s.ClockLabel, 12f * k, A(th.Primary, 0.8f), TextAlign.Left, false);

            c.Panel(R(790f, 40f, 200f, 68f), 8f * k, 8f * k, A(th.Background, th.Background.A * 0.8f),
                A(th.Primary, 0.35f), Math.Max(1f, 1.2f * k));
            c.Fill(R(797f, 48f, 3f, 52f), A(th.Primary, 0.9f));
            c.Text(R(808f, 42f, 178f, 21f), s.FpsLabel, 12f * k, A(th.Text, 0.9f), TextAlign.Left, false);
            c.Text(R(808f, 63f, 178f, 21f), s.SceneLabel, 12f * k, A(th.Text, 0.9f), TextAlign.Left, false);
            c.Text(R(808f, 84f, 178f, 21f), s.ModeLabel, 12f * k, A(th.Primary, 0.75f), TextAlign.Left, false);

            // match timer
            bool hurry = s.HasTimer && s.TimerCountsDown && s.TimerSeconds <= th.TimerWarnSeconds;
            // Toggles every third of a second while the warning is active.
            bool flick = hurry && (int)(t * 3f) % 2 == 0;
            Col digits = !s.HasTimer ? A(th.Primary, 0.35f) : hurry ? A(th.Warn) : A(th.Text);
            Col frame = hurry ? (flick ? A(th.Warn) : A(th.Warn, 0.4f)) : A(th.Primary, 0.9f);
            RectF box = R(1000f, 40f, 240f, 68f);
            c.Panel(box, 12f * k, 12f * k, A(th.Background), frame, Math.Max(1f, 1.5f * k));
            float dh = 44f * k, dw = 25f * k, st = 5.5f * k, gap = 6f * k;
            // The readout is measured first so it can be centred in the box both ways.
            float tw = SevenSeg.Measure(s.TimerText, dw, st, gap);
            float tx = box.X + (box.W - tw) * 0.5f;
            float ty = box.Y + (box.H - dh) * 0.5f;
            // Offset ghost copies are drawn before the main digits, so the main pass sits on top.
            // Only the main pass passes a faint primary as its last colour.
            if (th.Chromatic && s.HasTimer)
            {
                SevenSeg.Draw(c, s.TimerText, tx - 1.2f * k, ty, dw, dh, st, gap, A(th.Secondary, 0.45f), default(Col));
                SevenSeg.Draw(c, s.TimerText, tx + 1.2f * k, ty, dw, dh, st, gap, A(th.Primary, 0.45f), default(Col));
            }
            SevenSeg.Draw(c, s.TimerText, tx, ty, dw, dh, st, gap, digits, A(th.Primary, 0.06f));

            // The right spectrum uses the mirrored band order.
            DrawSpectrum(R(790f, 114f, 450f, 86f), true);
        }

        // ------------------------------------------------------- spectrum

        private void DrawSpectrum(RectF panel, bool rightSide)
        {
            c.Panel(panel, 10f * k, 10f * k, A(th.Background, th.Background.A * 0.75f),
                A(th.Primary, 0.45f), Math.Max(1f, 1.2f * k));
            // A small caption at the top-left of the panel; the bars start below it at 18 px.
            c.Text(new RectF(panel.X + 10f * k, panel.Y + 2f * k, 120f * k, 14f * k),
                rightSide ? "FREQ.R" : "FREQ.L", 10f * k, A(th.Primary, 0.5f), TextAlign.Left, true);
            if (th.JapaneseAccents)
                c.Text(new RectF(panel.Right - 130f * k, panel.Y + 2f * k, 120f * k, 14f * k),
                    "周波数", 10f * k, A(th.Primary, 0.5f), TextAlign.Right, true);

            // With the spectrum off, the panel frame and captions are still drawn, with a centred
            // notice instead of bars.
            if (!th.Spectrum)
            {
                c.Text(panel, "SPECTRUM OFFLINE", 12f * k, A(th.Primary, 0.4f), TextAlign.Center, true);
                return;
            }

            const int bars = HudState.Bands;
            float pad = 10f * k, top = panel.Y + 18f * k;
            float inner = panel.W - pad * 2f;
            // This is the bar height, not a coordinate. At k = 1 on an 86 px panel it is 60, so
            // bars span y + 18 to y + 78.
            float bottom = panel.H - 26f * k;
            float gap = 4f * k, stepGap = Math.Max(1f, 2f * k);
            float barW = (inner - gap * (bars - 1)) / bars;
            // Ten steps share the bar height after nine gaps. At k = 1 that is (60 - 18) / 10 =
            // 4.2 px per step.
            float stepH = (bottom - stepGap * 9) / 10f;
            const int barSteps = 10;

            for (int i = 0; i < bars; i++)
            {
                // On the right panel the bands run in reverse, so the two panels are mirror
                // images, with band 0 at each outer edge.
                int bi = rightSide ? bars - 1 - i : i;
                float v = HudMath.Clamp01(s.Spectrum[bi]);
                float peak = HudMath.Clamp01(s.Peaks[bi]);
                float x = panel.X + pad + i * (barW + gap);
                // A faint full-height track behind every bar shows the unlit range.
                c.Fill(new RectF(x, top, barW, bottom), A(th.Primary, 0.05f));
                // The 0.05 offset keeps a value a hair above a step boundary from lighting an
                // extra step. For example, v = 0.3 lights 3, v = 0.31 lights 4, and v = 0.004
                // lights 0.
                int lit = (int)Math.Ceiling(v * barSteps - 0.05f);
                for (int st = 0; st < lit && st < barSteps; st++)
                {
                    // Steps stack upward from the bar's bottom edge.
                    float y = top + bottom - (st + 1) * stepH - st * stepGap;
                    // The top step is always warn; the lower steps blend from secondary to accent.
                    Col col = st >= barSteps - 1 ? th.Warn : Col.Lerp(th.Secondary, th.Accent, st / 9f);
                    c.Fill(new RectF(x, y, barW, stepH), A(col, 0.92f));
                }
                if (peak > 0.02f)
                {
                    // Peak 1 puts the marker at the top of the bar area, and peak 0 at its bottom;
                    // peaks at or below 0.02 are not drawn.
                    float py = top + bottom * (1f - peak);
                    c.Fill(new RectF(x, py - 1.5f * k, barW, Math.Max(1f, 2.5f * k)), A(th.Primary, 0.95f));
                }
            }
        }

        // ---------------------------------------------------------- top core

        private void DrawCore(float t, int tier, Col tierCol, float flash, bool glitch, float hitAge)
        {
            RectF frame = R(470f, 8f, 300f, 192f);
            // The frame is pushed up to 80% toward white at the moment of a hit, then fades with
            // flash.
            Col border = Col.Lerp(tierCol, Col.White, flash * 0.8f);
            c.Panel(frame, 14f * k, 14f * k, A(th.Background, Math.Min(1f, th.Background.A + 0.08f)),
                A(border), Math.Max(1f, 2f * k));

            RectF header = R(470f, 8f, 300f, 24f);
            c.Panel(header, 14f * k, 0f, A(tierCol, 0.92f), default(Col), 0f);
            // At the critical tier, hazard stripes blink on and off every quarter second.
            if (tier == 4 && (int)(t * 4f) % 2 == 0)
                c.Stripes(R(640, 8, 130, 24), 14f * k, new Col(0, 0, 0, 0.45f * op));
            c.Text(R(486f, 8f, 150f, 24f), tier == 4 ? "!! CRITICAL" : "VELOCITY", 14f * k, Dark, TextAlign.Left, true);
            if (th.JapaneseAccents)
                c.Text(R(590f, 8f, 50f, 24f), tier == 4 ? "警告" : "速度", 12f * k, Dark, TextAlign.Left, true);
            c.Text(R(650f, 8f, 110f, 24f), "BALL.SPD", 12f * k, Dark, TextAlign.Right, true);

            // COLL.TEST scrolling data log, clipped to the readout area
            if (th.DataLog)
            {
                RectF logClip = R(476f, 34f, 288f, 104f);
                c.PushClip(logClip);
                float row = 13f * k;
                // Scrolls at 16 design px per second. The first visible row index and the sub-row
                // offset come from the total scroll. For example, at t = 10 and k = 1, scroll =
                // 160, first = 12 and off = 4.
                float scroll = t * 16f * k;
                int first = (int)(scroll / row);
                float off = scroll - first * row;
                // Ten rows of 13 px cover the 104 px clip even when shifted up by a partial row.
                for (int i = 0; i < 10; i++)
                {
                    string line = _log[(first + i) % _log.Length];
                    c.Text(new RectF(logClip.X + 2f * k, logClip.Y + i * row - off, logClip.W, row), line,
                        10f * k, A(th.Primary, 0.16f), TextAlign.Left, false);
                }
                c.PopClip();
            }

            // Shrink the speed readout to the box: three digits must never run out of the ball panel.
            string sp = s.SpeedText;
            float dw = 54f * k, dh = 96f * k, st = 12f * k, gap = 12f * k;
            float tw = SevenSeg.Measure(sp, dw, st, gap);
            float pw = 270f * k;
            // Too-wide text is shrunk with every digit dimension scaled by the same factor, so
            // proportions hold. A measured width of 330k gives q of about 0.82.
            if (tw > pw)
            {
                float q = pw / tw;
                dw *= q; dh *= q; st *= q; gap *= q;
                tw = pw;
            }
            float dx = frame.X + (frame.W - tw) * 0.5f;
            // Centred vertically in a 96px band below the header.
            float dy = oy + 38f * k + (96f * k - dh) * 0.5f;
            // The readout sits 35% of the way to white, up to 75% at the moment of a hit; it is
            // dimmed when there is no speed.
            Col value = s.HasSpeed ? A(Col.Lerp(tierCol, Col.White, 0.35f + flash * 0.4f)) : A(th.Primary, 0.35f);

            // Chromatic split gets wider on a hit - the headline glitch.
            float ca = th.Chromatic && s.HasSpeed ? (1.5f + 4f * flash + (glitch ? 5f : 0f)) * k : 0f;
            if (glitch)
            {
                // Horizontal displacement applied as four band-shifted passes, so the readout
                // as a whole tears sideways.
                float bandH = dh / 4f;
                // The tear pattern changes 30 times a second. Each strip hashes its own input
                // (tick × 7 + b) and moves by up to ±9 px.
                uint tick = (uint)(t * 30f);
                for (int b = 0; b < 4; b++)
                {
                    float tear = (HudMath.Hash01(tick * 7u + (uint)b) - 0.5f) * 18f * k;
                    // Each strip is clipped to a quarter of the digit height, with a half-pixel
                    // overlap so no seam shows between strips.
                    c.PushClip(new RectF(frame.X, dy + b * bandH, frame.W, bandH + 0.5f));
                    DigitsPass(sp, dx + tear, dy, dw, dh, st, gap, ca, value);
                    c.PopClip();
                }
            }
            else
            {
                DigitsPass(sp, dx, dy, dw, dh, st, gap, ca, value);
            }

            // label row: tier name (left) + peak readout (right)
            c.Text(R(482f, 140f, 160f, 16f), TierNames[tier], 12f * k, A(tierCol), TextAlign.Left, true);
            c.Text(R(620f, 140f, 138f, 16f), s.PeakLabel, 12f * k, A(th.Text, 0.75f), TextAlign.Right, false);

            // speed stripe: 24 segments lit on a logarithmic scale up to SpeedBarMax.
            const int stripeSegs = 24;
            // Logarithmic fill: with SpeedBarMax 1000, a speed of 99 gives ln 100 / ln 1001 ≈
            // 0.667, so 16 of 24 segments are lit. The positive check avoids dividing by ln 1 = 0.
            int lit = (int)(HudMath.Clamp01(s.HasSpeed && th.SpeedBarMax > 0
                ? (float)(Math.Log(1.0 + s.Speed) / Math.Log(1.0 + th.SpeedBarMax)) : 0f) * stripeSegs + 0.5f);
            float sx0 = 482f, sx1 = 758f, sgap = 2f;
            // Segments fill 482..758 with 2 px gaps, each about 9.58 px wide.
            float barW = (sx1 - sx0 - sgap * (stripeSegs - 1)) / stripeSegs;
            for (int i = 0; i < stripeSegs; i++)
            {
                Col seg = i < lit ? A(Heat(i / (float)(stripeSegs - 1)), 0.95f) : A(th.Primary, 0.08f);
                c.Fill(R(sx0 + i * (barW + sgap), 160f, barW, 12f), seg);
            }

            // delta vs floor
            bool hasDelta = hitAge < 1.5f;
            c.Text(R(482f, 176f, 150f, 20f), hasDelta ? s.DeltaLabel : "STABLE", 11f * k,
                hasDelta ? A(th.Accent) : A(th.Primary, 0.5f), TextAlign.Left, true);
            c.Text(R(620f, 176f, 138f, 20f), tier == 4 ? "SYS//OVERLOAD" : "SYS//NOMINAL", 11f * k,
                tier == 4 ? A(th.Warn) : A(th.Primary, 0.5f), TextAlign.Right, false);

            // Corner brackets frame the readout like a view-finder.
            Brackets(frame.Inset(-5f * k), 14f * k, Math.Max(1f, 2f * k), A(tierCol, 0.85f));
        }

        /// <summary>One readout pass = optional chromatic flanks + the digits themselves.</summary>
        private void DigitsPass(string sp, float x, float y, float dw, float dh, float st, float gap,
                                float ca, Col main)
        {
            // A zero offset, set when chromatic is off or there is no speed, skips both ghost
            // copies.
            if (ca > 0f)
            {
                SevenSeg.Draw(c, sp, x - ca, y, dw, dh, st, gap, A(th.Secondary, 0.55f), default(Col));
                SevenSeg.Draw(c, sp, x + ca, y, dw, dh, st, gap, A(th.Primary, 0.55f), default(Col));
            }
            // Drawn last so the main digits cover the ghosts.
            SevenSeg.Draw(c, sp, x, y, dw, dh, st, gap, main, A(th.Primary, 0.07f));
        }

        // ------------------------------------------------- hit release track

        private void DrawRelease(float t)
        {
            bool active = s.ReleaseActive;
            float p = s.ReleaseProgress;
            // The release window opens once progress reaches the theme's ReleaseWindow fraction,
            // and only while a release is active.
            bool window = active && p >= th.ReleaseWindow;
            // Flash after a release ends: 1 at the end time, 0.5 at 0.15 s, 0 from 0.3 s on.
            float burst = HudMath.Clamp01(1f - (t - s.ReleaseEndedAt) / 0.30f);
            // Oscillates between 0 and 1 at 28 rad/s, about 4.5 pulses per second.
            float pulse = 0.5f + 0.5f * (float)Math.Sin(t * 28f);
            Col hot = s.ReleaseReduced ? th.Reduced : th.Secondary;

            // Tension track flanks on either side of the centre readout.
            ReleaseTrack(0f,    456f, -46f, 34f, ReleaseSegs, 4f, active, p, window, pulse, burst, hot, false);
            ReleaseTrack(784f,  456f, -46f, 34f, ReleaseSegs, 4f, active, p, window, pulse, burst, hot, true);

            // Centre readout.
            RectF box = R(470f, -46f, 300f, 40f);
            Col edge = window ? Col.Lerp(th.Hit, Col.White, pulse * 0.6f) : active ? hot : th.Primary.WithA(0.45f);
            Col fill = burst > 0f ? Col.Lerp(th.Background, th.Accent, burst * 0.9f) : th.Background;
            c.Panel(box, 10f * k, 10f * k, A(fill), A(edge), Math.Max(1f, (window ? 2.2f : 1.5f) * k));

            string label;
            Col labelCol;
            // The label cases are checked in order, so the end-of-release flash outranks the
            // window and active states. Dark text is used there because the fill has moved toward
            // the accent colour.
            if (burst > 0.35f) { label = "RELEASE!"; labelCol = Dark; }
            else if (window) { label = "RELEASE"; labelCol = A(Col.Lerp(th.Hit, Col.White, pulse * 0.5f)); }
            else if (active) { label = s.ReleaseReduced ? "REDUCED" : "HITSTUN"; labelCol = A(hot); }
            else { label = s.HasRelease ? "STANDBY" : "NO LINK"; labelCol = A(th.Primary, 0.55f); }
            c.Text(R(486f, -46f, 150f, 40f), label, 16f * k, labelCol, TextAlign.Left, true);
            if (th.JapaneseAccents)
                c.Text(R(600f, -46f, 60f, 40f), "リリース", 10f * k, burst > 0.35f ? Dark : A(th.Primary, 0.5f), TextAlign.Left, true);

            float dh = 24f * k, dw = 14f * k, st = 3.4f * k, gap = 4f * k;
            string rr = s.ReleaseReadout;
            float rw = SevenSeg.Measure(rr, dw, st, gap);
            // Digits are right-aligned at x = 738, just left of the unit text at 742.
            float rx = ox + 738f * k - rw;
            // The box spans -46..-6, so 24 px digits starting at -38 are vertically centred on
            // -26.
            float ry = oy + (-38f) * k;
            Col rc = burst > 0.35f ? Dark : window ? A(Col.Lerp(th.Hit, Col.White, pulse * 0.5f)) : active ? A(th.Text) : A(th.Primary, 0.35f);
            SevenSeg.Draw(c, rr, rx, ry, dw, dh, st, gap, rc, burst > 0.35f ? default(Col) : A(th.Primary, 0.06f));
            if (s.ReleaseUnit.Length > 0)
                c.Text(R(742f, -46f, 22f, 40f), s.ReleaseUnit, 13f * k, rc, TextAlign.Left, true);

            Brackets(box.Inset(-4f * k), 10f * k, Math.Max(1f, 1.5f * k), A(window ? th.Hit : th.Primary, window ? 0.9f : 0.5f));
        }

        /// <summary>One flank of the release tension track: progressive segments and a gate at the release window.</summary>
        /// <param name="x">Flank left edge (offset coords, scaled by <see cref="R"/>).</param>
        /// <param name="w">Flank width; the same segment maths serves both orientations.</param>
        /// <param name="mirror">True for the right flank, which fills right-to-left so charge always accrues at the readout.</param>
        private void ReleaseTrack(float x, float w, float top, float h, int n, float gap,
                                  bool active, float p, bool window, float pulse, float burst,
                                  Col hot, bool mirror)
        {
            // In the full layout this is (456 - 4 × 17) / 18 ≈ 21.6 px per segment.
            float segW = (w - gap * (n - 1)) / n;
            // With p = 0.5 and 18 segments, 9 are lit. The small offset stops float noise at an
            // exact boundary from lighting one more segment, and p = 0 lights none.
            int lit = active ? (int)Math.Ceiling(p * n - 0.001f) : 0;
            // Index of the first segment at or past the window. With ReleaseWindow 0.75 and 18
            // segments, that is ceil(13.499) = 14.
            int winSeg = (int)Math.Ceiling(th.ReleaseWindow * n - 0.001f);
            for (int i = 0; i < n; i++)
            {
                // Segment heights grow from 32% to 100% of h.
                float g = i / (float)(n - 1);                     // tallest at the readout end
                float seg = h * (0.32f + 0.68f * g);
                // On the mirrored flank the index counts from the right edge, so on both flanks
                // the tallest segment sits next to the centre box.
                float sx = mirror ? x + w - (i + 1) * segW - i * gap : x + i * (segW + gap);
                Col col; float a;
                // Lit segments pulse toward white inside the window and otherwise blend from
                // primary to the hot colour. Unlit ones flash accent during a burst, or stay
                // faint, tinted with the hit colour from the window segment onward.
                if (i < lit) { col = window ? Col.Lerp(th.Hit, Col.White, pulse * 0.45f) : Col.Lerp(th.Primary, hot, g); a = 0.95f; }
                else if (burst > 0f) { col = th.Accent; a = 0.15f + 0.75f * burst; }
                else { col = i >= winSeg ? th.Hit : th.Primary; a = i >= winSeg ? 0.12f : 0.07f; }
                c.Fill(R(sx, top + h - seg, segW, seg), A(col, a));
            }
            // Baseline rail under the segments, then the window gate marker.
            c.Fill(R(x, top + h + 2f, w, 1.5f), A(th.Primary, 0.35f));
            // The gate line is centred in the gap before segment winSeg, measured from the right
            // edge on the mirrored flank.
            float edge = mirror ? x + w - winSeg * (segW + gap) + gap * 0.5f
                                : x + winSeg * (segW + gap) - gap * 0.5f;
            // The gate is brighter while a release is active.
            c.Fill(R(edge - 0.75f, top - 2f, 1.5f, h + 6f), A(th.Hit, active ? 0.8f : 0.35f));
        }

        // -------------------------------------------------------- footer rail

        private void DrawFooter(float t)
        {
            RectF wm = R(474f, 204f, 180f, 26f);
            float ws = 18f * k;
            // The title gets ±1.5 px ghost copies when chromatic is on.
            if (th.Chromatic)
            {
                c.Text(wm.Shift(-1.5f * k, 0f), th.Title, ws, A(th.Secondary, 0.6f), TextAlign.Left, true);
                c.Text(wm.Shift(1.5f * k, 0f), th.Title, ws, A(th.Primary, 0.6f), TextAlign.Left, true);
            }
            // The hash input changes 12 times a second; when its value is below 0.04 the title
            // dims to 45% for that step.
            float glitch = th.Glitch && HudMath.Hash01((uint)(t * 12f) + 77u) < 0.04f ? 0.45f : 1f;
            c.Text(wm, th.Title, ws, A(th.Text, glitch), TextAlign.Left, true);
            RectF bar = R(660f, 207f, 110f, 20f);
            // Maps barcode units to screen width so the whole pattern fits the 110 px bar at any
            // scale.
            float uw = bar.W / _barUnits;
            Col barCol = A(th.Text, 0.85f);
            for (int i = 0; i < _barStart.Length; i++)
                c.Fill(new RectF(bar.X + _barStart[i] * uw, bar.Y, _barWidth[i] * uw, bar.H), barCol);

            // Rails run under both side panels but not under the centre, where the title and
            // barcode sit.
            Rail(R(0f, 206f, 450f, 8f));
            Rail(R(790f, 206f, 450f, 8f));

            c.Text(R(0f, 214f, 300f, 16f), "NEURAL LINK // STABLE", 10f * k, A(th.Primary, 0.45f), TextAlign.Left, false);
            c.Text(R(940f, 214f, 300f, 16f), "NEONHUD v1.5 // LLB", 10f * k, A(th.Primary, 0.45f), TextAlign.Right, false);
        }

        private void Rail(RectF r)
        {
            Col col = A(th.Primary, 0.35f);
            // A centre line at half height.
            c.Fill(new RectF(r.X, r.Y + r.H * 0.5f, r.W, Math.Max(1f, 1.5f * k)), col);
            // Ticks every 30 px from the left edge, while they stay within the right edge. A 450
            // px rail at k = 1 gets 16 ticks, from 0 to 450.
            for (float x = r.X; x <= r.Right; x += 30f * k)
                c.Fill(new RectF(x, r.Y, Math.Max(1f, 1.5f * k), r.H), col);
        }

        // --------------------------------------------------------- compact

        /// <summary>Compact layout size in design pixels.</summary>
        public const float CompactWidth = 640f;
        public const float CompactHeight = 136f;

        /// <summary>
        /// Returns the design-pixel board size for the layout the theme selects, the same choice
        /// Paint makes.
        /// </summary>
        public static void Size(HudTheme theme, out float w, out float h)
        {
            if (theme.Compact) { w = CompactWidth; h = CompactHeight; return; }
            w = BaseWidth; h = BaseHeight;
        }

        /// <summary>
        /// Band-only HUD on a 640x136 design board: release track on top, then song and level on
        /// the left, the speed box in the middle and the timer on the right.
        /// </summary>
        private void PaintCompact(float t)
        {
            // Same flash and glitch rules as the full layout; t equals s.Time here.
            float hitAge = s.Time - s.SpeedChangedAt;
            float flash = HudMath.Clamp01(1f - hitAge / 0.35f);
            bool glitch = th.Glitch && (hitAge < 0.18f || HudMath.Hash01((uint)(s.Time * 5f) + 911u) < 0.015f);
            int tier = Tier(); Col tierCol = TierColour(tier);
            // The compact board has no footer, data log, delta row or final scanline pass; each
            // compact panel applies its own scanlines.
            if (th.ShowRelease) CompactRelease(t);
            CompactLeft(t);
            CompactCore(t, tier, tierCol, flash, glitch);
            CompactRight(t);
        }

        /// <summary>
        /// Release readout across the top of the compact board: a track on either side of a
        /// centre box holding the RELEASE/HITSTUN/REDUCED label and the readout digits.
        /// </summary>
        private void CompactRelease(float t)
        {
            bool active = s.ReleaseActive;
            float p = s.ReleaseProgress;
            bool window = active && p >= th.ReleaseWindow;
            // 1 at the moment the release ends, falling to 0 over 0.3 s.
            float burst = HudMath.Clamp01(1f - (t - s.ReleaseEndedAt) / 0.30f);
            float pulse = 0.5f + 0.5f * (float)Math.Sin(t * 28f);
            Col hot = s.ReleaseReduced ? th.Reduced : th.Secondary;
            // Twelve segments with 3 px gaps, about 14.9 px each, flank the 220..420 box. The left
            // flank ends at 212 and the right starts at 428.
            ReleaseTrack(0f,   212f, 0f, 22f, 12, 3f, active, p, window, pulse, burst, hot, false);
            ReleaseTrack(428f, 212f, 0f, 22f, 12, 3f, active, p, window, pulse, burst, hot, true);

            RectF box = R(220f, 0f, 200f, 24f);
            Col edge = window ? Col.Lerp(th.Hit, Col.White, pulse * 0.6f) : active ? hot : th.Primary.WithA(0.45f);
            Col fill = burst > 0f ? Col.Lerp(th.Background, th.Accent, burst * 0.9f) : th.Background;
            c.Panel(box, 6f * k, 6f * k, A(fill), A(edge), Math.Max(1f, (window ? 1.8f : 1.2f) * k));
            string label;
            Col labelCol;
            // Same label order and colours as the full release box.
            if (burst > 0.35f) { label = "RELEASE!"; labelCol = Dark; }
            else if (window) { label = "RELEASE"; labelCol = A(Col.Lerp(th.Hit, Col.White, pulse * 0.5f)); }
            else if (active) { label = s.ReleaseReduced ? "REDUCED" : "HITSTUN"; labelCol = A(hot); }
            else { label = s.HasRelease ? "STANDBY" : "NO LINK"; labelCol = A(th.Primary, 0.55f); }
            c.Text(R(229f, 0f, 110f, 24f), label, 11f * k, labelCol, TextAlign.Left, true);

            float dh = 15f * k, dw = 9f * k, st = 2.3f * k, gap = 3f * k;
            string rr = s.ReleaseReadout;
            float rw = SevenSeg.Measure(rr, dw, st, gap);
            Col rc = burst > 0.35f ? Dark : window ? A(Col.Lerp(th.Hit, Col.White, pulse * 0.5f)) : active ? A(th.Text) : A(th.Primary, 0.35f);
            // Digits are right-aligned at x = 400, with the unit text at 402. The 15 px digits
            // start 4.5 px down, centring them in the 24 px box.
            SevenSeg.Draw(c, rr, ox + 400f * k - rw, oy + 4.5f * k, dw, dh, st, gap, rc, burst > 0.35f ? default(Col) : A(th.Primary, 0.06f));
            if (s.ReleaseUnit.Length > 0)
                c.Text(R(402f, 0f, 16f, 24f), s.ReleaseUnit, 9f * k, rc, TextAlign.Left, true);
        }

        private void CompactLeft(float t)
        {
            c.Panel(R(0f, 30f, 112f, 16f), 5f * k, 0f, A(th.Accent, 0.95f), default(Col), 0f);
            c.Text(R(6f, 30f, 104f, 16f), "NOW PLAYING", 10f * k, Dark, TextAlign.Left, true);
            RectF song = R(0f, 48f, 212f, 26f);
            c.Panel(song, 7f * k, 7f * k, A(th.Background), A(th.Secondary, 0.85f), Math.Max(1f, 1.2f * k));
            c.Fill(R(5f, 53f, 3f, 16f), A(th.Secondary));
            // The compact title uses 13 px text.
            Marquee(R(13f, 48f, 194f, 26f), 13f * k, t);
            if (th.Scanlines) c.Scanlines(song, Math.Max(2f, 3f * k), new Col(0f, 0f, 0f, 0.2f * op));
            c.Text(R(0f, 79f, 26f, 16f), "SIG", 8f * k, A(th.Primary, 0.6f), TextAlign.Left, true);
            // Same -60..0 dB mapping as the full meter, over 16 segments.
            int lit = (int)(HudMath.Clamp01((s.LevelDb + 60f) / 60f) * 16f + 0.5f);
            // A pitch of 9.75 + 2 from x = 26 ends the last segment at exactly 212, the panel
            // width.
            float sx0 = 26f, sw = 9.75f;
            for (int i = 0; i < 16; i++)
                c.Fill(R(sx0 + i * (sw + 2f), 83f, sw, 8f), i < lit ? A(Heat(i / 15f), 0.95f) : A(th.Primary, 0.08f));
            // With the spectrum off, the mini panel is simply omitted, with no offline notice.
            if (th.Spectrum)
                MiniSpectrum(R(0f, 100f, 212f, 32f), false);
        }

        private void CompactCore(float t, int tier, Col tierCol, float flash, bool glitch)
        {
            RectF frame = R(220f, 30f, 200f, 102f);
            Col border = Col.Lerp(tierCol, Col.White, flash * 0.8f);
            c.Panel(frame, 9f * k, 9f * k, A(th.Background, Math.Min(1f, th.Background.A + 0.08f)),
                A(border), Math.Max(1f, 1.6f * k));
            RectF header = R(220f, 30f, 200f, 16f);
            c.Panel(header, 9f * k, 0f, A(tierCol, 0.92f), default(Col), 0f);
            if (tier == 4 && (int)(t * 4f) % 2 == 0) c.Stripes(R(330, 30, 90, 16), 10f * k, new Col(0, 0, 0, 0.45f * op));
            c.Text(R(230f, 30f, 110f, 16f), tier == 4 ? "!! CRITICAL" : "VELOCITY", 10f * k, Dark, TextAlign.Left, true);
            c.Text(R(330f, 30f, 82f, 16f), "BALL.SPD", 8f * k, Dark, TextAlign.Right, true);

            string sp = s.SpeedText;
            float dh = 50f * k, dw = 28f * k, st = 6.5f * k, gap = 7f * k;
            float tw = SevenSeg.Measure(sp, dw, st, gap);
            // 184 px leaves an 8 px margin on each side of the 200 px frame.
            float pw = 184f * k;
            if (tw > pw)
            {
                float q = pw / tw;
                dh *= q; dw *= q; st *= q; gap *= q;
                tw = pw;
            }
            float dx = frame.X + (frame.W - tw) * 0.5f;
            // Centred in the 50px band between the header and the label row.
            float dy = oy + 49f * k + (50f * k - dh) * 0.5f;
            Col value = s.HasSpeed ? A(Col.Lerp(tierCol, Col.White, 0.35f + flash * 0.4f)) : A(th.Primary, 0.35f);
            // Smaller ghost offsets than the full layout: 1 px, plus up to 3 for flash and 3 for
            // glitch.
            float ca = th.Chromatic && s.HasSpeed ? (1f + 3f * flash + (glitch ? 3f : 0f)) * k : 0f;
            if (glitch)
            {
                float bandH = dh / 4f;
                uint tick = (uint)(t * 30f);
                for (int b = 0; b < 4; b++)
                {
                    // Tears are ±5 px here, narrower than the full layout's ±9.
                    float tear = (HudMath.Hash01(tick * 7u + (uint)b) - 0.5f) * 10f * k;
                    c.PushClip(new RectF(frame.X, dy + b * bandH, frame.W, bandH + 0.5f));
                    DigitsPass(sp, dx + tear, dy, dw, dh, st, gap, ca, value);
                    c.PopClip();
                }
            }
            else
            {
                DigitsPass(sp, dx, dy, dw, dh, st, gap, ca, value);
            }
            c.Text(R(228f, 102f, 100f, 12f), TierNames[tier], 8f * k, A(tierCol), TextAlign.Left, true);
            c.Text(R(320f, 102f, 92f, 12f), s.PeakLabel, 8f * k, A(th.Text, 0.7f), TextAlign.Right, false);

            // Logarithmic fill over 16 segments, same scale and gradient as the full layout's
            // speed stripe.
            const int stripeSegs = 16;
            int lit = (int)(HudMath.Clamp01(s.HasSpeed && th.SpeedBarMax > 0
                ? (float)(Math.Log(1.0 + s.Speed) / Math.Log(1.0 + th.SpeedBarMax)) : 0f) * stripeSegs + 0.5f);
            float barW = 9.625f; // 16 segments in the original 184px, 2px gap
            // At 9.625 plus a 2 px gap, 16 segments span 228..412.
            for (int i = 0; i < stripeSegs; i++)
                c.Fill(R(228f + i * (barW + 2f), 117f, barW, 8f), i < lit ? A(Heat(i / (float)(stripeSegs - 1)), 0.95f) : A(th.Primary, 0.08f));
            if (th.Scanlines) c.Scanlines(frame, Math.Max(2f, 3f * k), new Col(0f, 0f, 0f, 0.2f * op));
            // Drawn last, so the brackets sit over the scanlines.
            Brackets(frame.Inset(-3f * k), 8f * k, Math.Max(1f, 1.2f * k), A(tierCol, 0.8f));
        }

        private void CompactRight(float t)
        {
            c.Panel(R(528f, 30f, 112f, 16f), 5f * k, 0f, A(th.Accent, 0.95f), default(Col), 0f);
            c.Text(R(532f, 30f, 102f, 16f), "TIMER", 10f * k, Dark, TextAlign.Right, true);
            // The Japanese text is left-aligned in the same header where TIMER is right-aligned,
            // so both fit side by side.
            if (th.JapaneseAccents) c.Text(R(534f, 30f, 60f, 16f), "タイマー", 8f * k, Dark, TextAlign.Left, true);
            bool hurry = s.HasTimer && s.TimerCountsDown && s.TimerSeconds <= th.TimerWarnSeconds;
            bool flick = hurry && (int)(t * 3f) % 2 == 0;
            Col digits = !s.HasTimer ? A(th.Primary, 0.35f) : hurry ? A(th.Warn) : A(th.Text);
            Col frame = hurry ? (flick ? A(th.Warn) : A(th.Warn, 0.4f)) : A(th.Primary, 0.9f);
            RectF box = R(428f, 48f, 212f, 46f);
            // The timer box spans 428..640, matching the right release flank above it.
            c.Panel(box, 8f * k, 8f * k, A(th.Background), frame, Math.Max(1f, 1.2f * k));
            float dh = 30f * k, dw = 17f * k, st = 4f * k, gap = 4f * k;
            float tw = SevenSeg.Measure(s.TimerText, dw, st, gap);
            float tx = box.X + (box.W - tw) * 0.5f;
            float ty = box.Y + (box.H - dh) * 0.5f;
            if (th.Chromatic && s.HasTimer)
            {
                SevenSeg.Draw(c, s.TimerText, tx - 0.8f * k, ty, dw, dh, st, gap, A(th.Secondary, 0.45f), default(Col));
                SevenSeg.Draw(c, s.TimerText, tx + 0.8f * k, ty, dw, dh, st, gap, A(th.Primary, 0.45f), default(Col));
            }
            SevenSeg.Draw(c, s.TimerText, tx, ty, dw, dh, st, gap, digits, A(th.Primary, 0.06f));
            if (th.Scanlines) c.Scanlines(box, Math.Max(2f, 3f * k), new Col(0f, 0f, 0f, 0.2f * op));
            if (th.Spectrum)
                MiniSpectrum(R(428f, 100f, 212f, 32f), true);
        }

        private void MiniSpectrum(RectF r, bool mirror)
        {
            c.Panel(r, 5f * k, 5f * k, A(th.Background, th.Background.A * 0.7f),
                A(th.Primary, 0.35f), Math.Max(1f, 1f * k));
            const int bars = HudState.Bands;
            float pad = 5f * k, gap = 2.5f * k;
            float inner = r.W - pad * 2f;
            // The bar height is the panel height minus both pads. At a height of 32 and k = 1 that
            // is 22, giving six steps of about 2.42 px after five 1.5 px gaps.
            float bottom = r.H - pad * 2f;
            float barW = (inner - gap * (bars - 1)) / bars;
            const int barSteps = 6;
            float stepGap = Math.Max(1f, 1.5f * k);
            float stepH = (bottom - stepGap * 5) / 6f;
            for (int i = 0; i < bars; i++)
            {
                // Mirrors band order on the right, like the full spectrum.
                int bi = mirror ? bars - 1 - i : i;
                float v = HudMath.Clamp01(s.Spectrum[bi]);
                float peak = HudMath.Clamp01(s.Peaks[bi]);
                float x = r.X + pad + i * (barW + gap);
                // Same boundary tolerance as the full spectrum over six steps: v = 0.5 lights 3.
                int lit = (int)Math.Ceiling(v * barSteps - 0.05f);
                for (int st = 0; st < lit && st < barSteps; st++)
                {
                    float y = r.Y + pad + bottom - (st + 1) * stepH - st * stepGap;
                    // The top step is warn; the lower steps blend secondary to accent over five
                    // intervals.
                    Col col = st >= barSteps - 1 ? th.Warn : Col.Lerp(th.Secondary, th.Accent, st / 5f);
                    c.Fill(new RectF(x, y, barW, stepH), A(col, 0.9f));
                }
                // Unlike the full spectrum, no background track is drawn behind the bars, only the
                // steps and the peak tick.
                if (peak > 0.02f)
                    c.Fill(new RectF(x, r.Y + pad + bottom * (1f - peak) - k, barW, Math.Max(1f, 1.5f * k)), A(th.Primary, 0.9f));
            }
        }
    }
}
