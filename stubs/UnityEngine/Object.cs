// Stand-in for UnityEngine.Object and Resources: the engine's base of every object it owns.
// Not the engine: a list of live objects, destruction that makes an object compare equal to
// null, and the finds over that list.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private string _name;
        private bool _destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get { return _name; } set { _name = value; } }
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj != null) obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        /// <summary>Live objects of the type on active GameObjects; assets are left out.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            return Live.Where(o => type.IsInstanceOfType(o) && OnActiveObject(o)).ToArray();
        }

        public static Object FindObjectOfType(Type type)
        {
            return Live.FirstOrDefault(o => type.IsInstanceOfType(o) && OnActiveObject(o));
        }

        private static bool OnActiveObject(Object o)
        {
            var c = o as Component;
            if (c != null) return c.gameObject.activeInHierarchy;
            var g = o as GameObject;
            return g != null && g.activeInHierarchy;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other) { return this == other as Object; }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: assets and inactive objects included.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Object.Live.Where(type.IsInstanceOfType).ToArray();
        }
    }
}
