/*
 * Converts the audio listener's output into per-band bar heights, falling peak markers and an
 * overall level on a HudState, once per Update call. The constructor precomputes log-spaced FFT
 * bin edges. Update smooths against the values already in s, so the same HudState should be passed
 * each frame. Clear resets the bars and peaks to zero and the level to -80.
 */
using System;
using NeonHud.Core;
using UnityEngine;

namespace NeonHud
{
    internal sealed class SpectrumAnalyzer
    {
        /// <summary>
        /// Unity's GetSpectrumData needs a power-of-two size; 1024 bins are read each call.
        /// </summary>
        private const int FftSize = 1024;
        private readonly int[] _edges;
        private readonly float[] _fft = new float[FftSize];
        private readonly float[] _wave = new float[256];
        private readonly float[] _hold = new float[HudState.Bands];

        public SpectrumAnalyzer()
        {
            int n = HudState.Bands;
            _edges = new int[n + 1];
            for (int i = 0; i <= n; i++)
            {
                // Edge i is round(2·350^(i/n)): the first edge is bin 2 and the last is bin 700,
                // and halfway gives round(37.4) = 37.
                int bin = (int)Math.Round(2 * Math.Pow(350, i / (double)n));
                if (i > 0 && bin <= _edges[i - 1]) bin = _edges[i - 1] + 1;   // every band gets at least one bin of its own
                _edges[i] = bin;
            }
        }

        public void Update(HudState s, float dt, float gainDb)
        {
            AudioListener.GetSpectrumData(_fft, 0, FFTWindow.BlackmanHarris);

            // Log bands: each needs more bins the higher it goes. We take the band's PEAK bin, which,
            // unlike an average, isn't drowned out by the bass around it.
            for (int i = 0; i < HudState.Bands; i++)
            {
                float peak = 0;
                for (int b = _edges[i]; b < _edges[i + 1] && b < FftSize; b++)
                    if (_fft[b] > peak) peak = _fft[b];
                // Peak in dB plus a 1.2 dB tilt per band plus the gain, then shifted by 72 and
                // divided by 60: with gain 0, band 0 maps -72 dB to 0 and -12 dB to 1. The 1e-9
                // keeps silence finite, and it clamps to 0.
                float tgt = HudMath.Clamp01((20f * (float)Math.Log10(peak + 1e-9f) + i * 1.2f + gainDb + 72f) / 60f);
                float cur = s.Spectrum[i];
                // Rises by 60% of the gap per call (0.2 toward 0.7 gives 0.5) and falls linearly
                // at 1.8 per second, never below the target.
                cur = tgt > cur ? cur + (tgt - cur) * 0.6f
                                : Math.Max(tgt, cur - dt * 1.8f);
                s.Spectrum[i] = cur;
                // A new peak is held for 0.45 s, then falls at 0.55 per second, never below the
                // current bar.
                if (cur >= s.Peaks[i]) { s.Peaks[i] = cur; _hold[i] = 0.45f; }
                else if (_hold[i] > 0) _hold[i] -= dt;
                else s.Peaks[i] = Math.Max(cur, s.Peaks[i] - dt * 0.55f);
            }

            AudioListener.GetOutputData(_wave, 0);
            float sum = 0;
            for (int i = 0; i < _wave.Length; i++) sum += _wave[i] * _wave[i];
            float rms = (float)Math.Sqrt(sum / _wave.Length);
            // RMS of 256 samples in dBFS, floored at -80, so silence reports -80, which is the
            // same value Clear sets.
            s.SetLevel(Math.Max(-80, 20f * (float)Math.Log10(rms + 1e-9f)));
        }

        public static void Clear(HudState s)
        {
            for (int i = 0; i < HudState.Bands; i++) { s.Spectrum[i] = 0; s.Peaks[i] = 0; }
            s.SetLevel(-80);
        }
    }
}
