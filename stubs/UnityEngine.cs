// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Profiling): not a rebuild, only what the
// project and the example's host part call. Its colliders hold a Jitter2 shape that the scene sets.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Jitter2.Collision;
using Jitter2.Collision.Shapes;
using Jitter2.LinearMath;
using Unity.Physics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        internal Vector3(System.Numerics.Vector3 v) : this(v.X, v.Y, v.Z) { }

        internal System.Numerics.Vector3 numerics => new System.Numerics.Vector3(x, y, z);

        public float magnitude => numerics.Length();

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.numerics + b.numerics);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.numerics - b.numerics);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        internal Quaternion(System.Numerics.Quaternion q) : this(q.X, q.Y, q.Z, q.W) { }

        internal System.Numerics.Quaternion numerics => new System.Numerics.Quaternion(x, y, z, w);

        public static Quaternion identity => new Quaternion(0.0f, 0.0f, 0.0f, 1.0f);

        // Degrees; Unity turns about Z, then X, then Y
        public static Quaternion Euler(float x, float y, float z) => new Quaternion(System.Numerics.Quaternion.CreateFromYawPitchRoll(y * MathF.PI / 180.0f, x * MathF.PI / 180.0f, z * MathF.PI / 180.0f));

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.numerics * b.numerics);
        public static Vector3 operator *(Quaternion rotation, Vector3 point) => new Vector3(System.Numerics.Vector3.Transform(point.numerics, rotation.numerics));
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

        public static Color white => new Color(1.0f, 1.0f, 1.0f, 1.0f);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f, 1.0f);

        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    public struct Bounds
    {
        public Vector3 min, max;
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public static class Time
    {
        public static float deltaTime { get; set; }     // set by the host each frame
    }

    public class Material
    {
        public string name;

        public void SetColor(string name, Color value) { }     // nothing is rendered here
    }

    public class GameObject
    {
        static readonly Dictionary<string, GameObject> byName = new Dictionary<string, GameObject>();
        readonly List<Component> components = new List<Component>();

        public string name;

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            // A later object with the same name replaces the earlier one in Find. An object set
            // inactive is still found, unlike in Unity, where Find skips inactive objects.
            byName[name] = this;
            transform = AddComponent<Transform>();
        }

        public static GameObject Find(string name) => byName.TryGetValue(name, out GameObject found) ? found : null;

        public void SetActive(bool value) { }     // nothing is rendered or skipped here

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
                if (component is T found)
                    return found;
            return default;
        }

        // Calls the named method, private or not, on this object's MonoBehaviours, as Unity calls Start and Update
        public void SendMessage(string methodName)
        {
            // Does nothing when no component has the method. Unity's default RequireReceiver
            // option logs an error in that case.
            foreach (Component component in components.ToArray())
                if (component is MonoBehaviour)
                    component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1.0f, 1.0f, 1.0f);

        public Vector3 forward => rotation * new Vector3(0.0f, 0.0f, 1.0f);

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            System.Numerics.Vector3 local = System.Numerics.Vector3.Transform((position - this.position).numerics, System.Numerics.Quaternion.Inverse(rotation.numerics));
            return new Vector3(local / localScale.numerics);
        }
    }

    public class MonoBehaviour : Component { }

    public class Renderer : Component
    {
        public Material material;
    }

    public class Collider : Component
    {
        /// <summary>
        /// transform.localScale is never applied to this shape, unlike Unity, where a collider
        /// scales with its transform.
        /// </summary>
        public RigidBodyShape shape;    // the scene's geometry, posed by this object's transform

        public Bounds bounds
        {
            get
            {
                shape.CalculateBoundingBox(transform.rotation.numerics, transform.position.numerics, out JBoundingBox box);
                return new Bounds { min = new Vector3(box.Min), max = new Vector3(box.Max) };
            }
        }

        // The point itself when inside, else the nearest point on the surface, in world space
        public Vector3 ClosestPoint(Vector3 position)
        {
            JQuaternion rotation = transform.rotation.numerics;
            JVector at = transform.position.numerics;
            if (NarrowPhase.PointTest(shape, JMatrix.CreateFromQuaternion(rotation), at, position.numerics))
                return position;

            NarrowPhase.Distance(shape, new ConvexPoints(position.numerics), rotation, JQuaternion.Identity, at, JVector.Zero, out JVector closest, out _, out _, out _);
            return new Vector3(closest);
        }
    }

    public static class Physics
    {
        // True, with the direction to move collider A out and the positive depth, when the posed colliders overlap
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            bool overlap = NarrowPhase.MprEpa(colliderA.shape, colliderB.shape, rotationA.numerics, rotationB.numerics, positionA.numerics, positionB.numerics, out _, out _, out JVector normal, out distance, 0.0f);     // EPA refines every depth
            direction = overlap ? new Vector3(-normal) : default;     // Jitter2's normal moves B out
            if (!overlap)
                distance = 0.0f;
            return overlap;
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component
    {
        public string text;
    }
}

namespace UnityEngine.Profiling
{
    public class CustomSampler
    {
        readonly Stopwatch stopwatch = new Stopwatch();
        readonly Recorder recorder = new Recorder();

        public static CustomSampler Create(string name) => new CustomSampler();

        public void Begin() => stopwatch.Restart();

        /// <summary>
        /// The elapsed time is readable right after End, whereas Unity's Recorder reports the
        /// previous frame's totals.
        /// </summary>
        public void End() => recorder.elapsedNanoseconds = (long)stopwatch.Elapsed.TotalNanoseconds;

        public Recorder GetRecorder() => recorder;
    }

    public class Recorder
    {
        public long elapsedNanoseconds { get; internal set; }     // the last Begin-End span
    }
}
