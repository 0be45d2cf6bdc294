// Stand-in for the Unity engine (not Unity): objects, components, transforms and the frame loop,
// only as far as the Workbench backpack mod and its host use them. No renderer: a mesh is its bounds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        private bool dead;

        private static bool Alive(Object o) => o is not null && !o.dead;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Copy(original, null, t => t.SetPositionAndRotation(position, rotation));

        /// <summary>
        /// worldPositionStays is ignored: the copy always keeps the original's local position,
        /// rotation and scale under the parent, as Unity does when the flag is false; with true,
        /// Unity keeps the original's world placement instead.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object =>
            Copy(original, parent, null);

        // Copies the whole hierarchy with its components and their serialized (public) fields: references
        // inside the copy point into the copy, serializable data is copied; then the active copy wakes up.
        private static T Copy<T>(T original, Transform parent, Action<Transform> place) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CopyTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map.Where(p => p.Key is Component).ToList()) CopyFields(pair.Key, pair.Value, map);
            root.transform.SetParent(parent, false);
            place?.Invoke(root.transform);
            Loop.Wake(root);
            return (T)map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, false) { layer = source.layer, activeSelf = source.activeSelf };
            map[source] = copy;
            foreach (Component c in source.components)
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.Attach(copy);
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            // Only public fields are copied here; Unity also copies private fields marked with
            // SerializeField.
            for (Type type = source.GetType(); type != typeof(Component) && type != typeof(object); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(target, CopyValue(f.GetValue(source), map));
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
                case Array a:
                    Array array = (Array)a.Clone();
                    for (int i = 0; i < array.Length; i++) array.SetValue(CopyValue(array.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType:
                    IList copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map));
                    return copy;
            }
            Type type = value.GetType();
            if (!type.IsClass || !type.IsSerializable || type.Assembly == typeof(object).Assembly) return value;
            object clone = Activator.CreateInstance(type, true);
            CopyFields(value, clone, map);
            return clone;
        }

        /// <summary>
        /// Destroys at once; Unity delays Destroy until after the current frame's Update loop.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        // As in Unity, every part is still there during OnDestroy; then all of it is gone.
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            Component[] parts = obj is GameObject go ? go.GetComponentsInChildren<Component>(true) : new[] { (Component)obj };
            foreach (MonoBehaviour mb in parts.OfType<MonoBehaviour>().Where(m => m.awoken)) Loop.Call(mb, "OnDestroy");
            foreach (Component c in parts)
            {
                c.dead = true;
                if (obj is Component) c.gameObject.components.Remove(c);
                else if (GameObject.all.Remove(c.gameObject)) c.gameObject.dead = true;
            }
            if (obj is GameObject root) root.transform.SetParent(null, false);
        }

        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public bool activeSelf = true;
        public Transform transform { get; private set; }

        public GameObject(string name = "GameObject", params Type[] types) : this(name, false)
        {
            (types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform()).Attach(this);
            foreach (Type t in types.Where(t => t != typeof(RectTransform))) AddComponent(t);
        }

        internal GameObject(string name, bool _)
        {
            this.name = name;
            all.Add(this);
        }

        internal void SetTransform(Transform t) => transform = t;

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only wakes new behaviours: unlike Unity, no OnEnable or OnDisable is called on
        /// activating or deactivating.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (activeInHierarchy) Loop.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (activeInHierarchy) Loop.Wake(this);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, found, includeInactive);
        }
    }

    public class Component : Object
    {
        private GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public new string name { get => owner.name; set => owner.name = value; }

        internal void Attach(GameObject go)
        {
            owner = go;
            if (this is Transform t && go.components.Count == 0) go.SetTransform(t);
            if (!go.components.Contains(this)) go.components.Add(this);
        }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too; Unity's GetComponentInParent without
            // includeInactive skips inactive objects.
            for (Transform t = transform; t; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentT;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentT;
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        /// <summary>
        /// Matches a direct child's name only; Unity's Find also takes paths such as a/b through
        /// descendants.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            // Only world position and rotation are kept; Unity also changes localScale to keep the
            // world scale.
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }

        public Vector3 position
        {
            get => parentT ? parentT.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentT ? parentT.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }

        public Quaternion rotation
        {
            get => parentT ? parentT.rotation * localRotation : localRotation;
            set => localRotation = parentT ? Quaternion.Inverse(parentT.rotation) * value : value;
        }

        public Vector3 lossyScale => parentT ? Vector3.Scale(parentT.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public Matrix4x4 localToWorldMatrix =>
            parentT ? parentT.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale)
                : Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        /// <summary>
        /// A plain field fixed at 64 by 64, and anchoredPosition moves nothing; in Unity, rect is
        /// read-only and both follow from the anchors and size.
        /// </summary>
        public Rect rect = new Rect(0, 0, 64, 64);
    }

    /// <summary>Stand-in only: the frame loop that Unity runs (Awake, Start, Update, OnDestroy, Time).</summary>
    public static class Loop
    {
        private static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static void Wake(GameObject go)
        {
            if (!go || !go.activeInHierarchy) return;
            foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (mb.awoken || !mb) continue;
                mb.awoken = true;
                live.Add(mb);
                // Only Awake runs here; Unity also calls OnEnable right after Awake on each
                // enabled behaviour.
                Call(mb, "Awake");
            }
            foreach (Transform child in go.transform.children.ToList()) Wake(child.gameObject);
        }

        internal static void Call(MonoBehaviour mb, string method)
        {
            for (Type t = mb.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (m == null) continue;
                // as in Unity, an exception is logged and the loop goes on
                try { m.Invoke(mb, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
                return;
            }
        }

        /// <summary>One frame: Start where due, then Update on every live, enabled behaviour.</summary>
        public static void Frame(float deltaTime)
        {
            // Unlike Unity, a frame runs no FixedUpdate, LateUpdate or coroutines.
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            live.RemoveAll(mb => !mb);
            foreach (MonoBehaviour mb in live.ToList())
            {
                if (!mb || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                if (!mb.started) { mb.started = true; Call(mb, "Start"); }
                if (mb) Call(mb, "Update");
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }
}
