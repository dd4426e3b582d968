// Working replacement for Unity.Mathematics: the vector, quaternion and rigid transform math that the project calls,
// handed on to System.Numerics.
using System;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        internal float3(System.Numerics.Vector3 v) : this(v.X, v.Y, v.Z) { }

        internal System.Numerics.Vector3 numerics => new System.Numerics.Vector3(x, y, z);

        public static implicit operator float3(float v) => new float3(v, v, v);
        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
    }

    public struct quaternion
    {
        public static readonly quaternion identity = new quaternion { value = System.Numerics.Quaternion.Identity };

        /// <summary>
        /// Here value is a System.Numerics.Quaternion with fields X, Y, Z and W, whereas in
        /// Unity.Mathematics it is a float4 with x, y, z and w.
        /// </summary>
        public System.Numerics.Quaternion value;

        public static implicit operator quaternion(Quaternion q) => new quaternion { value = q.numerics };
        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.value);
    }

    public struct RigidTransform
    {
        public quaternion rot;
        public float3 pos;

        public RigidTransform(quaternion rotation, float3 translation)
        {
            rot = rotation;
            pos = translation;
        }
    }

    public static class math
    {
        public static RigidTransform mul(RigidTransform a, RigidTransform b) => new RigidTransform(new quaternion { value = a.rot.value * b.rot.value }, transform(a, b.pos));

        public static RigidTransform inverse(RigidTransform t)
        {
            quaternion inverseRotation = new quaternion { value = System.Numerics.Quaternion.Inverse(t.rot.value) };
            return new RigidTransform(inverseRotation, rotate(inverseRotation, t.pos) * -1.0f);
        }

        public static float3 transform(RigidTransform t, float3 point) => rotate(t.rot, point) + t.pos;

        public static float3 rotate(quaternion q, float3 v) => new float3(System.Numerics.Vector3.Transform(v.numerics, q.value));

        public static float length(float3 v) => MathF.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);

        public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;
    }
}
