/*
 * Evaluates text paths of the form "Type::member.method(args)[index]" against the running game
 * through reflection. Parse splits the text once into segments. TryEvaluate is called repeatedly:
 * it resolves the type lazily with a growing retry delay, can find a scene object of that type to
 * use as the root, and then walks the segments. Each segment's field, property or method is bound
 * against the runtime type of the current value, and that binding is cached until the type
 * changes. Failures return false instead of throwing, and a warning is logged only when it differs
 * from the previous one.
 */
namespace NeonHud;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

internal sealed class ReflectionPath
{
    /// <summary>
    /// DeclaredOnly is used because Bind walks the base types itself, which also reaches private
    /// members declared on base classes.
    /// </summary>
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    private readonly string _text;
    private readonly string _typeName;
    private readonly Seg[] _segs;
    private readonly bool _findRoot;
    private readonly ManualLogSource _log;

    private Type _type;
    private float _nextTypeLookup;
    /// <summary>
    /// Retry delay for a missing type, doubled after each failure up to 30 s.
    /// </summary>
    private float _typeRetry = 2f;
    /// <summary>
    /// Compared with Unity's overloaded null check, so a destroyed root counts as missing and a new
    /// search runs.
    /// </summary>
    private UnityEngine.Object _root;
    private float _nextFind;
    private string _lastError;

    private ReflectionPath(string text, string typeName, Seg[] segs, bool findRoot, ManualLogSource log)
    {
        _text = text;
        _typeName = typeName;
        _segs = segs;
        _findRoot = findRoot;
        _log = log;
    }

    public static ReflectionPath Parse(string text, bool findRoot, ManualLogSource log)
    {
        // Example: "GameManager::ball.velocity" gives type "GameManager" and members
        // "ball.velocity". Text without "::" is just a type name, which is allowed only with
        // findRoot; the value is then the found object itself.
        int sep = text.IndexOf("::", StringComparison.Ordinal);
        string typePart = (sep < 0 ? text : text.Substring(0, sep)).Trim();
        string membersPart = sep < 0 ? "" : text.Substring(sep + 2).Trim();
        if (typePart.Length == 0) throw new FormatException("missing type name before '::'");
        if (membersPart.Length == 0 && !findRoot) throw new FormatException("missing member after '::'");

        var segs = new List<Seg>();
        foreach (string raw in SplitMembers(membersPart))
        {
            string part = raw.Trim();
            if (part.Length == 0) continue;
            var seg = new Seg();
            int i = 0;
            while (i < part.Length && part[i] != '(' && part[i] != '[') i++;
            // The name runs up to the first '(' or '['; for example "items(2)[0][1]" gives name
            // "items", args {2} and indexes {0, 1}.
            seg.Name = part.Substring(0, i).Trim();

            if (i < part.Length && part[i] == '(')
            {
                int close = part.IndexOf(')', i);
                if (close < 0) throw new FormatException("unclosed '(' in " + part);
                seg.Args = ParseArgs(part.Substring(i + 1, close - (i + 1)));
                i = close + 1;
            }
            var idx = new List<int>();
            while (i < part.Length && part[i] == '[')
            {
                int close = part.IndexOf(']', i);
                if (close < 0) throw new FormatException("unclosed '[' in " + part);
                // A non-integer index makes int.Parse throw, and the exception leaves Parse like
                // the other format errors.
                idx.Add(int.Parse(part.Substring(i + 1, close - (i + 1)).Trim(), CultureInfo.InvariantCulture));
                i = close + 1;
            }
            // Indexes is never null. Args stays null when there were no parentheses, which Bind
            // reads as "field or property", while "foo()" gives an empty array and means a
            // zero-argument call.
            seg.Indexes = idx.ToArray();
            segs.Add(seg);
        }
        return new ReflectionPath(text, typePart, segs.ToArray(), findRoot, log);
    }

