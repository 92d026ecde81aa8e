/*
 * Turns raw asset or scene names into upper-case display titles by removing one known leading
 * prefix and a trailing "_loop", turning underscores and hyphens into spaces, splitting camelCase
 * words and collapsing repeated spaces.
 */
namespace NeonHud;

using System.Text;

internal static class Pretty
{
    /// <summary>
    /// Prefixes are checked in order and only the first match is removed, so "bgm_" has to come
    /// before "bgm".
    /// </summary>
    private static readonly string[] Prefixes = { "bgm_", "bgm", "music_", "mus_", "song_", "track_", "snd_" };

    public static string Name(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return raw;
        string s = raw.Trim();
        string low = s.ToLowerInvariant();

        foreach (string p in Prefixes)
        {
            // A prefix is removed only when something follows it, so a name that is nothing but
            // "bgm_" is kept.
            if (low.StartsWith(p) && s.Length > p.Length) { s = s.Substring(p.Length); break; }
        }
        if (s.EndsWith("_loop", System.StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 5);

        var sb = new StringBuilder(s.Length + 4);
        char prev = ' ';
        foreach (char c0 in s)
        {
            char c = (c0 == '_' || c0 == '-') ? ' ' : c0;
            if (c == ' ' && prev == ' ') continue;
            // Example: "bgm_BossFight_loop" becomes "BossFight_loop", then "BossFight", then a
            // space is added before the F that follows a lower-case s, giving "BOSS FIGHT".
            if (char.IsUpper(c) && char.IsLower(prev)) sb.Append(' ');
            sb.Append(c);
            prev = c;
        }
        return sb.ToString().Trim().ToUpperInvariant();
    }
}
