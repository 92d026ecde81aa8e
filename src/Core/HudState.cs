/*
 * Holds the values a HUD draws and turns raw readings into display strings. Each Set method marks
 * its section present and rebuilds text only when a rounded key differs from the one cached in a
 * private _last field. Each Clear method resets that cache, so the next Set always rebuilds.
 * Change times such as SpeedChangedAt, SongChangedAt and ReleaseEndedAt are stamped with the
 * caller's now. ResetMatch clears per-match state through ClearSpeed, ClearRelease and each
 * player's Reset, and leaves timer, song and level alone.
 */
using System;

namespace NeonHud.Core
{
    // Everything a HUD shows, as plain numbers/strings with "has" flags.
    public sealed class HudState
    {
        public const int Bands = 16;
        public float Time;
        public bool HasSpeed;
        public float Speed;
        public string SpeedText = "--";
        public float PeakSpeed;
        public string PeakLabel = "PEAK 0";
        public string DeltaLabel = "STABLE";
        public float SpeedChangedAt = -100f;
        /// <summary>
        /// -1 means no previous reading; SetSpeed clamps to 0 or above, so the first value after a
        /// clear always differs.
        /// </summary>
        private int _lastSpeed = -1;
        public bool HasTimer;
        public bool TimerCountsDown;
        public float TimerSeconds;
        public string TimerText = "--:--";
        public string TimerMode = "NO LINK";
        /// <summary>
        /// int.MinValue lies outside the clamped 0..5999 range, so the first SetTimer always builds
        /// the text.
        /// </summary>
        private int _lastTimer = int.MinValue;
        public string Song = "NO SIGNAL";
        public float SongChangedAt;
        public readonly float[] Spectrum = new float[Bands];
        public readonly float[] Peaks = new float[Bands];
        public float LevelDb = -80f;
        public string LevelLabel = "-INF dB";
        /// <summary>
        /// Differs from every rounded level and from the low-level key int.MinValue + 1, so the
        /// first SetLevel always builds a label.
        /// </summary>
        private int _lastLevel = int.MinValue;
        public string SourceLabel = "SRC:AUDIO";
        public string FpsLabel = "FPS --";
        public string SceneLabel = "SCN --";
        public string ClockLabel = "LOCAL --:--";
        public string ModeLabel = "MODE --";
        public readonly PlayerCard[] Players = { new PlayerCard(), new PlayerCard(), new PlayerCard(), new PlayerCard() };
        public bool HasRelease, ReleaseActive, ReleaseReduced;
        public float ReleaseProgress;
        public int ReleaseFramesLeft = -1;
        public float ReleaseEndedAt = -100f;
        public string ReleaseReadout = "--";
        public string ReleaseUnit = "";
        /// <summary>
        /// Differs from every key SetRelease makes, including int.MinValue + 1 for inactive, so the
        /// first call always builds the readout.
        /// </summary>
        private int _lastReadout = int.MinValue;

        public void SetSpeed(float v, float now)
        {
            int r = (int)Math.Round(HudMath.Clamp(v, 0f, 9999999f));
            HasSpeed = true;
            if (r == _lastSpeed) return;
            // No delta is reported for the first reading after a clear.
            if (_lastSpeed >= 0)
            {
                int delta = r - _lastSpeed;
                // A jump counts only if it is at least 2 and at least 8% of the last value. From
                // 100, a reading of 107 is ignored, 109 gives "Δ +9" and 90 gives "Δ -10". Smaller
                // jumps leave DeltaLabel and SpeedChangedAt unchanged.
                if (Math.Abs(delta) >= Math.Max(2, _lastSpeed * 0.08f))
                {
                    SpeedChangedAt = now;
                    DeltaLabel = (delta > 0 ? "Δ +" : "Δ ") + delta;
                }
            }
            _lastSpeed = r;
            Speed = r;
            SpeedText = r.ToString();
            // PeakSpeed only rises here; ClearSpeed leaves it, and only ResetMatch zeroes it.
            if (r > PeakSpeed)
            {
                PeakSpeed = r;
                PeakLabel = "PEAK " + r;
            }
        }

        public void ClearSpeed()
        {
            if (!HasSpeed && _lastSpeed < 0) return;
            HasSpeed = false;
            _lastSpeed = -1;
            Speed = 0f;
            SpeedText = "--";
        }