    private static object[] ParseArgs(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return new object[0];
        string[] parts = s.Split(',');
        var args = new object[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            string a = parts[i].Trim();
            // Each argument is tried as a quoted string, then int, double and bool, and otherwise
            // kept as raw text; "\"a\", 3, 2.5, true" becomes "a", 3, 2.5, true. Bind converts
            // these to the parameter types later.
            if (a.StartsWith("\"") && a.EndsWith("\"") && a.Length >= 2) { args[i] = a.Substring(1, a.Length - 2); continue; }
            int n;
            if (int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) { args[i] = n; continue; }
            double d;
            if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { args[i] = d; continue; }
            bool b;
            if (bool.TryParse(a, out b)) { args[i] = b; continue; }
            args[i] = a;
        }
        return args;
    }

    public bool TryEvaluate(out object value)
    {
        value = null;
        try
        {
            if (!ResolveType()) return false;

            // Without findRoot, current starts as null, so the first segment has to be static.
            object current = null;
            if (_findRoot)
            {
                if (_root == null)
                {
                    float now = Time.unscaledTime;
                    if (now < _nextFind) return false;
                    // While no object of the type exists, the scene is searched at most once every
                    // half second.
                    _nextFind = now + 0.5f;
                    _root = UnityEngine.Object.FindObjectOfType(_type);
                    if (_root == null) return false;
                }
                current = _root;
            }

            for (int s = 0; s < _segs.Length; s++)
            {
                Seg seg = _segs[s];
                // Binding uses the runtime type of the value, so a field declared as a base type
                // still reaches members of the actual subclass; only the first step uses the
                // resolved type.
                Type t = current != null ? current.GetType() : _type;
                // Rebinding happens only when the type differs from the cached one; a failed Bind
                // leaves CachedFor null, so the next call tries again.
                if (!ReferenceEquals(seg.CachedFor, t) && !Bind(seg, t)) return false;

                if (current == null && !IsStaticSeg(seg))
                {
                    Warn("'" + seg.Name + "' is an instance member; use find: instead of reflect:, or start from a static member");
                    return false;
                }

                object next;
                if (seg.Method != null) next = seg.Method.Invoke(seg.Method.IsStatic ? null : current, seg.ConvertedArgs);
                else if (seg.Field != null) next = seg.Field.GetValue(seg.Field.IsStatic ? null : current);
                else
                {
                    MethodInfo get = seg.Prop.GetGetMethod(true);
                    // Bind accepts only properties that have a getter, so get is not null here.
                    next = get.Invoke(get.IsStatic ? null : current, null);
                }

                // Indexes are applied in order; an index out of range, or a value that is neither
                // an array nor an IList, gives null and the walk ends with false.
                for (int k = 0; k < seg.Indexes.Length && next != null; k++) next = Index(next, seg.Indexes[k]);
                if (next == null) return false;
                current = next;
            }
            value = current;
            // Clearing the last error lets the same warning be logged again if the path fails
            // after a success.
            _lastError = null;
            return current != null;
        }
        catch (Exception e)
        {
            // Exceptions raised inside invoked members arrive wrapped in
            // TargetInvocationException; unwrapping them logs the real cause.
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            Warn(inner.GetType().Name + ": " + inner.Message);
            return false;
        }
    }

    private static bool IsStaticSeg(Seg seg)
    {
        if (seg.Method != null) return seg.Method.IsStatic;
        if (seg.Field != null) return seg.Field.IsStatic;
        MethodInfo get = seg.Prop.GetGetMethod(true);
        return get != null && get.IsStatic;
    }

    private static object Index(object o, int i)
    {
        var arr = o as Array;
        if (arr != null) return i >= 0 && i < arr.Length ? arr.GetValue(i) : null;
        var list = o as IList;
        if (list != null) return i >= 0 && i < list.Count ? list[i] : null;
        return null;
    }

