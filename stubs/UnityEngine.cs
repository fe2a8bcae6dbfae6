// Stand-in for the Unity engine, not Unity itself: only what the project's scripts call, plus the
// part of Unity's player loop that calls them (Start, FixedUpdate, Update, OnDestroy).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class SerializeField : Attribute
    {
    }

    public class MonoBehaviour
    {
        internal bool mStarted;

        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : MonoBehaviour
        {
            return gameObject.GetComponent<T>();
        }

        // The component leaves at the end of the frame, and its OnDestroy is called then
        public static void Destroy(MonoBehaviour component)
        {
            PlayerLoop.sDestroyed.Add(component);
        }
    }

    public class GameObject
    {
        internal readonly List<MonoBehaviour> mComponents = new List<MonoBehaviour>();

        // Start is not called here: the loop calls it before the component's first update
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            // Awake and OnEnable are never called in this stub, unlike Unity, which calls them
            // while the component is being added.
            T component = new T();
            component.gameObject = this;
            mComponents.Add(component);
            PlayerLoop.sComponents.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : MonoBehaviour
        {
            return mComponents.Find(c => c is T) as T;
        }
    }

    // The part of Unity's player loop that calls the scripts' message methods
    public static class PlayerLoop
    {
        const float FixedDeltaTime = 0.02f;

        internal static readonly List<MonoBehaviour> sComponents = new List<MonoBehaviour>();
        internal static readonly List<MonoBehaviour> sDestroyed = new List<MonoBehaviour>();
        static float sFixedTimeLeft;

        // One frame of deltaTime seconds: the FixedUpdate steps that fit in it, then one Update
        public static void RunFrame(float deltaTime)
        {
            sFixedTimeLeft += deltaTime;
            // This stub sets no cap on the steps, so a 1.01 s frame runs about 50 FixedUpdate
            // calls; Unity's maximum allowed timestep limits how much fixed time one frame can
            // catch up.
            while (sFixedTimeLeft >= FixedDeltaTime)
            {
                sFixedTimeLeft -= FixedDeltaTime;
                Time.deltaTime = FixedDeltaTime;
                Call("FixedUpdate");
            }

            Time.deltaTime = deltaTime;
            Call("Update");

            foreach (MonoBehaviour component in sDestroyed.ToArray())
            {
                sComponents.Remove(component);
                component.gameObject.mComponents.Remove(component);
                Invoke(component, "OnDestroy");
            }
            sDestroyed.Clear();
        }

        // Frames in real time until the process is stopped
        public static void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (true)
            {
                Thread.Sleep(16);
                double now = clock.Elapsed.TotalSeconds;
                RunFrame((float)(now - last));
                last = now;
            }
        }

        static void Call(string message)
        {
            foreach (MonoBehaviour component in sComponents.ToArray())
            {
                if (!component.mStarted)
                {
                    component.mStarted = true;
                    Invoke(component, "Start");
                }
                Invoke(component, message);
            }
        }

        static void Invoke(MonoBehaviour component, string message)
        {
            MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        static readonly System.Random sRandom = new System.Random();

        // max excluded
        public static int Range(int min, int max)
        {
            return sRandom.Next(min, max);
        }

        // Both ends included, in either order
        public static float Range(float min, float max)
        {
            return min + (float)sRandom.NextDouble() * (max - min);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180.0f;

        static readonly int[] sPermutation = CreatePermutation();

        public static float Sin(float f)
        {
            return MathF.Sin(f);
        }

        public static float Cos(float f)
        {
            return MathF.Cos(f);
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Math.Clamp(t, 0.0f, 1.0f);
        }

        // 2D gradient noise, about 0 to 1
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)MathF.Floor(x);
            int yi = (int)MathF.Floor(y);
            float dx = x - xi;
            float dy = y - yi;
            float u = dx * dx * dx * (dx * (dx * 6 - 15) + 10);
            float v = dy * dy * dy * (dy * (dy * 6 - 15) + 10);

            float bottom = Lerp(Gradient(xi, yi, dx, dy), Gradient(xi + 1, yi, dx - 1, dy), u);
            float top = Lerp(Gradient(xi, yi + 1, dx, dy - 1), Gradient(xi + 1, yi + 1, dx - 1, dy - 1), u);
            return Lerp(bottom, top, v) * 0.7f + 0.5f;
        }

        static float Gradient(int x, int y, float dx, float dy)
        {
            float angle = sPermutation[(sPermutation[x & 255] + y) & 255] * (2 * MathF.PI / 256);
            return dx * MathF.Cos(angle) + dy * MathF.Sin(angle);
        }

        static int[] CreatePermutation()
        {
            int[] permutation = new int[256];
            for (int i = 0; i < permutation.Length; i++)
            {
                permutation[i] = i;
            }
            new System.Random(0).Shuffle(permutation);
            return permutation;
        }
    }

    public record struct Vector2(float x, float y)
    {
        public float magnitude => MathF.Sqrt(x * x + y * y);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    // Equal and hashed by value: it keys the server's dictionaries
    public record struct Vector2Int(int x, int y)
    {
        public float magnitude => MathF.Sqrt(x * x + y * y);

        public static Vector2Int operator -(Vector2Int a, Vector2Int b) => new Vector2Int(a.x - b.x, a.y - b.y);
    }
}
