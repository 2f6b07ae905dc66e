// Stand-in for the Unity engine (a plain one): only the members the game's scripts call.
using System;

namespace UnityEngine {
    public class MonoBehaviour { }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class GameObject {
        public bool activeSelf { get; private set; }

        public void SetActive(bool value) {
            activeSelf = value;
        }
    }

    public static class Time {
        /// <summary>Seconds of the current frame; set by the host that runs the frames.</summary>
        public static float deltaTime { get; set; }
    }

    /// <summary>Logs to the console's error stream, so that standard output stays the host's.</summary>
    public static class Debug {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("WARN " + message);
        public static void LogError(object message) => Console.Error.WriteLine("ERROR " + message);
    }
}
