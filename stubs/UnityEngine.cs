// Stand-in for the game engine: objects, components, their Awake/Start/Update/OnDestroy calls and
// the frame loop, only as far as the plugin and its host use them. Not the engine itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public static void Destroy(Object target)
        {
            if (target is GameObject owner)
            {
                foreach (var part in owner.components.ToList()) Destroy(part);
                GameObject.live.Remove(owner);
            }
            else if (target is Component part && !part.destroyed)
            {
                part.destroyed = true;
                part.owner.components.Remove(part);
                part.Call("OnDestroy");
            }
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool destroyed, started;

        // The engine throws once a destroyed component is touched.
        public GameObject gameObject => destroyed ? throw new MissingReferenceException("The object of type " + GetType().Name + " has been destroyed.") : owner;

        internal void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var part = new T { owner = this, name = name };
            components.Add(part);
            part.Call("Awake");
            return part;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        // One frame of the game loop: Start once for each new component, then Update, as the engine does.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (var part in live.SelectMany(owner => owner.components).ToList())
            {
                if (part.destroyed) continue;
                if (!part.started)
                {
                    part.started = true;
                    part.Call("Start");
                }
                part.Call("Update");
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message)
        {
        }
    }
}
