// Stand-in for the Unity engine (not Unity itself): Object, GameObject, Transform, Component,
// MonoBehaviour and coroutines, with only the members that the add-on's scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// A GameObject leaves the scene with its children, components and coroutines; any other
        /// object (an AudioClip) is dropped. From then on it compares equal to null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once here, so the object compares equal to null straight
            // after the call. Unity's Destroy waits until after the current Update loop.
            if (obj is GameObject go)
            {
                EngineLoop.Detach(go);
                go.DestroyTree();
            }
            else if (obj is Component component)
            {
                // Here a Transform is removed like any other component. Unity refuses to destroy a
                // Transform and logs an error, pointing to destroying the GameObject instead.
                component.gameObject.components.Remove(component);
                EngineLoop.StopCoroutines(component);
                component.destroyed = true;
            }
            else if (!(obj is null))
            {
                obj.destroyed = true;
            }
        }

        /// <summary>
        /// Copies the object with its children and components. Serialized fields are copied, and
        /// references into the copied hierarchy point at the copies. The copy joins the scene.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject copy = original.CloneTree(null, copies);
            copy.name = original.name + "(Clone)";
            // Only the position is applied and the rotation argument is ignored. Unity gives the
            // copy that rotation as well.
            copy.transform.position = position;
            foreach (var pair in copies)
            {
                if (pair.Key is Component source && !(source is Transform))
                {
                    foreach (FieldInfo field in SerializedFields(source.GetType()))
                    {
                        object value = field.GetValue(source);
                        if (value is Object reference && copies.TryGetValue(reference, out Object mapped))
                        {
                            value = mapped;
                        }
                        // Values are set as they are, so a reference-type value that is not a
                        // mapped Object, such as a serialized List or array, is shared by the
                        // original and the copy. Unity's serializer gives the copy its own.
                        field.SetValue(pair.Value, value);
                    }
                }
            }
            EngineLoop.roots.Add(copy);
            foreach (var component in copies.Values.OfType<MonoBehaviour>())
            {
                EngineLoop.Call(component, "Awake");
            }
            return copy;
        }

        /// <summary>
        /// Public and [SerializeField] instance fields, as Unity's serializer sees them.
        /// </summary>
        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (; type != typeof(MonoBehaviour) && type != typeof(Component) && type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsInitOnly && !field.IsNotSerialized)
                    {
                        yield return field;
                    }
                }
            }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o && this == o;
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; }

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            if (inScene)
            {
                EngineLoop.roots.Add(this);
            }
        }

        /// <summary>
        /// Adds the [RequireComponent] types first, gives null serialized List fields an empty list
        /// as Unity's serializer does, and calls Awake when the object is in the scene.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponents(required.m_Type0).FirstOrDefault() == null)
                {
                    AddComponent(required.m_Type0);
                }
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            foreach (FieldInfo field in SerializedFields(type))
            {
                if (field.GetValue(component) == null && field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    field.SetValue(component, Activator.CreateInstance(field.FieldType));
                }
            }
            components.Add(component);
            if (component is MonoBehaviour behaviour && EngineLoop.InScene(this))
            {
                EngineLoop.Call(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return GetComponents(typeof(T)).Cast<T>().FirstOrDefault();
        }

        /// <summary>
        /// Searches this object first, then its children depth first.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            if (found != null)
            {
                return found;
            }
            foreach (Transform child in transform.children)
            {
                found = child.gameObject.GetComponentInChildren<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        IEnumerable<Component> GetComponents(Type type)
        {
            return components.Where(c => type.IsInstanceOfType(c));
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in transform.children.ToList())
            {
                foreach (GameObject go in child.gameObject.SelfAndDescendants())
                {
                    yield return go;
                }
            }
        }

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name, false);
            copy.transform.position = transform.position;
            if (parent != null)
            {
                copy.transform.SetParent(parent);
            }
            copies[this] = copy;
            copies[transform] = copy.transform;
            foreach (Component component in components)
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.gameObject = copy;
                copy.components.Add(clone);
                copies[component] = clone;
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.CloneTree(copy.transform, copies);
            }
            return copy;
        }

        internal void DestroyTree()
        {
            foreach (GameObject go in SelfAndDescendants())
            {
                go.destroyed = true;
                go.transform.destroyed = true;
                foreach (Component component in go.components)
                {
                    component.destroyed = true;
                    EngineLoop.StopCoroutines(component);
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }

        public Transform parent { get; internal set; }

        /// <summary>
        /// A child goes wherever its root is: in the scene, or in a prefab. Null makes it a root of
        /// the scene.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            EngineLoop.Detach(gameObject);
            parent = newParent;
            if (newParent != null)
            {
                newParent.children.Add(this);
            }
            else
            {
                EngineLoop.roots.Add(gameObject);
            }
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>
        /// Runs the routine at once up to its first yield; the frame loop resumes it from then on.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutine.Step();
            if (!coroutine.done)
            {
                EngineLoop.coroutines.Add(coroutine);
            }
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        internal float wakeTime;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        /// <summary>
        /// An exception ends this coroutine alone and is logged, as in Unity.
        /// </summary>
        internal void Step()
        {
            try
            {
                done = !routine.MoveNext();
                wakeTime = routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogException(e);
            }
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
