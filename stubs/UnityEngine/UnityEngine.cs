// Stand-in for the engine's UnityEngine assembly: the log calls and the vector the mod uses. Not the
// engine's code.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
    }
}
