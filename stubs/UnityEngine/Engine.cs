// Stand-in for the Unity engine (UnityEngine): only the members the SDK calls, plus the calls through which
// the host acts: MonoBehaviour.RunFrame runs a frame, GameObject.SendMessage and Object.Destroy.
// Coroutines run as the engine runs them: at once to their first yield, then once a frame; a yielded
// Coroutine is waited for, anything else waits one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Does nothing here, unlike Unity, which keeps the target's GameObject alive when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Destroys at once here, calling OnDestroy within this call, unlike Unity, which destroys
        /// the object after the current frame's updates.
        /// </summary>
        public static void Destroy(Object target)
        {
            target.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
        }

        // Finds a method of the object's class or its bases by name, public or not, as the engine finds messages.
        internal MethodInfo FindMethod(string methodName)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (method != null)
                {
                    return method;
                }
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public string name;

        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Only the flag changes here; Unity also disables the object's components and sends
        /// OnDisable or OnEnable.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                MonoBehaviour.live.Add(behaviour);
                behaviour.Message("Awake");
            }
            return component;
        }

        public void SendMessage(string methodName, object value)
        {
            foreach (Component component in components.ToArray())
            {
                MethodInfo method = component.FindMethod(methodName);
                if (method != null)
                {
                    method.Invoke(component, new object[] { value });
                }
            }
        }

        internal override void OnDestroyed()
        {
            foreach (Component component in components.ToArray())
            {
                Destroy(component);
            }
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        readonly List<Coroutine> coroutines = new List<Coroutine>();
        bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            return StartCoroutine((IEnumerator)FindMethod(methodName).Invoke(this, null));
        }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            return StartCoroutine((IEnumerator)FindMethod(methodName).Invoke(this, new object[] { value }));
        }

        // Host call: one frame. Start runs once on new behaviours, the clock moves on by the seconds given, and
        // each coroutine that is not waiting for another runs to its next yield.
        public static void RunFrame(float seconds)
        {
            // No Update message is sent here, unlike Unity, which calls Update on each enabled
            // behaviour every frame.
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                if (!behaviour.started && live.Contains(behaviour))
                {
                    behaviour.started = true;
                    behaviour.Message("Start");
                }
            }
            Time.realtimeSinceStartup += seconds;
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                foreach (Coroutine coroutine in behaviour.coroutines.ToArray())
                {
                    coroutine.Resume();
                }
                behaviour.coroutines.RemoveAll(coroutine => coroutine.done);
            }
        }

        internal void Message(string methodName)
        {
            MethodInfo method = FindMethod(methodName);
            if (method != null && method.GetParameters().Length == 0)
            {
                method.Invoke(this, null);
            }
        }

        internal override void OnDestroyed()
        {
            if (live.Remove(this))
            {
                Message("OnDestroy");
                foreach (Coroutine coroutine in coroutines)
                {
                    coroutine.done = true;
                }
                coroutines.Clear();
                gameObject.components.Remove(this);
            }
        }
    }

    public sealed class Coroutine
    {
        readonly IEnumerator routine;
        Coroutine waitingFor;
        Coroutine waiter;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        internal void Resume()
        {
            if (waitingFor == null)
            {
                Step();
            }
        }

        // Runs the routine to its next yield; when it ends, the coroutine that waits for it goes on at once.
        internal void Step()
        {
            if (done)
            {
                return;
            }
            bool more;
            try
            {
                more = routine.MoveNext();
            }
            catch (Exception exception)
            {
                Debug.LogError(exception.ToString());
                more = false;
            }
            if (!more)
            {
                done = true;
                if (waiter != null)
                {
                    waiter.waitingFor = null;
                    waiter.Step();
                }
                return;
            }
            waitingFor = routine.Current as Coroutine;
            if (waitingFor != null && waitingFor.done)
            {
                waitingFor = null;
            }
            else if (waitingFor != null)
            {
                waitingFor.waiter = this;
            }
        }
    }

    /// <summary>
    /// Here it waits for the next RunFrame like any other yielded value, unlike Unity, which
    /// resumes the coroutine at the end of the same frame.
    /// </summary>
    public sealed class WaitForEndOfFrame
    {
    }

    public static class Time
    {
        /// <summary>
        /// Moves only by the seconds given to RunFrame, unlike Unity, where it is wall-clock time
        /// since startup.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    public static class Application
    {
        public static string absoluteURL
        {
            get { return string.Empty; }
        }

        public static void OpenURL(string url)
        {
            // Only prints the address; Unity opens it in the browser or another app.
            Console.WriteLine("OpenURL: " + url);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color green { get { return new Color(0f, 1f, 0f, 1f); } }
        public static Color yellow { get { return new Color(1f, 0.92f, 0.016f, 1f); } }
        public static Color red { get { return new Color(1f, 0f, 0f, 1f); } }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