        public void SetTimer(float seconds, bool countdown, string mode)
        {
            HasTimer = true;
            TimerCountsDown = countdown;
            TimerSeconds = seconds;
            // Compared by reference, so a different string instance with the same text still
            // rewrites ModeLabel, giving the same label.
            if (!ReferenceEquals(mode, TimerMode))
            {
                TimerMode = mode;
                ModeLabel = "MODE " + mode;
            }
            // Counting down rounds up, so 0.2 s left still shows 0:01, while counting up rounds
            // down; 125 s shows 2:05.
            int s = countdown ? (int)Math.Ceiling(seconds) : (int)Math.Floor(seconds);
            if (s < 0) s = 0;
            if (s > 5999) s = 5999; // stays inside the XX:XX readout
            if (s == _lastTimer) return;
            _lastTimer = s;
            TimerText = (s / 60) + ":" + (s % 60).ToString("00");
        }

        public void ClearTimer()
        {
            if (!HasTimer) return;
            HasTimer = false;
            _lastTimer = int.MinValue;
            TimerText = "--:--";
            TimerMode = "NO LINK";
            ModeLabel = "MODE NO LINK";
        }

        public void SetSong(string title, float now)
        {
            // SongChangedAt moves only when the title actually changes.
            if (string.IsNullOrEmpty(title)) title = "NO SIGNAL";
            if (title == Song) return;
            Song = title;
            SongChangedAt = now;
        }

        public void SetLevel(float db)
        {
            LevelDb = db;
            // Cached at 0.1 dB steps: -14.04 and -13.96 both give -140, so the label is not
            // rebuilt. Anything at or below -79.5 dB has a key of its own, so -79.51 never keeps
            // the "-79.5 dB" label of -79.49.
            int q = db <= -79.5f ? int.MinValue + 1 : (int)Math.Round(db * 10f);
            if (q == _lastLevel) return;
            _lastLevel = q;
            LevelLabel = db <= -79.5f ? "-INF dB" : (q / 10f).ToString("0.0") + " dB";
        }

        public void SetRelease(bool active, float progress, int framesLeft, bool reduced, float now)
        {
            HasRelease = true;
            // ReleaseEndedAt is stamped only on an active-to-inactive transition.
            if (ReleaseActive && !active) ReleaseEndedAt = now;
            ReleaseActive = active;
            ReleaseReduced = active && reduced;
            ReleaseProgress = active ? HudMath.Clamp01(progress) : 0f;
            ReleaseFramesLeft = active ? framesLeft : -1;
            // Frame keys are 0..999, with larger counts capped at 999. Percent keys are -1000
            // minus the percent, and inactive is int.MinValue + 1, so the three never collide.
            // Progress 0.42 without frames gives key -1042 and readout 42 %.
            int key = !active ? int.MinValue + 1 : (framesLeft >= 0 ? Math.Min(framesLeft, 999) : -1000 - (int)(ReleaseProgress * 100f));
            if (key == _lastReadout) return;
            _lastReadout = key;
            if (!active)
            {
                ReleaseReadout = "--";
                ReleaseUnit = "";
            }
            else if (framesLeft >= 0)
            {
                ReleaseReadout = Math.Min(framesLeft, 999).ToString();
                ReleaseUnit = "F";
            }
            else
            {
                ReleaseReadout = ((int)(ReleaseProgress * 100f)).ToString();
                ReleaseUnit = "%";
            }
        }

        public void ClearRelease()
        {
            // ReleaseEndedAt is kept here; only ResetMatch rewinds it to -100.
            if (!HasRelease && !ReleaseActive) return;
            HasRelease = false;
            ReleaseActive = false;
            ReleaseReduced = false;
            ReleaseProgress = 0f;
            ReleaseFramesLeft = -1;
            _lastReadout = int.MinValue;
            ReleaseReadout = "--";
            ReleaseUnit = "";
        }

        public void ResetMatch()
        {
            PeakSpeed = 0f;
            PeakLabel = "PEAK 0";
            DeltaLabel = "STABLE";
            ClearSpeed();
            ClearRelease();
            ReleaseEndedAt = -100f;
            foreach (var p in Players) p.Reset();
        }
    }
}
