// Stand-in for the Unity engine (UnityEngine), which cannot be had
// here: a GameObject/Transform tree with components, Instantiate and Destroy, asset bundles read
// from a plain list of asset names, coroutines, and Frame.End for the host to end a frame. Only what
// the plugin, the example and the tests use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public int GetInstanceID() => id;

        private static bool IsGone(Object o) => ReferenceEquals(o, null) || o.destroyed;

        /// <summary>As in the engine, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b) => IsGone(a) || IsGone(b) ? IsGone(a) && IsGone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;

        /// <summary>
        /// Clones a GameObject with its children and components, or any other object. Serializable
        /// data is copied as the engine does: public fields, with [Serializable] classes, arrays and
        /// lists copied anew and references into the cloned tree pointed at the clones.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent = null, bool worldPositionStays = false) where T : Object
        {
            var clones = new Dictionary<Object, Object>();
            if (original is GameObject source)
            {
                GameObject root = CloneTree(source, clones);
                root.name = source.name + "(Clone)";
                root.transform.SetParent(parent, worldPositionStays);
                foreach (KeyValuePair<Object, Object> pair in clones)
                    CopyFields(pair.Key, pair.Value, typeof(Component), clones);
                return (T)(Object)root;
            }

            // Any object other than a GameObject, a component included, is built alone here with
            // only its fields copied. Unity's Instantiate of a component clones that component's
            // whole GameObject and returns the matching component of the clone.
            var copy = (T)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, typeof(Object), clones);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> clones)
        {
            var clone = new GameObject(source.name);
            clone.SetActive(source.activeSelf);
            clones[source] = clone;
            clones[source.transform] = clone.transform;
            foreach (Component component in source.components.Skip(1))
                clones[component] = clone.Attach((Component)Activator.CreateInstance(component.GetType(), true));
            foreach (Transform child in source.transform.children)
                CloneTree(child.gameObject, clones).transform.SetParent(clone.transform, false);
            return clone;
        }

        private static void CopyFields(object from, object to, Type stopAt, Dictionary<Object, Object> clones)
        {
            for (Type type = from.GetType(); type != stopAt && type != typeof(object); type = type.BaseType)
            {
                // Only public fields are copied. Unity also copies private fields marked
                // SerializeField, so in a clone made here those fields keep their defaults.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsInitOnly && IsSerializable(field.FieldType))
                        field.SetValue(to, CopyValue(field.GetValue(from), clones));
                }
            }
        }

        private static bool IsSerializable(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || type.IsArray ||
                type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) || type.IsDefined(typeof(SerializableAttribute), false);
        }

        private static object CopyValue(object value, Dictionary<Object, Object> clones)
        {
            if (value == null || value is string || value.GetType().IsValueType) return value;
            if (value is Object unityObject) return clones.TryGetValue(unityObject, out Object clone) ? clone : unityObject;
            if (value is Array array)
            {
                var arrayCopy = (Array)array.Clone();
                for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), clones), i);
                return arrayCopy;
            }
            if (value is IList list)
            {
                var listCopy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) listCopy.Add(CopyValue(item, clones));
                return listCopy;
            }
            object copy = Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, copy, typeof(object), clones);
            return copy;
        }

        /// <summary>
        /// Destruction is immediate here. Unity's Destroy waits until the current frame ends, so in
        /// Unity the object still compares non-null until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        /// <summary>Runs OnDestroy of the object's behaviours, children first, and takes it out of the tree.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                gameObject.Kill();
            }
            // A destroyed component only gets this mark and stays in its GameObject's list, so
            // GetComponent still returns it, comparing equal to null. Unity removes the component
            // from its GameObject.
            obj.destroyed = true;
        }

        /// <summary>Components of the type on active objects in the scene; prefabs sit under inactive containers.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.live.Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            live.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here. Unity also runs OnEnable or OnDisable of the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) MonoBehaviour.live.Add(behaviour);
            return component;
        }

        /// <summary>Builds the component and runs its Awake.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Attach((Component)Activator.CreateInstance(typeof(T), true));
            // Awake runs at once here, even when the object or a parent is inactive. Unity holds
            // Awake until the object is active in the hierarchy, and it also runs OnEnable.
            MonoBehaviour.SendMessage(component, "Awake");
            return component;
        }

        internal void Kill()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (Component component in components)
            {
                if (component is MonoBehaviour behaviour)
                {
                    MonoBehaviour.SendMessage(behaviour, "OnDestroy");
                    MonoBehaviour.live.Remove(behaviour);
                }
                component.destroyed = true;
            }
            live.Remove(this);
            destroyed = true;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (Transform child in gameObject.transform.children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too. Unity's GetComponentInParent without
            // includeInactive passes over components on inactive objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        public Vector3 localEulerAngles => localRotation.eulerAngles;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>The stand-in keeps local values whatever worldPositionStays says.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>Finds a child by name, or a descendant by a path such as "a/b".</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.Find(child => child.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == other) return true;
            }
            return false;
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> waitingForEndOfFrame = new List<(MonoBehaviour, IEnumerator)>();

        /// <summary>Runs the coroutine up to its first yield; it goes on when the frame ends.</summary>
        public void StartCoroutine(IEnumerator routine) => Resume(this, routine);

        internal static void Resume(MonoBehaviour owner, IEnumerator routine)
        {
            // Whatever the routine yields, null included, it goes on at the next Frame.End. In
            // Unity only WaitForEndOfFrame resumes there, and null resumes after the next frame's
            // Update. StartCoroutine here also returns nothing that could stop the routine, unlike
            // Unity's.
            if (owner != null && routine.MoveNext()) waitingForEndOfFrame.Add((owner, routine));
        }

        internal static void SendMessage(object target, string method)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found == null) continue;
                // An exception from Awake, LateUpdate or OnDestroy reaches the caller unwrapped
                // here, whereas Unity logs such an exception and goes on.
                found.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    /// <summary>What the host calls where the engine would end a frame.</summary>
    public static class Frame
    {
        /// <summary>Runs LateUpdate of the live behaviours, then resumes the coroutines waiting for the end of the frame.</summary>
        public static void End()
        {
            foreach (MonoBehaviour behaviour in MonoBehaviour.live.ToArray())
            {
                if (behaviour != null && behaviour.gameObject.activeInHierarchy) MonoBehaviour.SendMessage(behaviour, "LateUpdate");
            }
            var waiting = MonoBehaviour.waitingForEndOfFrame.ToArray();
            MonoBehaviour.waitingForEndOfFrame.Clear();
            foreach ((MonoBehaviour owner, IEnumerator routine) in waiting) MonoBehaviour.Resume(owner, routine);
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class Sprite : Object
    {
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
    }

    public sealed class Collider : Component
    {
        public bool enabled = true;
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public bool detectCollisions = true;
    }

    public enum HumanBodyBones
    {
        Spine,
        Chest,
        UpperChest
    }

    /// <summary>The stand-in has no avatars: no animator is human and none has bones.</summary>
    public sealed class Animator : Component
    {
        public bool isHuman => false;

        public Transform GetBoneTransform(HumanBodyBones bone) => null;
    }

    /// <summary>
    /// Reads the placeholder bundle: one asset name a line. A model is an empty object with one
    /// enabled renderer, an icon a blank sprite; each name gives the same asset every time.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private HashSet<string> assetNames;
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        private bool unloaded;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            return new AssetBundle { assetNames = new HashSet<string>(File.ReadAllLines(path).Select(line => line.Trim())) };
        }

        public T LoadAsset<T>(string assetName) where T : Object
        {
            if (unloaded || !assetNames.Contains(assetName)) return null;
            string key = typeof(T).Name + "/" + assetName;
            if (!loaded.TryGetValue(key, out Object asset))
            {
                if (typeof(T) == typeof(GameObject))
                {
                    var model = new GameObject(assetName);
                    model.AddComponent<Renderer>();
                    asset = model;
                }
                else
                {
                    asset = (T)Activator.CreateInstance(typeof(T), true);
                    asset.name = assetName;
                }
                loaded[key] = asset;
            }
            return asset as T;
        }

        /// <summary>Unload(false) keeps the assets already loaded; the bundle gives no more.</summary>
        public void Unload(bool unloadAllLoadedObjects) => unloaded = true;
    }

    [Serializable]
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator *(Vector3 v, float d) => new Vector3(v.x * d, v.y * d, v.z * d);

        /// <summary>
        /// Each part prints in full here, such as (0.5, 1, 2), whereas Unity rounds each part to a
        /// fixed number of decimals.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", x, y, z);
    }

    /// <summary>The stand-in keeps a rotation as its Euler angles, in degrees.</summary>
    [Serializable]
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion identity => default;

        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    /// <summary>The engine's log, on the console as the loader shows it.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
    }
}
