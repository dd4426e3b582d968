/*
 * Checks ECS_Physics_TestSystem against geometry worked out by hand. Some tests call the system's
 * distance, closest-point and raycast methods directly on Unity.Physics colliders. Others pass
 * reference colliders and shapes to RefreshColliderShapes, run one Update and then read the static
 * results pointOnCollider1, pointOnCollider2 and collidersOverlapping. Those results are static,
 * so each assertion sees whatever the Update just before it left, and the refresh must come before
 * that Update. The collider-building jobs are checked by measuring the distance from the colliders
 * they produce to a known point.
 */
using System;
using Jitter2.Collision.Shapes;
using SELRENEX.Unity.Game;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using UnityEngine;
using Xunit;
using Collider = Unity.Physics.Collider;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Each test gets its own world; the system's state is static, so the tests run one at a time
    public class ECS_Physics_TestSystemTests : IDisposable
    {
        /// <summary>
        /// Fetched from this test's world in the constructor, so it belongs to that world alone.
        /// </summary>
        readonly ECS_Physics_TestSystem system;
        /// <summary>
        /// A unit sphere centred on its own origin, reused as both colliders in the direct calls;
        /// where it sits comes only from the position passed alongside it.
        /// </summary>
        readonly BlobAssetReference<Collider> unitSphere = global::Unity.Physics.SphereCollider.Create(new SphereGeometry { Center = 0.0f, Radius = 1.0f }, CollisionFilter.Default);

        public ECS_Physics_TestSystemTests()
        {
            // The new world replaces the default one before the system is fetched, so the system
            // is created in this test's world.
            World.DefaultGameObjectInjectionWorld = new World("Test World");
            system = World.DefaultGameObjectInjectionWorld.GetOrCreateSystem<ECS_Physics_TestSystem>();
            // The flag is static, so each test sets it anew rather than relying on a value left by
            // an earlier test.
            ECS_Physics_TestSystem.useClosestPointOnShape = true;
        }

        /// <summary>
        /// The ?. skips disposal when no default world is set.
        /// </summary>
        public void Dispose() => World.DefaultGameObjectInjectionWorld?.Dispose();

        /// <summary>
        /// Each call makes a new GameObject, so every refresh gets fresh colliders; the tests pass
        /// a null shape wherever only the ECS shape chosen in RefreshColliderShapes matters.
        /// </summary>
        static UnityEngine.Collider Place(RigidBodyShape shape, Vector3 position)
        {
            UnityEngine.Collider collider = new GameObject("Test Object").AddComponent<UnityEngine.Collider>();
            collider.shape = shape;
            collider.transform.position = position;
            return collider;
        }

        /// <summary>
        /// Compares the length of the whole offset against the tolerance rather than each axis, and
        /// puts both points in the failure message.
        /// </summary>
        static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 0.01f) => Assert.True((expected - actual).magnitude < tolerance, expected + " expected, got " + actual);

        [Fact]
        public void DistanceBetweenCollidersSetsTheOverlapFlag()
        {
            //Two unit spheres 3 apart are 1 apart; 1.5 apart they overlap by 0.5
            Assert.Equal(1.0f, system.DistanceBetweenColliders(unitSphere, 0.0f, quaternion.identity, unitSphere, new float3(3.0f, 0.0f, 0.0f), quaternion.identity), 3);
            // Centres 1.5 apart minus two radii of 1 gives -0.5, so overlap comes back as a
            // negative distance.
            Assert.Equal(-0.5f, system.DistanceBetweenColliders(unitSphere, 0.0f, quaternion.identity, unitSphere, new float3(1.5f, 0.0f, 0.0f), quaternion.identity), 3);

            ECS_Physics_TestSystem.RefreshColliderShapes(Place(null, new Vector3(0, 0, 0)), ECS_TestShape.Sphere, Place(null, new Vector3(3, 0, 0)), ECS_TestShape.Sphere);
            system.Update();
            Assert.False(ECS_Physics_TestSystem.collidersOverlapping);

            ECS_Physics_TestSystem.RefreshColliderShapes(Place(null, new Vector3(0, 0, 0)), ECS_TestShape.Sphere, Place(null, new Vector3(1.5f, 0, 0)), ECS_TestShape.Sphere);
            system.Update();
            Assert.True(ECS_Physics_TestSystem.collidersOverlapping);
        }

        [Theory]
        [InlineData(ECS_TestShape.Sphere, 1.0f)]
        [InlineData(ECS_TestShape.Box, 0.5f)]
        [InlineData(ECS_TestShape.Capsule, 1.0f)]
        [InlineData(ECS_TestShape.Point, 0.0f)]
        public void ClosestPointsLieOnTheFacingSurfaces(ECS_TestShape shape1, float surfaceX)
        {
            //Shape 1 at the origin, a unit sphere at (5,0,0): pointOnCollider2 lies on collider 1, pointOnCollider1 on collider 2
            ECS_Physics_TestSystem.RefreshColliderShapes(Place(null, new Vector3(0, 0, 0)), shape1, Place(null, new Vector3(5, 0, 0)), ECS_TestShape.Sphere);
            system.Update();
            AssertNear(new Vector3(surfaceX, 0, 0), ECS_Physics_TestSystem.pointOnCollider2);
            // The sphere's centre at x = 5 minus its radius 1 gives x = 4 on its near side,
            // whatever shape 1 is.
            AssertNear(new Vector3(4, 0, 0), ECS_Physics_TestSystem.pointOnCollider1);
        }

        [Fact]
        public void UnknownShapeIsRejected()
        {
            // Assert.Throws matches the exact type, so a subclass such as ArgumentException would
            // fail this test; the throw is also expected to come before the null second collider
            // is used.
            Exception error = Assert.Throws<Exception>(() => ECS_Physics_TestSystem.RefreshColliderShapes(Place(null, new Vector3(0, 0, 0)), (ECS_TestShape)8, null, ECS_TestShape.Sphere));
            Assert.Equal("Unexpected shape!", error.Message);
        }

        [Fact]
        public void HullsFollowTheirReferenceCollider()
        {
            //A capsule of radius 1, sphere centres 1 apart, turned to lie along x at (2,3,4): the point (2,6,4) is 2 from it, nearest at (2,4,4)
            UnityEngine.Collider capsule = Place(new CapsuleShape(1.0f, 1.0f), new Vector3(2, 3, 4));
            // A 90 degree turn about z carries the capsule's local y axis onto world -x, which is
            // what lays it along x.
            capsule.transform.rotation = UnityEngine.Quaternion.Euler(0, 0, 90);
            UnityEngine.Collider point = Place(null, new Vector3(2, 6, 4));

            ECS_Physics_TestSystem.RefreshColliderShapes(capsule, ECS_TestShape.Hull, point, ECS_TestShape.Point);
            system.Update();
            AssertNear(new Vector3(2, 4, 4), ECS_Physics_TestSystem.pointOnCollider2);
            // How far the full hull misses the true distance of 2, kept as the yardstick for the
            // cheaper hull below.
            float hullError = Math.Abs(math.length(ECS_Physics_TestSystem.pointOnCollider2 - new float3(2, 6, 4)) - 2.0f);

            ECS_Physics_TestSystem.RefreshColliderShapes(capsule, ECS_TestShape.VeryCheapHull, point, ECS_TestShape.Point);
            system.Update();
            float veryCheapError = Math.Abs(math.length(ECS_Physics_TestSystem.pointOnCollider2 - new float3(2, 6, 4)) - 2.0f);
            // Requiring an error at least 0.1 larger checks that the two hulls really differ, not
            // only that both come close.
            Assert.True(veryCheapError > hullError + 0.1f, veryCheapError + " should exceed " + hullError);
        }

        [Fact]
        public void ColliderToPoint()
        {
            //A 4x1x1 box at (5,0,0) turned 90 degrees about Y lies along z: (8,0,0) is (0,0,3) in its own space, nearest at (0,0,0.5)
            BlobAssetReference<Collider> box = global::Unity.Physics.BoxCollider.Create(new BoxGeometry { Center = 0.0f, Orientation = quaternion.identity, Size = new float3(4, 1, 1) }, CollisionFilter.Default);
            quaternion turned = UnityEngine.Quaternion.Euler(0, 90, 0);
            // The distance call is expected to report the nearest point in the box's own space.
            // The closest-point call reports it in world space: (0,0,0.5) turned 90 degrees about
            // y is (0.5,0,0), and shifted by (5,0,0) it becomes (5.5,0,0).
            AssertNear(new Vector3(0, 0, 0.5f), system.DistanceToCollider(box, new float3(5, 0, 0), turned, new float3(8, 0, 0)));
            AssertNear(new Vector3(5.5f, 0, 0), system.ClosestPointOnCollider(box, new float3(5, 0, 0), turned, new float3(8, 0, 0)));

            //Beyond MaxDistance (100) the point comes back as itself
            AssertNear(new Vector3(200, 0, 0), system.ClosestPointOnCollider(box, new float3(5, 0, 0), turned, new float3(200, 0, 0)));
        }

        [Fact]
        public void RaycastToColliderHitsAndMisses()
        {
            // The ray from the origin toward (10,0,0) first meets the radius 1 sphere centred at x
            // = 5 at x = 4.
            ColliderRaycastResult hit = system.RaycastToCollider(unitSphere, new float3(5, 0, 0), quaternion.identity, new float3(0, 0, 0), new float3(10, 0, 0));
            AssertNear(new Vector3(4, 0, 0), hit.ClosestWorldPoint);

            ColliderRaycastResult miss = system.RaycastToCollider(unitSphere, new float3(5, 0, 0), quaternion.identity, new float3(0, 3, 0), new float3(10, 3, 0));
            // At y = 3 the ray passes 3 from the centre, beyond the radius, so the expected result
            // is the ray's start point.
            AssertNear(new Vector3(0, 3, 0), miss.ClosestWorldPoint);
        }

        [Fact]
        public void CreateColliderJobsBuildWorkingColliders()
        {
            //Each collider at the origin is 1.5 from the point (3,0,0)
            NativeArray<BlobAssetReference<Collider>> result = new NativeArray<BlobAssetReference<Collider>>(1, Allocator.TempJob);
            // The lambda reads result[0] on every call, so it measures whichever collider the
            // latest job wrote; copies of the NativeArray hold the same buffer, so a job's write
            // shows up here.
            Func<float> distance = () => system.CalculateDistanceBetweenColliderAndPoint(result[0], 0.0f, quaternion.identity, new float3(3, 0, 0), 100.0f).DistanceHit.Distance;

            new CreateSphereColliderJob { Result = result, SphereGeo = new SphereGeometry { Center = 0.0f, Radius = 1.5f } }.Run();
            Assert.Equal(1.5f, distance(), 3);

            // Size 3 widens to (3,3,3), so the half-width of 1.5 leaves 1.5 to x = 3.
            new CreateBoxColliderJob { Result = result, BoxGeo = new BoxGeometry { Center = 0.0f, Orientation = quaternion.identity, Size = 3.0f } }.Run();
            Assert.Equal(1.5f, distance(), 3);

            // The segment ends at x = 1, and the radius of 0.5 carries the surface to x = 1.5.
            new CreateCapsuleColliderJob { Result = result, CapsuleGeo = new CapsuleGeometry { Vertex0 = new float3(-1, 0, 0), Vertex1 = new float3(1, 0, 0), Radius = 0.5f } }.Run();
            Assert.Equal(1.5f, distance(), 3);

            // Four of the points lie in the plane x = 1.5, so that is the hull's face toward
            // (3,0,0), 1.5 away.
            float3[] corners = { new float3(-1.5f, -1, -1), new float3(1.5f, 1, 1), new float3(1.5f, -1, 1), new float3(1.5f, 1, -1), new float3(1.5f, -1, -1) };
            new CreateConvexHullColliderJob { Points = new NativeArray<float3>(corners, Allocator.TempJob), GenParams = ConvexHullGenerationParameters.Default, Result = result }.Run();
            Assert.Equal(1.5f, distance(), 3);
        }
    }
}
