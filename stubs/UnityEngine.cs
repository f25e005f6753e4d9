// Stand-in for the Unity engine, which is not here: a plain scene of game objects and components
// with Unity's lifecycle, run frame by frame by a host (EngineHost), and the few engine services
// that the game calls. No rendering, physics or assets beyond files under Resources/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        /// <summary>
        /// A component passed here is left as it is, and a game object goes at once; Unity destroys
        /// either one after the current frame's updates.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyTree();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return GameObject.all.Where(go => go.activeInHierarchy).SelectMany(go => go.components).OfType<T>().FirstOrDefault();
        }

        /// <summary>Copies the object with its children and components; references inside the copy point at the copies.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = original.CopyTree(map);
            foreach (var component in map.Values.OfType<Component>())
            {
                for (var type = component.GetType(); type.Namespace != typeof(Object).Namespace; type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        field.SetValue(component, Remap(field.GetValue(component), map));
                }
            }
            return copy;
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map.TryGetValue(value, out var copy)) return copy;
            if (value is Delegate call && call.Target != null && map.TryGetValue(call.Target, out var target))
                return Delegate.CreateDelegate(call.GetType(), target, call.Method);
            if (value is IList list && value.GetType().IsGenericType)
            {
                var newList = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) newList.Add(Remap(item, map));
                return newList;
            }
            return value;
        }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private readonly List<GameObject> _children = new List<GameObject>();
        private GameObject _parent;

        /// <summary>
        /// Parenting here is the parent property; Unity keeps it on the transform, which this
        /// GameObject lacks.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
        }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (_parent == null || _parent.activeInHierarchy);

        public IReadOnlyList<GameObject> children => _children;

        public GameObject parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                value?._children.Add(this);
                Refresh();
            }
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            Refresh();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.Refresh();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = (includeInactive || activeInHierarchy ? components.OfType<T>() : Enumerable.Empty<T>()).ToList();
            foreach (var child in _children) found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        /// <summary>Calls the method of that name on each component of this object.</summary>
        public void SendMessage(string methodName)
        {
            // A message that no component takes is ignored here; Unity by default logs an error
            // for it.
            foreach (var component in components.ToArray()) component.Send(methodName);
        }

        // Delivers Awake, OnEnable and OnDisable to this object and its children, as their activity now asks.
        internal void Refresh()
        {
            foreach (var component in components.ToArray()) component.Refresh();
            foreach (var child in _children.ToArray()) child.Refresh();
        }

        internal GameObject CopyTree(Dictionary<object, object> map)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            map[this] = copy;
            foreach (var component in components)
            {
                var componentCopy = component.Copy();
                componentCopy.gameObject = copy;
                copy.components.Add(componentCopy);
                map[component] = componentCopy;
            }
            foreach (var child in _children)
            {
                var childCopy = child.CopyTree(map);
                childCopy._parent = copy;
                copy._children.Add(childCopy);
            }
            return copy;
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var child in _children.ToArray()) child.DestroyTree();
            foreach (var component in components.ToArray()) component.DestroyComponent();
            destroyed = true;
            _parent?._children.Remove(this);
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        private bool _awoken, _live;
        internal bool started;

        internal virtual bool isEnabled => true;

        internal bool isLive => _live;

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal void Refresh()
        {
            if (destroyed) return;
            if (gameObject.activeInHierarchy && !_awoken)
            {
                _awoken = true;
                Send("Awake");
            }
            bool live = gameObject.activeInHierarchy && isEnabled;
            if (live != _live)
            {
                _live = live;
                Send(live ? "OnEnable" : "OnDisable");
            }
        }

        internal Component Copy()
        {
            var copy = (Component)MemberwiseClone();
            copy._awoken = copy._live = copy.started = false;
            return copy;
        }

        internal void DestroyComponent()
        {
            if (_live)
            {
                _live = false;
                Send("OnDisable");
            }
            if (_awoken) Send("OnDestroy");
            destroyed = true;
            gameObject.components.Remove(this);
            EngineHost.invokes.RemoveAll(call => call.target == this);
        }

        // Calls a method by name, private ones too, as Unity calls its messages; an exception is logged.
        internal void Send(string methodName)
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(methodName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
                return;
            }
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                if (gameObject != null) Refresh();
            }
        }

        internal override bool isEnabled => _enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// This waits on the wall clock, and the call runs only after some later frame's updates;
        /// Unity counts scaled game time.
        /// </summary>
        public void Invoke(string methodName, float time)
        {
            EngineHost.invokes.Add((this, methodName, DateTime.Now.AddSeconds(time)));
        }
    }

    /// <summary>The host's entry: it runs the frames and presses the keys.</summary>
    public static class EngineHost
    {
        internal static readonly List<(Component target, string method, DateTime due)> invokes = new List<(Component, string, DateTime)>();
        private static KeyCode _pressedKey;

        /// <summary>Start before the first Update, Update of each live behaviour, then the Invoke calls that are due.</summary>
        public static void RunFrame()
        {
            Input.keyUp = _pressedKey;
            _pressedKey = KeyCode.None;
            foreach (var component in GameObject.all.ToArray().SelectMany(go => go.components.ToArray()))
            {
                if (!component.isLive) continue;
                if (!component.started)
                {
                    component.started = true;
                    component.Send("Start");
                }
                component.Send("Update");
            }
            foreach (var call in invokes.Where(call => call.due <= DateTime.Now).ToList())
            {
                invokes.Remove(call);
                call.target.Send(call.method);
            }
            Input.keyUp = KeyCode.None;
        }

        /// <summary>The key is up in the next frame only.</summary>
        public static void PressKey(KeyCode key)
        {
            _pressedKey = key;
        }

        /// <summary>Destroys every object of the scene, as loading another scene does.</summary>
        public static void UnloadScene()
        {
            foreach (var go in GameObject.all.Where(go => go.parent == null).ToList()) go.DestroyTree();
        }
    }

    public enum KeyCode
    {
        None,
        Escape
    }

    public static class Input
    {
        internal static KeyCode keyUp;

        public static bool GetKeyUp(KeyCode key) => key != KeyCode.None && key == keyUp;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);

        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);

        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }

    /// <summary>Kept in a file in the program's folder, so that they last from one run to the next.</summary>
    public static class PlayerPrefs
    {
        private static readonly string _path = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json");

        private static readonly Dictionary<string, string> _prefs = File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path))
            : new Dictionary<string, string>();

        public static string GetString(string key) => GetString(key, string.Empty);

        public static string GetString(string key, string defaultValue) => _prefs.TryGetValue(key, out var value) ? value : defaultValue;

        public static void SetString(string key, string value)
        {
            _prefs[key] = value;
            Save();
        }

        public static void DeleteKey(string key)
        {
            _prefs.Remove(key);
            Save();
        }

        public static void DeleteAll()
        {
            _prefs.Clear();
            Save();
        }

        /// <summary>
        /// Every change is written to the file at once; Unity writes its prefs on quit or on
        /// PlayerPrefs.Save.
        /// </summary>
        private static void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(_prefs));
    }

    public static class Application
    {
        public static event Action quitting;

        /// <summary>
        /// This only raises quitting, and the program keeps running; Unity's Quit also closes the
        /// application.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }

    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    /// <summary>Loads from Resources/ in the program's folder: text files as TextAsset, images as Texture2D.</summary>
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
            var name = Path.GetFileName(path);
            if (!Directory.Exists(folder)) return null;
            foreach (var file in Directory.GetFiles(folder, name + ".*"))
            {
                bool isImage = Path.GetExtension(file) is ".png" or ".jpg";
                // The texture holds only its name, with no image data, unlike a texture Unity
                // loads.
                if (typeof(T) == typeof(Texture2D) && isImage) return new Texture2D { name = name } as T;
                if (typeof(T) == typeof(TextAsset) && !isImage) return new TextAsset { name = name, text = File.ReadAllText(file) } as T;
            }
            return null;
        }
    }

    /// <summary>There is no Android runtime here: a static call prints the Java call that it would make.</summary>
    public class AndroidJavaClass
    {
        private readonly string _className;

        public AndroidJavaClass(string className)
        {
            _className = className;
        }

        /// <summary>
        /// This prints the call instead of calling into Java as Unity does.
        /// </summary>
        public void CallStatic(string methodName, params object[] args)
        {
            var arguments = args.Select(arg => arg is string text ? "\"" + text + "\"" : arg is bool flag ? (flag ? "true" : "false") : Convert.ToString(arg));
            Console.WriteLine("AndroidJavaClass: " + _className + "." + methodName + "(" + string.Join(", ", arguments) + ")");
        }
    }
}
