/*
 * Configure turns entry strings into targets. Plain paths are looked up with GameObject.Find,
 * while find: and reflect: entries are parsed into a ReflectionPath and evaluated to a Component
 * or GameObject. Apply(true) looks for missing targets at most every half second of unscaled time
 * and zeroes their scale. Apply(false) or Restore writes back the recorded scales and forgets the
 * found objects. Split breaks a configured list into entries for Configure.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace NeonHud
{
    // Hides game HUD by shrinking that object's local scale to zero. Each hidden object keeps its
    // original scale, so Restore() puts each one back.
    internal sealed class VanillaHider
    {
        sealed class Target
        {
            public string Path;
            public ReflectionPath Member;     // for find: / reflect: entries
            public Transform Found;
            public Vector3 Orig;
        }

        readonly List<Target> _targets = new List<Target>();
        float _nextFind;

        public void Configure(IEnumerable<string> entries, ManualLogSource log)
        {
            // Restore runs before the list is cleared, so objects hidden by the old entries get
            // their scale back.
            Restore();
            _targets.Clear();
            foreach (var raw in entries)
            {
                var e = raw.Trim();
                if (e.Length == 0) continue;
                var t = new Target { Path = e };
                try
                {
                    if (e.StartsWith("find:", StringComparison.OrdinalIgnoreCase))
                        t.Member = ReflectionPath.Parse(e.Substring(5), true, log);
                    else if (e.StartsWith("reflect:", StringComparison.OrdinalIgnoreCase))
                        t.Member = ReflectionPath.Parse(e.Substring(8), false, log);
                }
                catch (Exception x) { log.LogWarning("Bad vanilla HUD entry '" + e + "': " + x.Message); continue; }
                _targets.Add(t);
            }
            // Zero forces a lookup on the next Apply.
            _nextFind = 0f;
        }

        public void Apply(bool hide)
        {
            if (_targets.Count == 0) return;
            if (!hide) { Restore(); return; }

            float now = Time.unscaledTime;
            if (now >= _nextFind)
            {
                _nextFind = now + 0.5f;
                for (int i = 0; i < _targets.Count; i++)
                {
                    var t = _targets[i];
                    // Unity's == treats a destroyed object as null, so a target whose object was
                    // destroyed is looked up again.
                    if (t.Found != null) continue;
                    var tr = Resolve(t);
                    if (tr == null) continue;
                    t.Found = tr;
                    // The scale is recorded when the object is first found, before it is zeroed,
                    // and Restore writes it back.
                    t.Orig = tr.localScale;
                }
            }
            for (int i = 0; i < _targets.Count; i++)
            {
                var tr = _targets[i].Found;
                // Re-zero only when the game restored the object.
                if (tr != null && tr.localScale != Vector3.zero) tr.localScale = Vector3.zero;
            }
        }

        static Transform Resolve(Target t)
        {
            if (t.Member == null)
            {
                var go = GameObject.Find(t.Path);
                return go == null ? null : go.transform;
            }
            object o;
            if (!t.Member.TryEvaluate(out o)) return null;
            var comp = o as Component;
            if (comp != null) return comp.transform;
            var g = o as GameObject;
            return g == null ? null : g.transform;
        }

        public void Restore()
        {
            for (int i = _targets.Count - 1; i >= 0; i--)
            {
                var t = _targets[i];
                if (t.Found != null) t.Found.localScale = t.Orig;
                // Clearing Found makes the next hide look the object up again and record its scale
                // afresh.
                t.Found = null;
            }
        }

        public static IEnumerable<string> Split(string list)
        {
            if (string.IsNullOrEmpty(list)) yield break;
            int depth = 0, start = 0;
            // Separators inside parentheses are kept, so "a;find:X(1,2),b" yields "a",
            // "find:X(1,2)" and "b". Pieces are not trimmed and may be empty; Configure trims them
            // and skips the empty ones.
            for (int i = 0; i < list.Length; i++)
            {
                char c = list[i];
                if (c == '(') depth++; else if (c == ')') depth--;
                else if ((c == ';' || c == ',') && depth == 0) { yield return list.Substring(start, i - start); start = i + 1; }
            }
            yield return list.Substring(start);
        }
    }
}
