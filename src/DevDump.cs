/*
 * Builds a plain-text report of the live scene and the game's own assemblies in one StringBuilder,
 * then writes it to a file under the BepInEx root and returns that file's path. Every section goes
 * through the local L closure, which counts lines and drops any past MaxLines, so the sections
 * written last (the full hierarchy) are the first to be lost. Transforms are gathered once and
 * reused for the text walk, the keyword scan and the hierarchy. Matches supplies the keyword test
 * for both object names and reflected members, while Path and Components format the lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NeonHud
{
    /// <summary>
    /// Writes a report on the running game to BepInEx\NeonHUD_dump.txt: text objects, keyword-named objects,
    /// audio sources, loaded fonts, matching members and the full hierarchy. It only reads existing state.
    /// </summary>
    internal static class DevDump
    {
        /// <summary>
        /// All lowercase, because callers lowercase names before matching; any substring hits, so
        /// "Lifetime" matches "time".
        /// </summary>
        private static readonly string[] Keywords = { "speed", "velocity", "timer", "time", "clock", "song", "music", "bgm", "track", "ball" };
        private const int MaxLines = 20000;

        public static string Write()
        {
            var sb = new StringBuilder(64 * 1024);
            int lines = 0;
            // The counter keeps rising past the cap, so the check after the sections can tell that
            // lines were dropped.
            Action<string> L = s => { if (lines++ < MaxLines) sb.Append(s).Append('\n'); };

            L("NeonHUD dump  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            L("Scene: " + SceneManager.GetActiveScene().name + "   Screen: " + Screen.width + "x" + Screen.height + "   Unity " + Application.unityVersion);
            L("");

            // ---- the hierarchy, with text ----
            var all = new List<Transform>();
            // FindObjectsOfType skips inactive GameObjects, so only active objects are roots here,
            // but the child walks below still reach inactive children.
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(typeof(Transform))) { var t = o as Transform; if (t != null) all.Add(t); }
            var roots = new List<Transform>();
            foreach (Transform t in all) if (t.parent == null) roots.Add(t);
            // Ordinal sort by name keeps the section order independent of the order
            // FindObjectsOfType returns.
            roots.Sort(delegate(Transform a, Transform b) { return string.CompareOrdinal(a.name, b.name); });

            L("=== TEXT OBJECTS (paste a line's spec into Data.*Source) ===");
            foreach (Transform r in roots) WalkText(r, Path(r), L);
            L("");

            // ---- objects whose names match a keyword ----
            L("=== OBJECTS WITH KEYWORD NAMES (track:/ui: candidates) ===");
            foreach (Transform t in all)
            {
                string lower = t.name.ToLowerInvariant();
                if (!Matches(lower)) continue;
                L("track:" + Path(t) + "    components: " + Components(t.gameObject));
            }
            L("");

            // ---- audio sources ----
            L("=== PLAYING AUDIO ===");
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(typeof(AudioSource)))
            {
                var a = o as AudioSource;
                if (a == null || a.clip == null) continue;
                // Stopped sources are still listed; only sources without a clip are skipped.
                L((a.isPlaying ? "[playing] " : "[stopped] ") + a.clip.name + "  len=" + a.clip.length.ToString("0.0") + "s loop=" + a.loop + "  on " + Path(a.transform));
            }
            L("");

            // ---- every loaded font, for General.FontName ----
            L("=== LOADED FONTS (for General.FontName) ===");
            var names = new SortedDictionary<string, bool>();
            // Resources.FindObjectsOfTypeAll also returns fonts not used in the scene; the
            // dictionary removes duplicate names and sorts them.
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(typeof(Font))) names[o.name] = true;
            foreach (string n in names.Keys) L("  " + n);
            L("");

            // ---- and the type system, for members no UI can see ----
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string an = asm.GetName().Name;
                // Only the game's own assemblies; skip Unity's and Mono's thousands of types.
                if (an != "Assembly-CSharp" && !an.StartsWith("LLB", StringComparison.OrdinalIgnoreCase)) continue;
                L("=== MEMBERS IN " + an + " (reflect: = static, find: = on a scene object) ===");
                DumpMembers(asm, L);
                L("");
            }

            // ---- and the whole picture, for context ----
            L("=== FULL HIERARCHY (active objects) ===");
            foreach (Transform r in roots) WalkAll(r, 0, L);

            if (lines >= MaxLines) sb.Append("... truncated at " + MaxLines + " lines\n");

            // WriteAllText replaces any earlier dump, and an I/O exception propagates to the
            // caller.
            string path = System.IO.Path.Combine(Paths.BepInExRootPath, "NeonHUD_dump.txt");
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        private static bool Matches(string lower)
        {
            // Ordinal IndexOf on a lowercased name, so "BallSpeedText" matches through "ball" and
            // "speed".
            foreach (string k in Keywords) if (lower.IndexOf(k, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Walks up through the parents and reverses the names, so a Text under Score under Canvas
        /// yields "Canvas/Score/Text".
        /// </summary>
        private static string Path(Transform t)
        {
            var parts = new List<string>();
            for (Transform x = t; x != null; x = x.parent) parts.Add(x.name);
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        private static string Components(GameObject go)
        {
            var parts = new List<string>();
            Component[] cs = go.GetComponents<Component>();
            // A null component is a script that failed to load; it is shown as "<missing>" so the
            // count stays right.
            foreach (Component c in cs) parts.Add(c == null ? "<missing>" : c.GetType().Name);
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// The caller passes the path and children extend it, which avoids walking up the parents
        /// again for every node.
        /// </summary>
        private static void WalkText(Transform t, string path, Action<string> L)
        {
            Component[] cs = t.GetComponents<Component>();
            foreach (Component c in cs)
            {
                if (c == null) continue;
                PropertyInfo pi; FieldInfo fi;
                // Only components whose type makes TextAccess.Find report a property or field are
                // read; pi is used when it was filled, otherwise fi.
                if (!TextAccess.Find(c.GetType(), out pi, out fi)) continue;
                object v = null;
                // A getter that throws leaves v null, so that component is skipped like a
                // non-string value.
                try { v = pi != null ? pi.GetValue(c, null) : fi.GetValue(c); } catch { }
                var s = v as string;
                if (s == null) continue;
                // Text is cut to 60 characters, and newlines are escaped below, so each entry
                // stays on one report line.
                if (s.Length > 60) s = s.Substring(0, 60) + "...";
                L("ui:" + path + "    [" + c.GetType().Name + "]  \"" + s.Replace("\n", "\\n") + "\"" + (t.gameObject.activeInHierarchy ? "" : "  (inactive)"));
            }
            for (int i = 0; i < t.childCount; i++) { Transform ch = t.GetChild(i); WalkText(ch, path + "/" + ch.name, L); }
        }

        private static void WalkAll(Transform t, int depth, Action<string> L)
        {
            // Indents two spaces per level; children come from GetChild, so inactive ones appear
            // marked [inactive].
            L(new string(' ', depth * 2) + t.name + (t.gameObject.activeInHierarchy ? "" : " [inactive]") + "  {" + Components(t.gameObject) + "}");
            for (int i = 0; i < t.childCount; i++) WalkAll(t.GetChild(i), depth + 1, L);
        }

        private static void DumpMembers(Assembly asm, Action<string> L)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            foreach (Type t in types)
            {
                if (t == null) continue;
                // A type whose own name matches has all its fields and properties listed;
                // otherwise each member must match by itself.
                bool tHit = Matches(t.Name.ToLowerInvariant());
                string tn = t.FullName;
                string staticPrefix = "reflect:" + tn + "::";
                // Only types deriving from UnityEngine.Object get an instance prefix; for other
                // types instance members are dropped, because only static ones can be reached.
                string instPrefix = typeof(UnityEngine.Object).IsAssignableFrom(t) ? "find:" + tn + "::" : null;

                FieldInfo[] fs;
                PropertyInfo[] ps;
                MethodInfo[] ms;
                try
                {
                    // DeclaredOnly keeps inherited members from being listed again under every
                    // subclass.
                    fs = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                    ps = t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                    ms = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
                }
                catch { continue; }

                foreach (FieldInfo f in fs)
                {
                    if (!tHit && !Matches(f.Name.ToLowerInvariant())) continue;
                    string pre = f.IsStatic ? staticPrefix : instPrefix;
                    if (pre == null) continue;
                    L(pre + f.Name + "    : " + f.FieldType.Name);
                }

                foreach (PropertyInfo p in ps)
                {
                    MethodInfo g = p.GetGetMethod(true);
                    // Needs a getter (non-public allowed) and no index parameters, so indexers are
                    // skipped.
                    if (g == null || p.GetIndexParameters().Length != 0) continue;
                    if (!tHit && !Matches(p.Name.ToLowerInvariant())) continue;
                    string pre = g.IsStatic ? staticPrefix : instPrefix;
                    if (pre == null) continue;
                    L(pre + p.Name + "    : " + p.PropertyType.Name + " (property)");
                }

                // Statics with keyword names that return something and take only simple parameters.
                foreach (MethodInfo m in ms)
                {
                    // IsSpecialName excludes property accessors and operators, which the property
                    // loop or nothing covers.
                    if (!m.IsStatic || m.ReturnType == typeof(void) || m.IsSpecialName) continue;
                    if (!Matches(m.Name.ToLowerInvariant())) continue;
                    ParameterInfo[] pars = m.GetParameters();
                    bool okPars = true;
                    List<string> parameterNames = new List<string>();
                    // Any parameter that isn't primitive, enum or string rejects the method:
                    // GetSpeed(int) is listed, Foo(Vector3) is not, and a method with no
                    // parameters is listed as "()".
                    foreach (ParameterInfo pp in pars) { var pt = pp.ParameterType; if (!pt.IsPrimitive && !pt.IsEnum && pt != typeof(string)) { okPars = false; break; } parameterNames.Add(pt.Name); }
                    if (!okPars) continue;
                    L(staticPrefix + m.Name + "(" + string.Join(",", parameterNames.ToArray()) + ")    : " + m.ReturnType.Name + " (method)");
                }
            }
        }
    }
}
