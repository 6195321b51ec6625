// Stand-in for the Unity engine, which cannot be had here: only the objects, components and
// messages (Awake, OnDestroy) that the mod, the example and the tests use. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // Carried from the player to the grave; nothing here reads a coordinate.
    public struct Vector3
    {
    }

    public struct Quaternion
    {
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public class Object
    {
        // What Instantiate made and Destroy has not yet removed: the scene, as far as it is asked.
        private static readonly List<GameObject> made = new List<GameObject>();

        // A new object with fresh copies of the original's components, each woken with Awake.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject();
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (Component component in original.components)
            {
                copy.AddComponent(component.GetType());
            }
            made.Add(copy);
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return made.Select(o => o.GetComponent<T>()).Where(c => c != null).ToArray();
        }

        // Runs OnDestroy on the component, or on each component of the object, as the engine does.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                made.Remove(gameObject);
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
                return;
            }
            var destroyed = (Component)obj;
            destroyed.gameObject.components.Remove(destroyed);
            SendMessage(destroyed, "OnDestroy");
        }

        // The engine calls its messages whatever their access.
        internal static void SendMessage(Component component, string name)
        {
            component.GetType()
                .GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(System.Type type)
        {
            var component = (Component)System.Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
    }
}
