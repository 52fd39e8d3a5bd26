// Stand-in for the Unity engine, which is not rebuilt here: the vector math the plug-in calls, done
// for real, the components it touches, the frame clock the host sets, and a level made of a flat
// floor at y = 0 closed by walls at x = ±10 m and z = ±10 m.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 d = target - current;
            float dist = d.magnitude;
            return dist <= maxDistanceDelta ? target : current + d / dist * maxDistanceDelta;
        }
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

        public float magnitude => MathF.Sqrt(x * x + y * y);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Physics
    {
        /// <summary>There is no physics scene to sync, so this does nothing.</summary>
        public static void SyncTransforms()
        {
        }
    }

    public class Transform
    {
        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = new Vector3(0f, 0f, 1f);
    }

    public class Component
    {
        public Transform transform { get; internal set; } = new Transform();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Camera : Behaviour
    {
    }

    public class CharacterController : Behaviour
    {
        private const float Wall = 10f;

        /// <summary>Moves the transform by motion, stopping at the floor and at the walls.</summary>
        public void Move(Vector3 motion)
        {
            Vector3 p = transform.position + motion;
            transform.position = new Vector3(Math.Clamp(p.x, -Wall, Wall), Math.Max(p.y, 0f), Math.Clamp(p.z, -Wall, Wall));
        }
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
    }
}
