/*
 * Col holds an RGBA colour as floats. It offers alpha replacement, a clamped blend, and hex
 * parsing with a caller-chosen fallback. ThemePreset names the colour sets that Palettes applies.
 */
using System;

namespace NeonHud.Core;

/// <summary>RGBA colour, 0..1.</summary>
public struct Col
{
    public float R, G, B, A;
    public Col(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }

    public Col WithA(float a) => new Col(R, G, B, a);

    public static Col Lerp(Col a, Col b, float t)
    {
        // Clamping means Lerp never extrapolates. For example, t=0.5 between Black and White gives
        // grey 0.5.
        t = t < 0f ? 0f : t > 1f ? 1f : t;
        return new Col(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);
    }

    /// <summary>Parses #RRGGBB or #RRGGBBAA. Anything else returns fallback.</summary>
    public static Col FromHex(string hex, Col fallback)
    {
        if (hex == null) return fallback;
        var h = hex.Trim();
        // The leading # is optional, and surrounding whitespace is trimmed first.
        if (h.StartsWith("#")) h = h.Substring(1);
        // Short forms such as three-digit hex return the fallback.
        if (h.Length != 6 && h.Length != 8) return fallback;
        try
        {
            // Non-hex characters throw FormatException, which is caught below.
            float r = Convert.ToInt32(h.Substring(0, 2), 16) / 255f;
            float g = Convert.ToInt32(h.Substring(2, 2), 16) / 255f;
            float b = Convert.ToInt32(h.Substring(4, 2), 16) / 255f;
            // Without an alpha pair, the colour is fully opaque.
            float a = h.Length == 8 ? Convert.ToInt32(h.Substring(6, 2), 16) / 255f : 1f;
            return new Col(r, g, b, a);
        }
        catch (FormatException) { return fallback; }
    }

    public static readonly Col White = new Col(1, 1, 1, 1);
    public static readonly Col Black = new Col(0, 0, 0, 1);
}

public enum ThemePreset { Mono, Neon, Custom }
