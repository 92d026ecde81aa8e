// Stand-in for UnityEngine.GameObject, Component, Behaviour, MonoBehaviour and Transform:
// objects in a hierarchy that carry components. Not the engine: no rendering and no physics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy { get { return _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// This stub only sets the flag; Unity also calls OnEnable or OnDisable on the object's
        /// scripts when it changes.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Constructs the component, then calls its Awake as the engine does.</summary>
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            Host.Call(c, "Awake");
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
        }

        internal void Detach(Component c) { _components.Remove(c); }

        public T GetComponent<T>() { return _components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return _components.OfType<T>().ToArray(); }

        /// <summary>An active object by name, or by a path of names ("Root/Child") that its own path ends with.</summary>
        public static GameObject Find(string name)
        {
            string[] parts = name.Trim('/').Split('/');
            foreach (var go in Live.OfType<GameObject>())
            {
                if (!go.activeInHierarchy) continue;
                Transform t = go.transform;
                int i = parts.Length - 1;
                while (i >= 0 && t != null && t.name == parts[i]) { t = t.parent; i--; }
                if (i < 0 && (!name.StartsWith("/") || t == null)) return go;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyNow();
            foreach (var c in _components.ToArray()) c.DestroyNow();
            if (transform.parent != null) transform.parent = null;
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject != null ? gameObject.name : null; }
            set { if (gameObject != null) gameObject.name = value; }
        }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }

        internal override void DestroyNow()
        {
            if (this is MonoBehaviour) Host.Call(this, "OnDestroy");
            gameObject.Detach(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        internal Transform() { }

        public Transform parent
        {
            get { return _parent; }
            // This stub leaves position and localScale as they were; Unity's parent setter keeps
            // the world position, rotation and scale by adjusting the local values.
            set
            {
                if (_parent != null) _parent._children.Remove(this);
                _parent = value;
                if (value != null) value._children.Add(this);
            }
        }

        public int childCount { get { return _children.Count; } }
        public Transform GetChild(int index) { return _children[index]; }
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
    }
}
