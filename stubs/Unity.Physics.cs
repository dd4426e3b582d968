// Working replacement for Unity.Physics: colliders and their distance and ray queries, in the collider's own space,
// with the geometry handed on to Jitter2's NarrowPhase.
using System;
using System.Runtime.InteropServices;
using Jitter2.Collision;
using Jitter2.Collision.Shapes;
using Jitter2.LinearMath;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics
{
    public struct CollisionFilter
    {
        /// <summary>
        /// Zero here, so this filter belongs to and collides with no layer, whereas Unity's Default
        /// sets all bits. No query in this stub reads a filter either.
        /// </summary>
        public static CollisionFilter Default => default;
    }

    public struct Material
    {
        public static Material Default => default;
    }

    public struct ConvexHullGenerationParameters
    {
        public static ConvexHullGenerationParameters Default => default;
    }

    public struct ColliderKey { }

    public struct SphereGeometry
    {
        public float3 Center;
        public float Radius;
    }

    public struct BoxGeometry
    {
        public float3 Center;
        public quaternion Orientation;
        public float3 Size;
        public float BevelRadius;
    }

    public struct CapsuleGeometry
    {
        public float3 Vertex0, Vertex1;
        public float Radius;
    }

    public unsafe struct ColliderDistanceInput
    {
        public Collider* Collider;
        public RigidTransform Transform;
        public float MaxDistance;
    }

    public struct PointDistanceInput
    {
        public float3 Position;
        public float MaxDistance;
        public CollisionFilter Filter;
    }

    public struct RaycastInput
    {
        public float3 Start, End;
        public CollisionFilter Filter;
    }

    public struct DistanceHit
    {
        public float3 Position;
        public float Distance;
        public int RigidBodyIndex;
        public ColliderKey ColliderKey;
    }

    public struct RaycastHit
    {
        public float3 Position;
    }

    public struct Collider
    {
        IntPtr m_Shape;     // GCHandle of the Jitter2 support map that answers this collider's queries

        internal static BlobAssetReference<Collider> Create(ISupportMappable shape) => BlobAssetReference<Collider>.Create(new Collider { m_Shape = GCHandle.ToIntPtr(GCHandle.Alloc(shape)) });

        ISupportMappable Shape => (ISupportMappable)GCHandle.FromIntPtr(m_Shape).Target;

        public unsafe bool CalculateDistance(ColliderDistanceInput input, out DistanceHit hit) => Distance(input.Collider->Shape, input.Transform, input.MaxDistance, out hit);

        public bool CalculateDistance(PointDistanceInput input, out DistanceHit hit) => Distance(new ConvexPoints(JVector.Zero), new RigidTransform(quaternion.identity, input.Position), input.MaxDistance, out hit);

        // Signed distance to the other shape placed in this collider's space; the hit position lies on this collider
        bool Distance(ISupportMappable other, RigidTransform transform, float maxDistance, out DistanceHit hit)
        {
            JQuaternion rotation = transform.rot.value;
            JVector position = transform.pos.numerics;
            if (!NarrowPhase.Distance(Shape, other, rotation, position, out JVector onThis, out _, out _, out float distance))
            {
                NarrowPhase.MprEpa(Shape, other, rotation, position, out onThis, out _, out _, out float depth, 0.0f);     // EPA refines every depth
                distance = -depth;
            }

            hit = default;
            if (distance > maxDistance)
                return false;

            hit.Position = new float3(onThis);
            hit.Distance = distance;
            return true;
        }

        public bool CastRay(RaycastInput input, out RaycastHit hit)
        {
            float3 ray = input.End - input.Start;
            bool hasHit = NarrowPhase.RayCast(Shape, input.Start.numerics, ray.numerics, out float fraction, out _) && fraction <= 1.0f;
            hit = hasHit ? new RaycastHit { Position = input.Start + ray * fraction } : default;
            return hasHit;
        }
    }

    public static class SphereCollider
    {
        public static BlobAssetReference<Collider> Create(SphereGeometry geometry, CollisionFilter filter, Material material = default) => Collider.Create(new TransformedShape(new SphereShape(geometry.Radius), geometry.Center.numerics));
    }

    public static class BoxCollider
    {
        /// <summary>
        /// BevelRadius is ignored, giving sharp corners, while Unity rounds the box's edges by it.
        /// As in every collider here, filter and material are dropped.
        /// </summary>
        public static BlobAssetReference<Collider> Create(BoxGeometry geometry, CollisionFilter filter, Material material = default) => Collider.Create(new TransformedShape(new BoxShape(geometry.Size.numerics), geometry.Center.numerics, JMatrix.CreateFromQuaternion(geometry.Orientation.value)));
    }

    public static class CapsuleCollider
    {
        public static BlobAssetReference<Collider> Create(CapsuleGeometry geometry, CollisionFilter filter, Material material = default)
        {
            // Jitter2's capsule lies along its local Y, between two sphere centres its length apart
            JVector axis = (geometry.Vertex1 - geometry.Vertex0).numerics;
            JMatrix orientation = JMatrix.CreateFromQuaternion(JQuaternion.CreateFromToRotation(JVector.UnitY, JVector.Normalize(axis)));
            return Collider.Create(new TransformedShape(new CapsuleShape(geometry.Radius, axis.Length()), ((geometry.Vertex0 + geometry.Vertex1) * 0.5f).numerics, orientation));
        }
    }

    public static class ConvexCollider
    {
        /// <summary>
        /// Takes the points as given and ignores generationParameters. Unity instead builds a hull
        /// from them, simplified and bevelled according to those parameters.
        /// </summary>
        public static BlobAssetReference<Collider> Create(NativeArray<float3> points, ConvexHullGenerationParameters generationParameters, CollisionFilter filter, Material material)
        {
            JVector[] vertices = new JVector[points.Length];
            for (int i = 0; i < vertices.Length; i++)
                vertices[i] = points[i].numerics;
            return Collider.Create(new ConvexPoints(vertices));
        }
    }

    // The convex hull of a point list as a support map: the farthest point along the direction (one point is a point)
    sealed class ConvexPoints : ISupportMappable
    {
        readonly JVector[] points;

        internal ConvexPoints(params JVector[] points)
        {
            this.points = points;
        }

        public void SupportMap(in JVector direction, out JVector result)
        {
            result = points[0];
            foreach (JVector point in points)
                if (JVector.Dot(point, direction) > JVector.Dot(result, direction))
                    result = point;
        }

        public void GetCenter(out JVector point)
        {
            point = JVector.Zero;
            foreach (JVector vertex in points)
                point += vertex * (1.0f / points.Length);
        }
    }
}