    private bool Bind(Seg seg, Type type)
    {
        // Everything is reset so that a binding made for a different type cannot survive into this
        // one.
        seg.Field = null; seg.Prop = null; seg.Method = null; seg.ConvertedArgs = null;

        // Walks from the runtime type up through its base types and stops at the first level that
        // declares a match, so members of derived classes hide those of base classes.
        for (Type t = type; t != null; t = t.BaseType)
        {
            if (seg.Args != null)
            {
                // The first method with the right name and argument count whose arguments all
                // convert is chosen; a double 2.5 passed to a float parameter becomes 2.5f, while
                // "abc" passed to an int fails and the next overload is tried.
                foreach (MethodInfo m in t.GetMethods(All | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != seg.Name) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != seg.Args.Length) continue;
                    object[] conv = new object[ps.Length];
                    bool ok = true;
                    for (int i = 0; i < ps.Length && ok; i++)
                    {
                        try { conv[i] = ps[i].ParameterType.IsEnum ? Enum.ToObject(ps[i].ParameterType, seg.Args[i]) : Convert.ChangeType(seg.Args[i], ps[i].ParameterType, CultureInfo.InvariantCulture); }
                        catch { ok = false; }
                    }
                    if (ok) { seg.Method = m; seg.ConvertedArgs = conv; break; }
                }
                if (seg.Method != null) break;
                // A call segment never falls back to a field or property with the same name.
                continue;
            }

            seg.Field = t.GetField(seg.Name, All | BindingFlags.DeclaredOnly);
            if (seg.Field != null) break;
            seg.Prop = t.GetProperty(seg.Name, All | BindingFlags.DeclaredOnly);
            // Indexed and write-only properties are skipped, and the search goes on to the base
            // type.
            if (seg.Prop != null && seg.Prop.GetIndexParameters().Length == 0 && seg.Prop.GetGetMethod(true) != null) break;
            seg.Prop = null;
        }

        if (seg.Field == null && seg.Prop == null && seg.Method == null)
        {
            Warn("no member '" + seg.Name + (seg.Args != null ? "(" + seg.Args.Length + " args)" : "") + "' on " + type.FullName);
            seg.CachedFor = null;
            return false;
        }
        seg.CachedFor = type;
        return true;
    }

    private bool ResolveType()
    {
        // Once found, the type is kept for the life of the path.
        if (_type != null) return true;
        float now = Time.unscaledTime;
        if (now < _nextTypeLookup) return false;
        _type = FindType(_typeName);
        if (_type == null)
        {
            _nextTypeLookup = now + _typeRetry;
            // After repeated failures the waits are 2, 4, 8, 16, 30, 30 seconds and so on.
            _typeRetry = Math.Min(30f, _typeRetry * 2f);
            Warn("type '" + _typeName + "' not found (will retry)");
            return false;
        }
        _log.LogInfo("Linked '" + _text + "' -> " + _type.AssemblyQualifiedName);
        return true;
    }

    /// <summary>
    /// First tries an exact full-name lookup in every loaded assembly, then scans all types for a
    /// match on the simple or full name, so "Player" also finds a namespaced type; the first match
    /// in assembly order wins.
    /// </summary>
    internal static Type FindType(string name)
    {
        Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();

        foreach (Assembly a in asms)
        {
            Type t = a.GetType(name, false);
            if (t != null) return t;
        }

        foreach (Assembly a in asms)
        {
            Type[] types;
            // A ReflectionTypeLoadException still carries the types that did load, with nulls for
            // the rest, so those are scanned; any other failure skips the assembly.
            try { types = a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; }
            catch { continue; }
            foreach (Type t in types)
            {
                if (t == null) continue;
                if (t.Name == name || t.FullName == name) return t;
            }
        }
        return null;
    }

    private void Warn(string msg)
    {
        // Repeats are dropped, so a failure that recurs every frame is logged once until the
        // message changes.
        if (msg == _lastError) return;
        _lastError = msg;
        _log.LogWarning("[" + _text + "] " + msg);
    }

    /// <summary>
    /// Name, Args and Indexes are fixed by Parse; the remaining fields are a binding cache that
    /// Bind fills for the type stored in CachedFor.
    /// </summary>
    private sealed class Seg
    {
        public string Name;
        public object[] Args;
        public int[] Indexes;
        public Type CachedFor;
        public FieldInfo Field;
        public PropertyInfo Prop;
        public MethodInfo Method;
        public object[] ConvertedArgs;
    }

    /// <summary>
    /// Splits on dots outside parentheses only, so "Get(1.5).x" keeps the argument "1.5" whole.
    /// </summary>
    private static IEnumerable<string> SplitMembers(string s)
    {
        int depth = 0, start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == '.' && depth == 0)
            {
                yield return s.Substring(start, i - start);
                start = i + 1;
            }
        }
        if (start < s.Length) yield return s.Substring(start);
    }
}
