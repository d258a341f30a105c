// Stand-in for Unity's engine (UnityEngine): objects, game objects, components, transforms and behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, DontSave = 52, DontUnloadUnusedAsset = 32 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }
    public enum Space { World, Self }

    public class Object
    {
        static int nextId = 1;
        int id = nextId++;
        internal bool destroyed;
        string ownName = "";
        public HideFlags hideFlags;

        public virtual string name { get => ownName; set => ownName = value; }
        public int GetInstanceID() => id;
        internal void NewId() { id = nextId++; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u && this == u;
        public override int GetHashCode() => id;
        /// <summary>
        /// Gives only the name, while Unity's ToString also appends the object's type in
        /// parentheses.
        /// </summary>
        public override string ToString() => name;

        // Destroy takes effect at the end of the frame, DestroyImmediate at once.
        public static void Destroy(Object o) { if (o is not null) Frame.pendingDestroy.Add(o); }
        public static void DestroyImmediate(Object o) { if (o is not null) o.DoDestroy(); }
        internal virtual void DoDestroy() { destroyed = true; }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            // A non-GameObject asset is cloned with a shallow memberwise copy and keeps its
            // original name, whereas Unity appends "(Clone)" to the copy's name.
            if (src == null) return (T)(object)((Object)original).CloneAsset();
            GameObject copy = Cloner.Clone(src, parent);
            if (original is GameObject) return (T)(object)copy;
            int index = src.components.IndexOf((Component)(object)original);
            return (T)(object)copy.components[index];
        }
        internal virtual Object CloneAsset() { var o = (Object)MemberwiseClone(); o.NewId(); return o; }

        /// <summary>
        /// Only components on active game objects are searched, so asking for GameObject or
        /// ScriptableObject types always yields an empty array here, unlike Unity, which finds
        /// those too.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        bool activeSelfField = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => !destroyed && activeSelfField && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal void SetActiveQuiet(bool on) { activeSelfField = on; }

        public void SetActive(bool on)
        {
            activeSelfField = on;
            if (on && activeInHierarchy) Frame.WakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t);
            c.gameObject = this;
            components.Add(c);
            if (t == typeof(TextMesh) && GetComponent<MeshRenderer>() == null) AddComponent<MeshRenderer>();
            if (c is MonoBehaviour mb) { Frame.behaviours.Add(mb); if (activeInHierarchy) Frame.Wake(mb); }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }

        internal override void DoDestroy()
        {
            if (destroyed) return;
            transform.Detach();
            foreach (Transform child in transform.children.ToList()) child.gameObject.DoDestroy();
            foreach (var c in components.Skip(1).ToList()) c.DoDestroy();
            transform.destroyed = true;
            base.DoDestroy();
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal override void DoDestroy()
        {
            if (destroyed) return;
            base.DoDestroy();
            if (this is MonoBehaviour mb) Frame.Unwake(mb);
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field in this stub, so toggling it never calls OnEnable or OnDisable, unlike
        /// Unity's enabled property.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal float waitUntil;
    }

    public class WaitForSeconds
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<Coroutine> coroutines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { routine = routine };
            coroutines.Add(co);
            Frame.StepCoroutine(this, co);
            return co;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        Transform parentField;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => parentField == null ? localPosition : parentField.TransformPoint(localPosition);
            set => localPosition = parentField == null ? value : parentField.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentField == null ? localRotation : parentField.rotation * localRotation;
            set => localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }
        public Vector3 lossyScale => parentField == null ? localScale : Vector3.Scale(parentField.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(local.x / NonZero(s.x), local.y / NonZero(s.y), local.z / NonZero(s.z));
        }
        static float NonZero(float v) => MathF.Abs(v) < 1e-8f ? 1e-8f : v;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot) { position = pos; rotation = rot; }

        internal void Detach() { parentField?.children.Remove(this); parentField = null; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / NonZero(ps.x), scale.y / NonZero(ps.y), scale.z / NonZero(ps.z));
            }
            if (!wasActive && gameObject.activeInHierarchy) Frame.WakeTree(gameObject);
        }

        public void Rotate(Vector3 axis, float angle, Space space = Space.Self)
        {
            if (space == Space.Self) localRotation = localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        /// <summary>
        /// Matches direct children by exact name only, while Unity's Find also accepts
        /// slash-separated paths that descend through grandchildren.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public bool IsChildOf(Transform t)
        {
            for (var x = this; x != null; x = x.parentField) if (x == t) return true;
            return false;
        }

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (var c in children) c.Collect(found, includeInactive);
        }
    }

    // Deep copy for Instantiate: the hierarchy, every component, and plain [Serializable] data in their fields.
    static class Cloner
    {
        public static GameObject Clone(GameObject src, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(src, map);
            copy.name = src.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = src.transform.localPosition;
            copy.transform.localRotation = src.transform.localRotation;
            foreach (var pair in map)
                if (pair.Value is Component c && c is not Transform)
                    foreach (var f in Fields(c.GetType())) f.SetValue(c, Remap(f.GetValue(c), map));
            foreach (var pair in map)
                if (pair.Value is GameObject g && g.activeInHierarchy) Frame.WakeTree(g);
            return copy;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.SetActiveQuiet(src.activeSelf);
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var cc = (Component)c.CloneAsset();
                cc.gameObject = go;
                if (cc is MonoBehaviour mb) { mb.awoken = mb.started = false; mb.coroutines = new(); Frame.behaviours.Add(mb); }
                go.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in src.transform.children)
            {
                var cg = CopyTree(child.gameObject, map);
                cg.transform.SetParent(go.transform, false);
                cg.transform.localPosition = child.localPosition;
                cg.transform.localRotation = child.localRotation;
            }
            return go;
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (; t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (v is Array a && !a.GetType().GetElementType().IsValueType)
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (v == null || v is string || v.GetType().IsValueType || !Attribute.IsDefined(v.GetType(), typeof(SerializableAttribute)) || v is Delegate || v is IEnumerable) return v;
            var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
            for (var t = v.GetType(); t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(clone, Remap(f.GetValue(clone), map));
            return clone;
        }
    }
}
