// Stands in for the Unity engine (not on these machines): objects, components and transforms.
// Instantiate clones a prefab as Unity does: new component instances through their constructors, the
// serialized fields (public or [SerializeField]) copied, and references to the prefab's own objects
// pointed at the clone's. A destroyed object compares equal to null and is false as a bool.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        internal virtual bool IsDestroyed => destroyed;

        private static bool IsAlive(Object o) => o is not null && !o.IsDestroyed;

        public static bool operator ==(Object a, Object b) =>
            IsAlive(a) && IsAlive(b) ? ReferenceEquals(a, b) : !IsAlive(a) && !IsAlive(b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => IsAlive(o);

        /// <summary>
        /// This compares references only, so a destroyed object's Equals(null) is false here, while
        /// Unity's Equals treats a destroyed object as equal to null, as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object =>
            (T)Serialization.Clone(original, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Serialization.Clone(original, position, rotation);

        /// <summary>Destroys the object at the end of the frame, or <paramref name="t"/> seconds later.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj is not null)
                FrameLoop.destroying.Add((obj, Time.time + t));
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool live;
        internal bool active = true;

        public string name;
        public int layer;

        public Transform transform { get; }

        public GameObject(string name) : this(name, true) { }

        private GameObject(string name, bool live)
        {
            this.name = name;
            this.live = live;
            transform = AddComponent<Transform>();
            if (live)
                FrameLoop.objects.Add(this);
        }

        /// <summary>Stands in for a prefab asset: an object that never comes alive, only its clones do.</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name, false);

        internal static GameObject CreateClone(GameObject original) =>
            new GameObject(original.name, true) { layer = original.layer, active = original.active };

        public bool activeSelf => active;

        /// <summary>
        /// Only the flag changes, coroutines stop and Awake runs; no OnEnable or OnDisable is sent,
        /// though Unity sends them when an object is activated or deactivated.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value)
                return;
            active = value;
            if (!value)
                FrameLoop.StopCoroutines(this);
            else
                Wake();
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            Serialization.Fill(component);
            // Reset is sent on every AddComponent in this stub, at runtime too, while Unity calls
            // Reset only in the editor.
            FrameLoop.Send(component, "Reset");
            Wake();
            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (live && component is Collider2D collider)
                Physics2D.colliders.Add(collider);
            if (live && component is Rigidbody2D body)
                Physics2D.bodies.Add(body);
        }

        /// <summary>Awake for each component that comes alive, then Start before its first Update.</summary>
        internal void Wake()
        {
            if (!live || !active || destroyed)
                return;
            foreach (Component component in components.ToArray())
            {
                if (component.awake)
                    continue;
                component.awake = true;
                FrameLoop.Send(component, "Awake");
                FrameLoop.starting.Add(component);
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
                if (component is T found)
                    return found;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component is not null;
        }
    }

    public class Component : Object
    {
        internal bool awake;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        internal override bool IsDestroyed => destroyed || gameObject.destroyed;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool _enabled = true;

        /// <summary>
        /// The setter only stores the flag and sends no OnEnable or OnDisable, which Unity sends
        /// each time enabled changes.
        /// </summary>
        public bool enabled { get => _enabled; set => _enabled = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (gameObject.active)
                return FrameLoop.StartCoroutine(this, routine);
            Debug.LogError($"Coroutine couldn't be started because the game object '{gameObject.name}' is inactive!");
            return null;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
                routine.stopped = true;
        }
    }

    /// <summary>A transform with no parent: its local values are its world values.</summary>
    public class Transform : Component
    {
        [SerializeField] private Vector3 _position;
        [SerializeField] private Quaternion _rotation = Quaternion.Euler(0, 0, 0);
        [SerializeField] private Vector3 _localScale = new Vector3(1, 1, 1);

        public Vector3 position { get => _position; set => _position = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Quaternion rotation { get => _rotation; set => _rotation = value; }
        public Quaternion localRotation { get => _rotation; set => _rotation = value; }
        public Vector3 eulerAngles { get => _rotation.eulerAngles; set => _rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 localEulerAngles { get => eulerAngles; set => eulerAngles = value; }
        public Vector3 up => _rotation * Vector3.up;
    }

    /// <summary>What Unity's serializer does for these objects: fill in and copy the serialized fields.</summary>
    internal static class Serialization
    {
        private static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (; type != null && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                        yield return field;
        }

        private static bool IsSerializableClass(Type type) =>
            type.IsClass && type.IsSerializable && type != typeof(string) && !typeof(Delegate).IsAssignableFrom(type);

        /// <summary>Serialized arrays and [Serializable] classes are never null once Unity has loaded them.</summary>
        internal static void Fill(object target)
        {
            foreach (FieldInfo field in SerializedFields(target.GetType()))
            {
                object value = field.GetValue(target);
                if (value == null && field.FieldType.IsArray)
                    field.SetValue(target, Array.CreateInstance(field.FieldType.GetElementType(), 0));
                else if (IsSerializableClass(field.FieldType) && !typeof(Object).IsAssignableFrom(field.FieldType))
                {
                    value ??= Activator.CreateInstance(field.FieldType, true);
                    field.SetValue(target, value);
                    Fill(value);
                }
            }
        }

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            GameObject clone = GameObject.CreateClone(source);
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [source] = clone, [source.transform] = clone.transform };
            foreach (Component component in source.components)
            {
                if (component is Transform)
                    continue;
                Component copy = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(copy);
                map[component] = copy;
            }
            foreach (var pair in map)
                if (pair.Key is Component from)
                    foreach (FieldInfo field in SerializedFields(from.GetType()))
                        field.SetValue(pair.Value, Copy(field.GetValue(from), map));
            if (position.HasValue)
            {
                clone.transform.position = position.Value;
                clone.transform.rotation = rotation.Value;
            }
            clone.Wake();
            return (Object)map[original];
        }

        private static object Copy(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out object mapped) ? mapped : o;
                case Array array:
                    Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                        copy.SetValue(Copy(array.GetValue(i), map), i);
                    return copy;
            }
            if (!IsSerializableClass(value.GetType()))
                return value;
            object clone = Activator.CreateInstance(value.GetType(), true);
            foreach (FieldInfo field in SerializedFields(value.GetType()))
                field.SetValue(clone, Copy(field.GetValue(value), map));
            return clone;
        }
    }
}
