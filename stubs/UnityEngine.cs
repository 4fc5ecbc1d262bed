// Stand-in for the Unity engine (UnityEngine), which is not rebuilt: only the members the game calls.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    /// <summary>
    /// Seconds since start; the host (the example, the tests) advances it frame by frame.
    /// </summary>
    public static class Time
    {
        public static float time;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class MonoBehaviour
    {
    }
}
