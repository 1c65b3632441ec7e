/*
 * Stand-in for the game engine (UnityEngine), written from what src/ and the host's example call:
 * objects with a name, GameObjects holding components, Awake run when a component is added or its
 * GameObject instantiated, OnDestroy run on Destroy, and the two Mathf helpers the plug-in uses.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>Clones a GameObject and each of its components as "name(Clone)", then runs their Awake.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            GameObject copy = new GameObject(original.name + "(Clone)");
            foreach (Component component in original.components)
            {
                Component clone = component.Clone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Component component in copy.components.ToArray())
            {
                SendMessage(component, "Awake");
            }
            return copy;
        }

        /// <summary>Destroys a component, or every component of a GameObject, running their OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Component component in go.components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                SendMessage(component, "OnDestroy");
            }
        }

        internal static void SendMessage(Component component, string message)
        {
            MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            method?.Invoke(component, null);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T found) return found;
            }
            return null;
        }

        /// <summary>Adds a new component and runs its Awake at once, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        internal virtual Component Clone()
        {
            return (Component)MemberwiseClone();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public static class Mathf
    {
        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }

        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }
}
