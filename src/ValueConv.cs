/*
 * Converts arbitrary reflected values to floats and seconds for speed and timer display. ToFloat
 * handles common numeric types, bools and vector magnitudes, then tries IConvertible, and finally
 * scans the text for its first number. ToSeconds adds support for colon-separated clock strings.
 */
namespace NeonHud;

using System;
using System.Globalization;
using System.Text;
using UnityEngine;

internal static class ValueConv
{
    public static bool ToFloat(object o, out float f)
    {
        f = 0f;
        if (o == null) return false;
        if (o is float) { f = (float)o; return true; }
        if (o is int)   { f = (int)o;   return true; }
        if (o is double){ f = (float)(double)o; return true; }
        if (o is long)  { f = (long)o;  return true; }
        if (o is bool)  { f = (bool)o ? 1f : 0f; return true; }
        // A vector gives its length, so a velocity vector becomes a speed.
        if (o is Vector3) { f = ((Vector3)o).magnitude; return true; }
        if (o is Vector2) { f = ((Vector2)o).magnitude; return true; }
        string s = o as string;
        if (s != null) return Number(s, out f);
        if (o is IConvertible)
        {
            try { f = Convert.ToSingle(o, CultureInfo.InvariantCulture); return true; } catch { /* fall through */ }
        }
        return Number(o.ToString(), out f);
    }

    public static bool ToSeconds(object o, out float secs)
    {
        string s = o as string;
        if (s != null && s.IndexOf(':') >= 0)
        {
            secs = 0f;
            // Each part multiplies the running total by 60 before adding: "1:02:03" gives (1 × 60
            // + 2) × 60 + 3 = 3723.
            foreach (string part in s.Trim().Split(':'))
            {
                float v;
                if (!Number(part, out v)) return false;
                secs = secs * 60f + v;
            }
            return true;
        }
        return ToFloat(o, out secs);
    }

    public static bool Number(string s, out float f)
    {
        f = 0f;
        if (string.IsNullOrEmpty(s)) return false;

        // Skips to the first digit and treats a '-' just before it as the sign; commas are
        // skipped, and reading stops at a second dot or any other character, so "Speed: -1,234.5
        // km/h" gives -1234.5.
        int i = 0;
        while (i < s.Length && !char.IsDigit(s[i])) i++;
        if (i >= s.Length) return false;
        bool neg = i > 0 && s[i - 1] == '-';

        var sb = new StringBuilder(12);
        bool dot = false;
        for (; i < s.Length; i++)
        {
            char c = s[i];
            if (char.IsDigit(c)) sb.Append(c);
            else if (c == '.' && !dot) { dot = true; sb.Append(c); }
            else if (c != ',') break;
        }
        float parsed;
        if (!float.TryParse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return false;
        f = neg ? -parsed : parsed;
        return true;
    }
}
