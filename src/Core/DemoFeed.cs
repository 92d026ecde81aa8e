/*
 * Generates a synthetic HUD feed. Step advances a hit cycle held in private fields, then writes
 * speed, a release countdown, player cards, a looping timer, song, source label and spectrum into
 * the HudState. DemoPlayers and Spectrum derive everything from the time passed in. The generator
 * has a fixed seed, so the hit gaps repeat in the same order for each new instance.
 */
using System;

namespace NeonHud.Core
{
    public sealed class DemoFeed
    {
        static readonly string[] Chars = { "SWITCH", "CANDYMAN", "LATCH", "DUST & ASHES" };
        static readonly string[] Names = { "GLITCH", "P2", "NETRUNNER", "P4" };
        float _speed = 22f;
        float _nextHit = 0f;
        float _hitAt = -100f;
        float _stunLen = 0.5f;
        int _hits = 0;
        readonly System.Random _rng = new System.Random(7);

        public void Step(HudState s, float now)
        {
            if (now >= _nextHit)
            {
                // On each hit the speed grows by 32% plus 6, e.g. 22 → 35.04 → 52.25, and falls
                // back to 22 once it has passed 700.
                _speed = _speed > 700f ? 22f : _speed * 1.32f + 6f;
                _hitAt = now;
                _stunLen = 0.25f + Math.Min(1.1f, _speed / 500f);
                _hits++;
                // Stun length is 0.25 plus speed/500, with that part capped at 1.1, so at 550 it
                // is 1.35 s; the next hit waits that long plus 0.7 to 1.3 s.
                _nextHit = now + _stunLen + 0.7f + (float)_rng.NextDouble() * 0.6f;
            }
            s.SetSpeed(_speed, now);
            float since = now - _hitAt;
            if (since < _stunLen)
            {
                float left = _stunLen - since;
                // Frames left assume 60 per second, so 0.5 s left gives 30; every fourth hit is
                // flagged reduced.
                s.SetRelease(true, since / _stunLen, (int)Math.Ceiling(left * 60f), _hits % 4 == 0, now);
            }
            else s.SetRelease(false, 0f, -1, false, now);
            DemoPlayers(s, now, _speed);
            // Counts down from 300 and wraps every 300 seconds: at now = 310 it shows 290.
            float remain = 300f - (now % 300f);
            s.SetTimer(remain, true, "DEMO");
            s.SetSong("OUTSKIRTS  //  DEMO SIGNAL  //  NEONHUD", now);
            s.SourceLabel = "SRC:DEMO";
            Spectrum(s, now);
        }

        public static void DemoPlayers(HudState s, float now, float speed)
        {
            float drain = Math.Min(1.2f, speed / 600f);
            for (int i = 0; i < 4; i++)
            {
                var c = s.Players[i];
                c.Present = true;
                c.SetIdentity(i, i, Chars[i], Names[i]);
                float hp = ((now * 0.08f) + i * 0.27f) % 1f;
                // Health steps through 1, 0.81, 0.62, 0.43 and 0.24 as the wrapped phase crosses
                // each fifth.
                hp = 1f - (float)Math.Floor(hp * 5f) * 0.19f;
                c.SetHp(hp, 100, false, drain, drain >= hp, now);
                c.Energy01 = ((now * 0.15f) + i * 0.3f) % 1.15f;
                c.EnergyFull = c.Energy01 >= 1f;
                c.SetScore(false, 3 - (int)(((now * 0.02f) + i * 0.4f) % 3f), -1);
            }
        }

        public static void Spectrum(HudState s, float now)
        {
            for (int i = 0; i < HudState.Bands; i++)
            {
                float bias = 0.85f - i * 0.035f;
                float wob = 0.5f + 0.5f * (float)Math.Sin(now * (2.1f + i * 0.37f) + i * 1.7f);
                // A sharp pulse near each sine peak, stronger in the four lowest bands.
                float trans = (float)Math.Pow(0.5 + 0.5 * Math.Sin(now * 7.85), 6) * (i < 4 ? 0.35f : 0.1f);
                float v = HudMath.Clamp01(bias * (0.35f + 0.55f * wob) + trans);
                s.Spectrum[i] = v;
                s.Peaks[i] = HudMath.Clamp01(v + 0.06f + 0.04f * (float)Math.Sin(now + i));
            }
            s.SetLevel(-14f + 6f * (float)Math.Sin(now * 1.3));
        }
    }
}
