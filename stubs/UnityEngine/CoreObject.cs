// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour, their lifetime and copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Engine objects live in one shared set and get instance ids counting down from -1, and a
    /// destroyed flag makes a dead object compare equal to null. A GameObject holds a component
    /// list whose first entry is its Transform. Instantiate clones a hierarchy into a map from
    /// originals to copies, then fills the copies' fields through that map, and only then runs
    /// Awake and OnEnable. Destruction tears down children first, sending OnDisable and then
    /// OnDestroy.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        static int nextId;
        internal static readonly HashSet<Object> live = new HashSet<Object>();
        int id = --nextId;
        internal bool destroyed;
        string objName = "";
        public HideFlags hideFlags;

        public Object() { live.Add(this); }

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        // Destruction
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj)) return;
            EngineHost.pendingDestroy.Add((obj, Time.time + Math.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored here, so any live object is destroyed at
        /// once; Unity refuses to destroy an asset when that argument is false.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else { live.Remove(obj); obj.destroyed = true; }
        }
        /// <summary>
        /// Here a target deep inside a hierarchy moves its whole root hierarchy to the persistent
        /// scene; Unity acts only on root GameObjects or components on them, and logs a warning for
        /// anything else.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.MoveToScene(SceneManager.dontDestroyScene);
        }

        // Finding
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
        /// <summary>
        /// The sortMode argument is ignored here. Results always come in creation order, because
        /// ids count down from -1 and FindAll sorts them descending; Unity sorts by instance ID
        /// when asked to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(inactive == FindObjectsInactive.Include);
        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive) =>
            live.Where(o => type.IsInstanceOfType(o) && !o.destroyed && (includeInactive || o.ActiveForFind)).OrderByDescending(o => o.id).ToList();
        internal virtual bool ActiveForFind => true;

        // Copies
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.id = --nextId;
                live.Add(copy);
                CopyFields(original, copy, new Dictionary<Object, Object>(), true);
                copy.objName = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = srcGo.CloneTree(map, null);
            foreach (var pair in map.ToList())
                if (pair.Key is Component sc && sc.GetType() != typeof(Transform)) CopyFields(sc, pair.Value, map, sc.GetType().Namespace?.StartsWith("UnityEngine") == true);
            root.name = srcGo.name + "(Clone)";
            var t = root.transform;
            if (parent != null) t.SetParent(parent, worldStays);
            if (pos.HasValue) t.SetPositionAndRotation(pos.Value, rot.Value);
            root.MoveToScene(parent != null ? parent.gameObject.scene : SceneManager.GetActiveScene());
            root.Activate(map);
            return map[original];
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Transform) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fieldCache[type] = list.ToArray();
        }

        // Engine types copy all their state; scripts copy their serialized fields, as the engine does.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map, bool all)
        {
            foreach (var f in FieldsOf(from.GetType()))
            {
                if (!all && (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute)) || !JsonUtility.Serializable(f.FieldType))) continue;
                f.SetValue(to, CopyValue(f.GetValue(from), map, all));
            }
            if (from is Behaviour b) ((Behaviour)to).enabledSelf = b.enabledSelf;
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, bool all)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map, all), i);
                    return arr;
            }
            var type = v.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var e in (IList)v) list.Add(CopyValue(e, map, all));
                return list;
            }
            if (type.IsValueType || !type.IsDefined(typeof(SerializableAttribute)) || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return v;
            var copy = Activator.CreateInstance(type, true);
            CopyFields(v, copy, map, all);
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfFlag = true;
        internal Scene sceneRef;
        string tagName = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            sceneRef = SceneManager.GetActiveScene();
            Attach(new Transform());
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public Scene scene => sceneRef;
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get => tagName; set => tagName = value; }
        public bool CompareTag(string t) => tagName == t;
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => !destroyed && activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal override bool ActiveForFind => activeInHierarchy;

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (GameObject g in FindAll(typeof(GameObject), false))
                    if (g.transform.parent == null && g.name == parts[0]) { var t = parts.Length > 1 ? g.transform.Find(parts[1]) : g.transform; if (t != null && t.gameObject.activeInHierarchy) return t.gameObject; }
                return null;
            }
            return FindAll(typeof(GameObject), false).Cast<GameObject>().LastOrDefault(g => g.name == name);
        }

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value || destroyed) return;
            bool before = activeInHierarchy;
            activeSelfFlag = value;
            if (before != activeInHierarchy) PropagateActive(!before, true);
        }

        internal void PropagateActive(bool nowActive, bool root)
        {
            if (!root && !activeSelfFlag || destroyed) return;
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    if (nowActive) { mb.EnsureAwake(); if (mb.enabledSelf) mb.Message("OnEnable"); }
                    else { if (mb.enabledSelf && mb.awoken) mb.Message("OnDisable"); mb.StopAllCoroutines(); }
                }
            foreach (var child in transform.children.ToArray()) child.gameObject.PropagateActive(nowActive, false);
        }

        internal void Attach(Component c) { c.go = this; components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// RequireComponent and DisallowMultipleComponent attributes are not read here, so no
        /// required components are added and duplicates are always allowed, whereas Unity honours
        /// both attributes.
        /// </summary>
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                var nt = (Transform)Activator.CreateInstance(type, true);
                nt.go = this;
                transform.MoveInto(nt);
                live.Remove(transform); transform.destroyed = true;
                components[0] = nt;
                return nt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) { mb.EnsureAwake(); if (mb.enabledSelf && !mb.destroyed && mb.gameObject.activeInHierarchy) mb.Message("OnEnable"); }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Ancestors(includeInactive).SelectMany(g => g.GetComponents<T>()).FirstOrDefault();
        
        IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.children.ToArray())
                foreach (var g in child.gameObject.Descendants(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool found = false;
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed) found |= mb.Message(methodName, value);
            if (!found && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        internal void MoveToScene(Scene s) => transform.ForSubtree(g => g.sceneRef = s);

        internal GameObject CloneTree(Dictionary<Object, Object> map, Transform parent)
        {
            var copy = new GameObject(name) { tagName = tagName, layer = layer, activeSelfFlag = activeSelfFlag, hideFlags = hideFlags };
            map[this] = copy;
            var t = transform; var ct = (Transform)copy.AddComponent(t.GetType());
            map[t] = ct;
            ct.localPosition = t.localPosition; ct.localRotation = t.localRotation; ct.localScale = t.localScale;
            if (parent != null) ct.SetParent(parent, false);
            foreach (var c in components.Skip(1))
            {
                if (c.destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in t.children) child.gameObject.CloneTree(map, ct);
            return copy;
        }

        // Awake/OnEnable of a fresh copy, after all its fields are filled in.
        internal void Activate(Dictionary<Object, Object> map)
        {
            if (!activeInHierarchy) return;
            var all = transform.Subtree().Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
            foreach (var mb in all) if (!mb.destroyed && mb.gameObject.activeInHierarchy) { mb.EnsureAwake(); if (mb.enabledSelf && !mb.destroyed && mb.gameObject.activeInHierarchy) mb.Message("OnEnable"); }
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            bool active = activeInHierarchy;
            foreach (var c in components.ToArray().Reverse())
                if (c is MonoBehaviour mb && active && mb.enabledSelf && mb.awoken) mb.Message("OnDisable");
            transform.Detach();
            foreach (var c in components.ToArray().Reverse()) c.Kill();
            live.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }
        public bool CompareTag(string t) => go.CompareTag(t);
        internal override bool ActiveForFind => go != null && go.activeInHierarchy;

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => go.GetComponents(results);
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => go.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => go.SendMessage(methodName, value, options);

        internal void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject; Unity refuses to destroy
            // a Transform component and logs an error instead.
            if (this is Transform) { go.DestroyNow(); return; }
            if (this is MonoBehaviour mb && mb.enabledSelf && mb.awoken && go.activeInHierarchy) mb.Message("OnDisable");
            Kill();
        }

        internal void Kill()
        {
            if (destroyed) return;
            if (this is MonoBehaviour mb) { mb.StopAllCoroutines(); if (mb.awoken) mb.Message("OnDestroy"); EngineHost.orderDirty = true; }
            live.Remove(this);
            destroyed = true;
            if (!(this is Transform)) go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledSelf = true;
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (this is MonoBehaviour mb && !destroyed && go != null && go.activeInHierarchy && mb.awoken) mb.Message(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledSelf && go != null && go.activeInHierarchy && (!(this is MonoBehaviour mb) || mb.awoken);
    }
}
