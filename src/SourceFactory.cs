/*
 * Turns a source spec string into a Source. The spec is split on '|', each piece becomes one
 * source chosen by its type prefix, and the usable pieces are wrapped in a ChainSource built with
 * the value kind. Pieces that are empty, "none", of unknown type, or that throw while being built
 * become NullSource and are dropped; unknown types and failures are logged as warnings.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace NeonHud
{
    // "ui:<path>|feed:race|reflect:App.State.mainConfig.gameModeData|track:P2"
    internal static class SourceFactory
    {
        public static Source Create(string spec, ValueKind kind, ManualLogSource log)
        {
            var parts = new List<Source>();
            foreach (var raw in (spec ?? "").Split('|'))
            {
                var s = CreateOne(raw, kind, log);
                if (!(s is NullSource)) parts.Add(s);
            }
            // If nothing usable remains, including for a null spec, the result is a bare
            // NullSource rather than an empty chain.
            if (parts.Count == 0) return new NullSource();
            return new ChainSource(parts.ToArray(), kind);
        }

        static Source CreateOne(string spec, ValueKind kind, ManualLogSource log)
        {
            spec = spec == null ? "" : spec.Trim();
            if (spec.Length == 0 || spec.Equals("none", StringComparison.OrdinalIgnoreCase))
                return new NullSource();
            int colon = spec.IndexOf(':');
            // Only the first colon splits type from argument, so "ui:a:b" gives type ui and
            // argument "a:b"; the type is case-insensitive.
            string type = (colon < 0 ? spec : spec.Substring(0, colon)).Trim().ToLowerInvariant();
            string arg = colon < 0 ? "" : spec.Substring(colon + 1).Trim();
            try
            {
                switch (type)
                {
                    case "feed": return new FeedSource(kind);
                    case "elapsed": return new ElapsedSource();
                    case "audio": return new AudioSongSource();
                    case "scene": return new SceneSource();
                    case "static": return new StaticSource(arg);
                    // reflect and find differ only in the flag passed to ReflectionPath.Parse.
                    case "reflect": return new ReflectSource(ReflectionPath.Parse(arg, false, log));
                    case "find": return new ReflectSource(ReflectionPath.Parse(arg, true, log));
                    case "ui": return new UiTextSource(arg);
                    case "track": return new TrackSource(arg);
                    default: log.LogWarning("Unknown " + kind + " source '" + spec + "'"); break;
                }
            }
            catch (Exception e)
            {
                log.LogWarning("Bad " + kind + " source '" + spec + "': " + e.Message);
            }
            return new NullSource();
        }
    }
}
