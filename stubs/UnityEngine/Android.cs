// Stand-in for the Android device as the engine reaches it (AndroidJavaClass, AndroidJavaObject): Java static
// fields that the host sets and reads (SetStatic, GetStatic), and the activity's intent with its string extras.
// com.unity3d.player.UnityPlayer.currentActivity has an intent with no extras until the host sets one.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AndroidJavaObject
    {
        readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        AndroidJavaObject intent;

        /// <summary>
        /// Ignores its arguments and makes no Java object, unlike Unity, which creates an instance
        /// of the named Java class.
        /// </summary>
        public AndroidJavaObject(string className, params object[] args)
        {
        }

        public T Call<T>(string methodName, params object[] args)
        {
            object result = Invoke(methodName, args);
            return result is T ? (T)result : default(T);
        }

        public void Call(string methodName, params object[] args)
        {
            Invoke(methodName, args);
        }

        object Invoke(string methodName, object[] args)
        {
            object value;
            switch (methodName)
            {
                case "getIntent":
                    return intent ?? (intent = new AndroidJavaObject("android.content.Intent"));
                case "setIntent":
                    intent = (AndroidJavaObject)args[0];
                    return null;
                case "putExtra":
                    extras[(string)args[0]] = args[1];
                    return this;
                case "hasExtra":
                    return extras.ContainsKey((string)args[0]);
                case "getStringExtra":
                    extras.TryGetValue((string)args[0], out value);
                    return value as string;
            }
            // Only the five methods above are known here; Unity calls any Java method by name.
            throw new NotSupportedException("The device stand-in has no method " + methodName);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        static readonly Dictionary<string, object> statics = new Dictionary<string, object>
        {
            { "com.unity3d.player.UnityPlayer.currentActivity", new AndroidJavaObject("android.app.Activity") }
        };

        readonly string className;

        public AndroidJavaClass(string className) : base(className)
        {
            this.className = className;
        }

        public T GetStatic<T>(string fieldName)
        {
            object value;
            statics.TryGetValue(className + "." + fieldName, out value);
            return value is T ? (T)value : default(T);
        }

        public void SetStatic<T>(string fieldName, T value)
        {
            statics[className + "." + fieldName] = value;
        }
    }
}
