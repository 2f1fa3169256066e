// Stand-in for the Unity engine: Application, Screen, Cursor, Debug, LayerMask, Resources, JsonUtility, QualitySettings,
// SceneManagement, Events (UnityEvent/UnityAction) and EventSystems.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static class Application
    {
        static string root = Path.Combine(Directory.GetCurrentDirectory(), "run");
        internal static void SetRoot(string folder) => root = Path.GetFullPath(folder);
        /// <summary>
        /// persistentDataPath is a fixed folder under the run root set by SetRoot in this stub,
        /// whereas Unity gives a per-platform folder named for the company and product.
        /// </summary>
        public static string persistentDataPath => Path.Combine(root, "persistent");
        /// <summary>
        /// isFocused is always true in this stub; Unity reports false while the player window has
        /// lost focus.
        /// </summary>
        public static bool isFocused => true;
        /// <summary>
        /// The URL is only recorded in EngineHost.OpenedUrls; Unity hands it to the system's
        /// default handler, such as a browser.
        /// </summary>
        public static void OpenURL(string url) => EngineHost.OpenedUrls.Add(url);
    }

    public static class Screen
    {
        /// <summary>
        /// width and height are plain settable values in this stub; in Unity they are read-only,
        /// follow the actual window and change through Screen.SetResolution.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Debug
    {
        static void Write(string kind, object message, Object context = null) =>
            Console.WriteLine("[" + kind + "] " + (message ?? "Null") + (context is null ? "" : " (" + context.name + ")"));
        public static void Log(object message) => Write("Log", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);
        public static void LogException(Exception exception, Object context) => Write("Exception", exception, context);
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Fixed at Linear in this stub; Unity returns the color space chosen in the project
        /// settings.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public struct LayerMask
    {
        static readonly string[] names = new string[32];
        static LayerMask()
        {
            string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
            Array.Copy(builtIn, names, builtIn.Length);
        }
        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int v) => new LayerMask { mask = v };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        // The host game names its layers (the engine reads them from the project settings).
        public static void SetLayerName(int layer, string name) => names[layer] = name;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll(typeof(T), true).Cast<T>().ToArray();
    }

    // Unity's JSON form: public and [SerializeField] fields; engine objects appear as {"instanceID":n}.
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj);
            return sb.ToString();
        }

        static void WriteObject(StringBuilder sb, object obj)
        {
            sb.Append('{');
            bool first = true;
            for (var t = obj.GetType(); t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) || !Serializable(f.FieldType)) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, f.Name);
                    sb.Append(':');
                    WriteValue(sb, f.GetValue(obj), f.FieldType);
                }
            sb.Append('}');
        }

        internal static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return (t.IsDefined(typeof(SerializableAttribute)) || t.Namespace == "UnityEngine" && t.IsValueType) && !t.IsGenericType && !typeof(Delegate).IsAssignableFrom(t);
        }

        static void WriteValue(StringBuilder sb, object v, Type t)
        {
            if (typeof(Object).IsAssignableFrom(t)) { sb.Append("{\"instanceID\":").Append(v is Object o && o ? o.GetInstanceID() : 0).Append('}'); return; }
            if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float)) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(char)) { sb.Append((int)(char)v); return; }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (t.IsArray || t.IsGenericType)
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                sb.Append('[');
                int i = 0;
                if (v != null) foreach (var e in (IEnumerable)v) { if (i++ > 0) sb.Append(','); WriteValue(sb, e, et); }
                sb.Append(']');
                return;
            }
            if (v == null) { var ctor = t.GetConstructor(Type.EmptyTypes); if (ctor == null) { sb.Append("{}"); return; } v = ctor.Invoke(null); }
            WriteObject(sb, v);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            sb.Append('"');
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int id;
        public int handle => id;
        public string name => SceneManager.Info(id)?.name;
        public int buildIndex => SceneManager.Info(id)?.buildIndex ?? -1;
        public bool IsValid() => SceneManager.Info(id) != null;
        /// <summary>
        /// isLoaded is the same as IsValid in this stub; in Unity a valid scene can still be
        /// loading and report false.
        /// </summary>
        public bool isLoaded => IsValid();
        public bool Equals(Scene other) => id == other.id;
        public override bool Equals(object obj) => obj is Scene s && s.id == id;
        public override int GetHashCode() => id;
        public static bool operator ==(Scene a, Scene b) => a.id == b.id;
        public static bool operator !=(Scene a, Scene b) => a.id != b.id;
    }

    public static class SceneManager
    {
        internal class SceneInfo { public string name; public int buildIndex; }
        static readonly Dictionary<int, SceneInfo> scenes = new Dictionary<int, SceneInfo>();
        static int nextId = 1, activeId;
        internal static Scene dontDestroyScene;

        static SceneManager() => Reset();
        internal static void Reset()
        {
            scenes.Clear();
            dontDestroyScene = New("DontDestroyOnLoad", -1);
            activeId = New("Main", 0).id;
        }
        static Scene New(string name, int buildIndex)
        {
            var s = new Scene { id = nextId++ };
            scenes[s.id] = new SceneInfo { name = name, buildIndex = buildIndex };
            return s;
        }
        internal static SceneInfo Info(int id) => scenes.TryGetValue(id, out var i) ? i : null;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene { id = activeId };
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            if (!scene.IsValid()) throw new ArgumentException("Scene is invalid");
            go.MoveToScene(scene);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable] public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        // Listeners set up in the editor; events built in code have none.
        public int GetPersistentEventCount() => 0;
        public void Invoke() { foreach (var d in listeners.ToArray()) d(); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        public virtual void Process() { }
    }

    // Holds the selection and pumps its enabled input modules each frame.
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        protected override void OnEnable() { current = this; }
        protected override void OnDisable() { if (current == this) current = null; }
        protected virtual void Update()
        {
            if (current != this) return;
            // Every enabled input module is processed each frame here, whereas Unity's EventSystem
            // picks one current input module and calls Process on that one alone.
            foreach (var m in GetComponents<BaseInputModule>())
                if (m.isActiveAndEnabled) m.Process();
        }
    }

    public class BaseEventData { public BaseEventData(EventSystem eventSystem) { } }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
    }
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
}
