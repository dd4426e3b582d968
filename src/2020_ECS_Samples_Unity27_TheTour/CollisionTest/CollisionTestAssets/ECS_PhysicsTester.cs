/*
 * Compares Unity Physics (ECS) distance queries against the PhysX colliders of scene objects, and
 * shows both results with markers, colours and text. ECS_PhysicsTester picks two test objects by
 * ECS_TestShape and pushes their colliders and poses into the static fields of
 * ECS_Physics_TestSystem through RefreshColliderShapes. It then calls the system's Update itself
 * each frame and reads back the overlap flag, the closest points and the timings. The system keeps
 * two collider blobs and rebuilds one only after it has been invalidated. It answers each query by
 * running a small Burst job synchronously that writes into a one-element NativeArray, and the
 * result structs carry those outputs back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Physics;
using Unity.Mathematics;
using UnityEngine.Profiling;
using System.Diagnostics;
using Collider = Unity.Physics.Collider;
using Material = UnityEngine.Material;

namespace SELRENEX.Unity.Game
{
    /// <summary>
    /// The numeric values matter. GetTestObject subtracts VeryCheapHull to index testHulls, so the
    /// four hull tiers must stay contiguous in this order. The trailing numbers match the index
    /// notes on the tester's object arrays.
    /// </summary>
    public enum ECS_TestShape
    {
        Sphere,             //0
        Box,                //1
        Capsule,            //2
        VeryCheapHull,      //3
        CheapHull1,         //4
        CheapHull2,         //5
        Hull,               //6
        Point,              //7
    };

    [DisableAutoCreation]
    partial class ECS_Physics_TestSystem : ComponentSystem
    {
        /// <summary>
        /// Static state is shared with ECS_PhysicsTester. The tester writes the inputs directly or
        /// through RefreshColliderShapes, and it reads the outputs after it drives Update.
        /// </summary>
        public static bool hasCollider1, hasCollider2;
        public static ECS_TestShape collider1Shape, collider2Shape;
        /// <summary>
        /// These collider blobs are owned by the system. They are replaced only after
        /// InvalidateCollider1/2 has disposed them and reset them to default, because
        /// BuildCollider1/2 skip any blob that IsCreated.
        /// </summary>
        static BlobAssetReference<Collider> collider1, collider2;
        /// <summary>
        /// These poses are captured only when RefreshColliderShapes runs, so OnUpdate's queries use
        /// the pose from the last refresh, not the object's current transform.
        /// </summary>
        public static float3 test1Pos, test2Pos;
        public static quaternion test1Rot, test2Rot;
        public static bool useClosestPointOnShape;
        public static bool allowSkipConvexHullSimplify;
        /// <summary>
        /// ClosestPointOnCollider fills these in OnUpdate, and only while useClosestPointOnShape is
        /// set. The tester uses pointOnCollider2 for shape 1's ECS marker.
        /// </summary>
        public static float3 pointOnCollider1, pointOnCollider2;
        /// <summary>
        /// This flag is true when the signed ECS distance between the two colliders is negative.
        /// </summary>
        public static bool collidersOverlapping;
        /// <summary>
        /// These timings are in milliseconds. lastDistTimeInMS is overwritten by every distance
        /// query, so after OnUpdate it holds the time of the last query run.
        /// </summary>
        public static double lastCreateTimeInMS;
        public static double lastDistTimeInMS;
        /// <summary>
        /// OnCreate sets this and OnDestroy clears it. Static callers check it for null before they
        /// touch the colliders.
        /// </summary>
        public static ECS_Physics_TestSystem instance;

        /// <summary>
        /// These profiler samplers split the hull cost into point collection, convex collider
        /// creation and distance queries.
        /// </summary>
        public CustomSampler buildCollectPointsSampler;
        public CustomSampler buildColliderSampler;
        public CustomSampler colliderDistanceSampler;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnCreate()
        {
            // The static handle must be set here so that RefreshColliderShapes can rebuild the
            // blobs once the tester has created this system.
            instance = this;
            buildCollectPointsSampler = CustomSampler.Create("BuildCollectPointsSampler");
            buildColliderSampler = CustomSampler.Create("BuildColliderSampler");
            colliderDistanceSampler = CustomSampler.Create("ColliderDistanceSampler");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnDestroy()
        {
            instance = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            // These calls build a collider only if its blob is missing. Once RefreshColliderShapes
            // has built one from a real collider, these calls do nothing.
            if (hasCollider1)
                BuildCollider1(collider1Shape, null);

            if (hasCollider2)
                BuildCollider2(collider2Shape, null);

            // Queries run only when both shapes are present. A missing side leaves the previous
            // results in the static fields.
            if (hasCollider1 && hasCollider2)
            {
                // Each call returns the world-space point produced by the distance job for that
                // argument order. Swapping the arguments gives the matching point for the other
                // side of the pair.
                if (useClosestPointOnShape)
                {
                    pointOnCollider1 = ClosestPointOnCollider(collider1, test1Pos, test1Rot, collider2, test2Pos, test2Rot);
                    pointOnCollider2 = ClosestPointOnCollider(collider2, test2Pos, test2Rot, collider1, test1Pos, test1Rot);
                }

                float distance = DistanceBetweenColliders(collider1, test1Pos, test1Rot, collider2, test2Pos, test2Rot);

                // Unity Physics reports negative distances for penetrating colliders. For example,
                // a distance of -0.1 sets the flag, while 0.0 (touching) does not.
                collidersOverlapping = distance < 0.0f;
            }
        }

        /// <summary>
        /// Records the presence, shape and pose of each side, then replaces its blob. A null
        /// collider marks that side absent and leaves its old pose and blob untouched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RefreshColliderShapes(UnityEngine.Collider object1Collider, ECS_TestShape testShape1, UnityEngine.Collider object2Collider, ECS_TestShape testShape2)
        {
            hasCollider1 = object1Collider != null;
            hasCollider2 = object2Collider != null;
            collider1Shape = testShape1;
            collider2Shape = testShape2;

            if (hasCollider1)
            {
                test1Pos = object1Collider.transform.position;
                test1Rot = object1Collider.transform.rotation;

                // Before the system exists only the statics are stored. The blobs are then built
                // later by OnUpdate, with no reference collider.
                if (instance != null)
                {
                    // Invalidate has to come first. BuildCollider1 returns early while the old
                    // blob still IsCreated, so the new shape would otherwise be ignored.
                    instance.InvalidateCollider1();
                    instance.BuildCollider1(testShape1, object1Collider);
                }
            }
            if (hasCollider2)
            {
                test2Pos = object2Collider.transform.position;
                test2Rot = object2Collider.transform.rotation;

                if (instance != null)
                {
                    instance.InvalidateCollider2();
                    instance.BuildCollider2(testShape2, object2Collider);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void BuildCollider1(ECS_TestShape shape, UnityEngine.Collider refCollider)
        {
            // Builds only when the slot is empty. This keeps the blob stable across frames and
            // makes repeated OnUpdate calls cheap.
            if (instance != null && !collider1.IsCreated)
                collider1 = instance.BuildCollider(refCollider, shape);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void BuildCollider2(ECS_TestShape shape, UnityEngine.Collider refCollider)
        {
            if (instance != null && !collider2.IsCreated)
                collider2 = instance.BuildCollider(refCollider, shape);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvalidateCollider1()
        {
            // Disposing frees the blob memory. Resetting to default makes IsCreated false, which
            // is what re-enables building.
            if (collider1.IsCreated)
                collider1.Dispose();

            collider1 = default;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvalidateCollider2()
        {
            if (collider2.IsCreated)
                collider2.Dispose();

            collider2 = default;
        }

        /// <summary>
        /// Returns a new blob that the caller owns and must dispose. The primitive shapes ignore
        /// refCollider and use fixed unit-sized geometry centred on the local origin, so the test
        /// object's scale does not affect them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        BlobAssetReference<Collider> BuildCollider(UnityEngine.Collider refCollider, ECS_TestShape shape)
        {
            BlobAssetReference<Collider> ECSCollider = default;

            switch (shape)
            {
                case ECS_TestShape.Sphere:
                    // Radius 1 means a diameter of 2 in collider space.
                    SphereGeometry sphereGeo = new SphereGeometry() { Center = 0.0f, Radius = 1.0f };
                    ECSCollider = global::Unity.Physics.SphereCollider.Create(sphereGeo, CollisionFilter.Default, global::Unity.Physics.Material.Default);
                    break;

                case ECS_TestShape.Box:
                    // A 1x1x1 box with no bevel, axis-aligned in local space.
                    BoxGeometry boxGeo = new BoxGeometry() { BevelRadius = 0.0f, Center = 0.0f, Orientation = quaternion.identity, Size = new float3(1.0f, 1.0f, 1.0f) };
                    ECSCollider = global::Unity.Physics.BoxCollider.Create(boxGeo, CollisionFilter.Default, global::Unity.Physics.Material.Default);
                    break;

                case ECS_TestShape.Capsule:
                    // The segment runs from y=-0.5 to y=0.5, so with radius 1 the capsule spans
                    // y=-1.5 to y=1.5.
                    CapsuleGeometry capsuleGeo = new CapsuleGeometry() { Radius = 1.0f, Vertex0 = new float3(0, -.5f, 0), Vertex1 = new float3(0, .5f, 0) };
                    ECSCollider = global::Unity.Physics.CapsuleCollider.Create(capsuleGeo, CollisionFilter.Default, global::Unity.Physics.Material.Default);
                    break;

                // The four hull tiers share one path and differ only in the value passed to
                // CollectPointsOnCollider. The inline comments label larger values as cheaper
                // hulls.
                case ECS_TestShape.Hull:
                case ECS_TestShape.CheapHull1:
                case ECS_TestShape.CheapHull2:
                case ECS_TestShape.VeryCheapHull:
                    // This starts as default so that the finally block can tell whether allocation
                    // ever happened.
                    NativeArray<float3> points = default;
                    try
                    {
                        buildCollectPointsSampler.Begin();
                        List<float3> pointList = new List<float3>();

                        switch (shape)
                        {
                            case ECS_TestShape.Hull:
                                CollectPointsOnCollider(refCollider, 0.05f, pointList);       //Hull geometry
                                break;
                            case ECS_TestShape.CheapHull1:
                                CollectPointsOnCollider(refCollider, 0.5f, pointList);         //Cheap hull geometry
                                break;
                            case ECS_TestShape.CheapHull2:
                                CollectPointsOnCollider(refCollider, 1.0f, pointList);         //Cheaper hull geometry
                                break;
                            case ECS_TestShape.VeryCheapHull:
                                CollectPointsOnCollider(refCollider, 5.0f, pointList);         //Very cheap geometry
                                break;
                        }

                        // The managed list is copied into a TempJob NativeArray because
                        // ConvexCollider.Create takes native points. The array is disposed in
                        // finally even if creation throws.
                        points = new NativeArray<float3>(pointList.ToArray(), Allocator.TempJob);

                        buildCollectPointsSampler.End();

                        buildColliderSampler.Begin();
                        // The stopwatch covers only ConvexCollider.Create. Point collection is
                        // timed separately by buildCollectPointsSampler and is excluded from
                        // lastCreateTimeInMS.
                        Stopwatch createTimer = Stopwatch.StartNew();
                        ECSCollider = global::Unity.Physics.ConvexCollider.Create(points,
                                                                      ConvexHullGenerationParameters.Default,
                                                                      CollisionFilter.Default,
                                                                      global::Unity.Physics.Material.Default);
                        lastCreateTimeInMS = createTimer.Elapsed.TotalMilliseconds;
                        buildColliderSampler.End();
                    }
                    finally
                    {
                        // This is checked because an exception thrown before allocation leaves
                        // points at default, which must not be disposed.
                        if (points.IsCreated)
                            points.Dispose();
                    }
                    break;

                case ECS_TestShape.Point:
                    // A new NativeArray is zero-filled by default, so the hull is built from the
                    // single point (0,0,0) in collider space.
                    NativeArray<float3> point = new NativeArray<float3>(1, Allocator.TempJob);
                    ECSCollider = global::Unity.Physics.ConvexCollider.Create(point, ConvexHullGenerationParameters.Default, CollisionFilter.Default, global::Unity.Physics.Material.Default);
                    point.Dispose();
                    break;

                default:
                    // Any value outside the eight enum members ends up here.
                    throw new Exception("Unexpected shape!");
            }

            return ECSCollider;
        }

        /// <summary>
        /// Runs the distance job on the calling thread and returns a copy of its single result
        /// before the TempJob array is freed. maxDistance bounds the search, and the job falls back
        /// to col1WorldPos when no hit is found within it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ColliderDistanceResult CalculateDistanceBetweenColliders(BlobAssetReference<Collider> col1, float3 col1WorldPos, quaternion col1WorldRot, BlobAssetReference<Collider> col2, float3 col2WorldPos, quaternion col2WorldRot, float maxDistance)
        {
            var col1DistanceResult = new NativeArray<ColliderDistanceResult>(1, Allocator.TempJob);
            try
            {
                colliderDistanceSampler.Begin();
                Stopwatch distanceTimer = Stopwatch.StartNew();
                var job = new CalculateDistanceBetweenCollidersJob()
                {
                    Collider1 = col1,
                    Col1WorldPos = col1WorldPos,
                    Col1WorldRot = col1WorldRot,
                    Collider2 = col2,
                    Col2WorldPos = col2WorldPos,
                    Col2WorldRot = col2WorldRot,
                    MaxDistance = maxDistance,
                    Result = col1DistanceResult
                };

                // Run executes synchronously, so Result[0] can be read right after it.
                job.Run();

                colliderDistanceSampler.End();
                // The elapsed time is recorded after the sampler ends. It covers job setup and
                // Run, but not the result read or the dispose.
                lastDistTimeInMS = distanceTimer.Elapsed.TotalMilliseconds;

                return col1DistanceResult[0];
            }
            finally
            {
                // The array is disposed on both the return and the exception path. The returned
                // struct was already copied out.
                col1DistanceResult.Dispose();
            }
        }

        /// <summary>
        /// This does the same as CalculateDistanceBetweenColliders, but against a single
        /// world-space point. On a miss it returns the point itself as ClosestWorldPoint.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ColliderDistanceResult CalculateDistanceBetweenColliderAndPoint(BlobAssetReference<Collider> col, float3 colWorldPos, quaternion colWorldRot, float3 point, float maxDistance)
        {
            var colDistanceResult = new NativeArray<ColliderDistanceResult>(1, Allocator.TempJob);
            try
            {
                colliderDistanceSampler.Begin();
                Stopwatch distanceTimer = Stopwatch.StartNew();
                var job = new CalculateDistanceBetweenColliderAndPointJob()
                {
                    Collider = col,
                    ColliderWorldPos = colWorldPos,
                    ColliderWorldRot = colWorldRot,
                    Point = point,
                    MaxDistance = maxDistance,
                    Result = colDistanceResult
                };

                job.Run();

                colliderDistanceSampler.End();
                lastDistTimeInMS = distanceTimer.Elapsed.TotalMilliseconds;

                return colDistanceResult[0];
            }
            finally
            {
                colDistanceResult.Dispose();
            }
        }


        /// <summary>
        /// Returns only the signed distance. OnUpdate relies on this value being negative to flag
        /// overlap.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float DistanceBetweenColliders(BlobAssetReference<Collider> col1, float3 col1WorldPos, quaternion col1WorldRot, BlobAssetReference<Collider> col2, float3 col2WorldPos, quaternion col2WorldRot, float maxDistance = 100.0f)
        {
            return CalculateDistanceBetweenColliders(col1, col1WorldPos, col1WorldRot, col2, col2WorldPos, col2WorldRot, maxDistance).DistanceHit.Distance;
        }

        /// <summary>
        /// Despite the name, this returns the hit position from the point query, not a scalar
        /// distance. That position is in the collider's local space, because the job does not map
        /// DistanceHit.Position back to world.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float3 DistanceToCollider(BlobAssetReference<Collider> collider, float3 colliderWorldPos, quaternion colliderWorldRot, float3 testPoint)
        {
            return CalculateDistanceBetweenColliderAndPoint(collider, colliderWorldPos, colliderWorldRot, testPoint, 100.0f).DistanceHit.Position;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float3 ClosestPointOnCollider(BlobAssetReference<Collider> collider, float3 colliderWorldPos, quaternion colliderWorldRot, BlobAssetReference<Collider> testCollider, float3 testColliderWorldPos, quaternion testColliderWorldRot)
        {
            // The search is capped at 100 units. Beyond that, ClosestWorldPoint falls back to the
            // first collider's world position.
            return CalculateDistanceBetweenColliders(collider, colliderWorldPos, colliderWorldRot, testCollider, testColliderWorldPos, testColliderWorldRot, 100.0f).ClosestWorldPoint;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float3 ClosestPointOnCollider(BlobAssetReference<Collider> collider, float3 colliderWorldPos, quaternion colliderWorldRot, float3 testPoint)
        {
            return CalculateDistanceBetweenColliderAndPoint(collider, colliderWorldPos, colliderWorldRot, testPoint, 100.0f).ClosestWorldPoint;
        }

        /// <summary>
        /// Casts a world-space segment against one collider and returns the hit with its
        /// world-space position. This path has no sampler or timing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ColliderRaycastResult RaycastToCollider(BlobAssetReference<Collider> collider, float3 colliderWorldPos, quaternion colliderWorldRot, float3 rayStart, float3 rayEnd)
        {
            var col1ColliderRaycastResult = new NativeArray<ColliderRaycastResult>(1, Allocator.TempJob);
            try
            {
                var job = new RaycastAgainstColliderJob()
                {
                    Collider = collider,
                    ColliderWorldPos = colliderWorldPos,
                    ColliderWorldRot = colliderWorldRot,
                    RayStart = rayStart,
                    RayEnd = rayEnd,
                    Result = col1ColliderRaycastResult
                };

                job.Run();

                // On a miss, ClosestWorldPoint is rayStart and RayCastHit holds whatever CastRay
                // left in its out value.
                return col1ColliderRaycastResult[0];
            }
            finally
            {
                col1ColliderRaycastResult.Dispose();
            }
        }
    }


    /// <summary>
    /// Runs the comparison each frame. It switches the active test objects on shape changes, drives
    /// the ECS system by hand, computes PhysX marker positions with Collider.ClosestPoint and
    /// Physics.ComputePenetration, and then places, scales and colours the four markers.
    /// </summary>
    public class ECS_PhysicsTester : MonoBehaviour
    {
        [Header("SHAPE SELECTION")]
        public ECS_TestShape testShape1;
        public ECS_TestShape testShape2;

        [Header("TUNABLES")]
        public Vector3 camOffset;
        public float separation;
        public float markerScale;
        public float obj1RotateSpeed;
        public float obj2RotateSpeed;
        public float separationRate;
        public bool freezeRotation;
        public bool useClosestPointOnShape;
        public bool allowSkipConvexHullSimplify;

        [Header("OBJECTS")]
        public Transform[] testSpheres; //0
        public Transform[] testBoxes;   //1
        public Transform[] testCapsules;//2
        public Transform[] testHulls;   //3,4,5,6
        public Transform[] testPoints;  //7

        public GameObject collidersParent;
        public Transform physXMarker1, physXMarker2;
        public Transform ecsMarker1, ecsMarker2;

        public Text shape1Text;
        public Text shape2Text;
        public Text timingText;

        [Header("MATERIALS")]
        public Material defaultMaterial;
        public Material physXOverlapMaterial;
        public Material ecsOverlapMaterial;
        public Material agreementOverlapMaterial;
        public Material physXMarkerMaterial;
        public Material ecsMarkerMaterial;

        GameObject background;
        ECS_TestShape currentTestShape1, currentTestShape2;

        /// <summary>
        /// This field is not read or written by any method in this class.
        /// </summary>
        float time;

        public CustomSampler physXColliderDistanceSampler;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            // The same shapes are assigned to testShape1/2 and to the current* copies, so the
            // first Update does not see a change and skips the refresh.
            physXColliderDistanceSampler = CustomSampler.Create("PhysX Distance Sampler");

            testShape1 = ECS_TestShape.Capsule;
            testShape2 = ECS_TestShape.CheapHull2;
            currentTestShape1 = testShape1;
            currentTestShape2 = testShape2;

            background = GameObject.Find("BackDrop");

            // The system is marked DisableAutoCreation, so it must be created here. Creating it
            // runs OnCreate and sets instance, which lets the next call build both blobs
            // immediately.
            World.DefaultGameObjectInjectionWorld.GetOrCreateSystem<ECS_Physics_TestSystem>();
            ECS_Physics_TestSystem.RefreshColliderShapes(GetTestObject(testShape1, 0).GetComponent<UnityEngine.Collider>(), ECS_TestShape.VeryCheapHull,
                                           GetTestObject(testShape2, 0).GetComponent<UnityEngine.Collider>(), ECS_TestShape.CheapHull2);
        }

        /// <summary>
        /// Maps a shape to its scene object. Hull tiers ignore forIndex and use (int)type - 3. For
        /// example, CheapHull2 (5) gives testHulls[2] and Hull (6) gives testHulls[3].
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        Transform GetTestObject(ECS_TestShape type, int forIndex)
        {
            switch (type)
            {
                case ECS_TestShape.Sphere: return testSpheres[forIndex];
                case ECS_TestShape.Box: return testBoxes[forIndex];
                case ECS_TestShape.Capsule: return testCapsules[forIndex];
                case ECS_TestShape.VeryCheapHull:
                case ECS_TestShape.CheapHull1:
                case ECS_TestShape.CheapHull2:
                case ECS_TestShape.Hull: return testHulls[(int)type - (int)ECS_TestShape.VeryCheapHull];
                case ECS_TestShape.Point: return testPoints[forIndex];
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            // Changing the shape in the inspector hides the old object, shows the new one and
            // refreshes both sides. The new object's collider and current pose then replace the
            // ECS blob.
            ECS_TestShape newTestShape1 = testShape1;
            if (newTestShape1 != currentTestShape1)
            {
                ECS_TestShape oldTestShape1 = currentTestShape1;
                currentTestShape1 = newTestShape1;
                GetTestObject(oldTestShape1, 0).gameObject.SetActive(false);
                GetTestObject(testShape1, 0).gameObject.SetActive(true);

                ECS_Physics_TestSystem.RefreshColliderShapes(GetTestObject(testShape1, 0).GetComponent<UnityEngine.Collider>(), testShape1,
                                               GetTestObject(testShape2, 1).GetComponent<UnityEngine.Collider>(), testShape2);
            }

            ECS_TestShape newTestShape2 = testShape2;
            if (newTestShape2 != currentTestShape2)
            {
                ECS_TestShape oldTestShape2 = currentTestShape2;
                currentTestShape2 = newTestShape2;
                GetTestObject(oldTestShape2, 1).gameObject.SetActive(false);
                GetTestObject(testShape2, 1).gameObject.SetActive(true);

                ECS_Physics_TestSystem.RefreshColliderShapes(GetTestObject(testShape1, 0).GetComponent<UnityEngine.Collider>(), testShape1,
                                               GetTestObject(testShape2, 1).GetComponent<UnityEngine.Collider>(), testShape2);
            }

            // Options are copied into the statics before the manual Update, so OnUpdate sees this
            // frame's settings. instance must be non-null here, which Start ensures.
            ECS_Physics_TestSystem.useClosestPointOnShape = useClosestPointOnShape;
            ECS_Physics_TestSystem.allowSkipConvexHullSimplify = allowSkipConvexHullSimplify;
            ECS_Physics_TestSystem.instance.Update();

            ECS_TestShape shape1 = testShape1, shape2 = testShape2;

            Vector3 pos1 = GetTestObject(shape1, 0).transform.position;
            Vector3 pos2 = GetTestObject(shape2, 1).transform.position;
            Quaternion rot1 = GetTestObject(shape1, 0).transform.rotation;
            Quaternion rot2 = GetTestObject(shape2, 1).transform.rotation;

            Vector3 physX1 = pos1;
            Vector3 physX2 = pos2;
            Vector3 ecs1 = ECS_Physics_TestSystem.test1Pos;
            Vector3 ecs2 = ECS_Physics_TestSystem.test2Pos;

            // The direction runs from object 2 to object 1. For example, pos1=(0,0,2) and
            // pos2=(0,0,0) give mag=2 and dir=(0,0,1).
            float3 dist = pos1 - pos2;
            Vector3 v = dist;
            float mag = v.magnitude;
            // Coincident positions would divide by zero. The first PhysX marker's forward vector,
            // normally of length 1, is used in their place.
            if (mag == 0.0f)
            {
                v = physXMarker1.forward;
                mag = v.magnitude;
            }

            dist /= mag;
            float3 dir = dist;

            if (shape1 == ECS_TestShape.Point)
                physX1 = physX1;
            else
            {
                physXColliderDistanceSampler.Begin();
                // The PhysX reference point is the point on shape 1's collider that is closest to
                // object 2's centre.
                physX1 = GetTestObject(shape1, 0).GetComponent<UnityEngine.Collider>().ClosestPoint(pos2);
                UnityEngine.Physics.ComputePenetration(GetTestObject(shape1, 0).GetComponent<UnityEngine.Collider>(), pos1, rot1,
                                               GetTestObject(shape2, 1).GetComponent<UnityEngine.Collider>(), pos2, rot2,
                                               out _, out float physXOverlapDist);
                // By default the two PhysX markers sit 0.0001 apart along dir. The branches below
                // zero the gap where the markers should coincide.
                float physXSeparation = 0.0001f;

                if (shape2 == ECS_TestShape.Point)
                {
                    physX1 = pos2;
                }
                else if (shape1 == shape2)
                {
                    // Identical shapes are parked out of view, since the comparison is not
                    // meaningful for them.
                    physX1 = new Vector3(0.0f, -10.0f, 0.0f);       //Move it away because it is all overlapped and not useful
                    physXSeparation = 0.0f;
                }
                else if (physXOverlapDist < 0.0f)
                {
                    // When penetrating, the marker is pulled back from pos1. For example,
                    // physXOverlapDist=-0.2 gives an offset of 0.25 + (-0.1) = 0.15, so physX1 =
                    // pos1 - 0.15*dir.
                    physX1 = (float3)pos1 - dir * (.25f + physXOverlapDist * 0.5f);
                    physXSeparation = 0.0f;
                }

                physXColliderDistanceSampler.End();
                physX2 = (float3)physX1 + dir * physXSeparation;
            }

            if (shape1 == ECS_TestShape.Point)
                ecs1 = ecs1;
            else
                ecs1 = ECS_Physics_TestSystem.useClosestPointOnShape ? ECS_Physics_TestSystem.pointOnCollider2 : ECS_Physics_TestSystem.test1Pos;

            // The second ECS marker is offset by the tunable separation, while the second PhysX
            // marker uses physXSeparation.
            ecs2 = (float3)ecs1 + dir * separation;

            physXMarker1.transform.position = physX1;
            physXMarker2.transform.position = physX2;
            ecsMarker1.transform.position = ecs1;
            ecsMarker2.transform.position = ecs2;

            if (freezeRotation)
            {
                // All markers are snapped to identity rotation. Otherwise each marker yaws by
                // speed*deltaTime every frame, around its local Y axis because of the
                // right-multiply.
                physXMarker1.transform.rotation = physXMarker2.transform.rotation = ecsMarker1.transform.rotation = ecsMarker2.transform.rotation = Quaternion.identity;
            }
            else
            {
                physXMarker1.transform.rotation *= Quaternion.Euler(0.0f, Time.deltaTime * obj1RotateSpeed, 0.0f);
                physXMarker2.transform.rotation *= Quaternion.Euler(0.0f, Time.deltaTime * obj2RotateSpeed, 0.0f);
                ecsMarker1.transform.rotation *= Quaternion.Euler(0.0f, Time.deltaTime * obj1RotateSpeed, 0.0f);
                ecsMarker2.transform.rotation *= Quaternion.Euler(0.0f, Time.deltaTime * obj2RotateSpeed, 0.0f);
            }

            float physXMarkerScale = markerScale;
            float ecsMarkerScale = markerScale;
            // float3.Equals compares components exactly, so any difference at all, such as 0.0001
            // between the PhysX markers and a nonzero separation, counts as a mismatch.
            if (float3.Equals(ecs1, physX1) && (float3.Equals(ecs2, physX2)))
            {
                physXMarkerMaterial.SetColor("_Color", Color.white * .5f);
                ecsMarkerMaterial.SetColor("_Color", Color.white);
            }
            else
            {
                physXMarkerMaterial.SetColor("_Color", Color.grey * .5f);
                ecsMarkerMaterial.SetColor("_Color", Color.grey);

                // Mismatched markers are shown greyer and at twice the target scale.
                physXMarkerScale *= 2.0f;
                ecsMarkerScale *= 2.0f;
            }

            if (shape1 == ECS_TestShape.Point)
            {
                physXMarkerScale = 0.0f;
                ecsMarkerScale = 0.0f;
            }

            // Each frame the scale moves 10% of the remaining way toward its target. For example,
            // from 1 toward 2 it goes 1.1, then 1.19, and so on.
            physXMarker1.localScale = math.lerp(physXMarker1.localScale, new float3(physXMarkerScale, physXMarkerScale, physXMarkerScale), .1f);
            physXMarker2.localScale = math.lerp(physXMarker2.localScale, new float3(physXMarkerScale, physXMarkerScale, physXMarkerScale), .1f);
            ecsMarker1.localScale = math.lerp(ecsMarker1.localScale, new float3(ecsMarkerScale, ecsMarkerScale, ecsMarkerScale), .1f);
            ecsMarker2.localScale = math.lerp(ecsMarker2.localScale, new float3(ecsMarkerScale, ecsMarkerScale, ecsMarkerScale), .1f);

            // The background reflects only the ECS overlap flag.
            if (ECS_Physics_TestSystem.collidersOverlapping)
                background.GetComponent<Renderer>().material = agreementOverlapMaterial;
            else
                background.GetComponent<Renderer>().material = defaultMaterial;

            if (physXMarkerScale == 0 && ecsMarkerScale != 0)
            {
                shape1Text.text = "Point as Shape 1 is only supported in the ECS Distance Calculation";
                shape2Text.text = shape2.ToString();
            }
            else if (physXMarkerScale != 0 && ecsMarkerScale == 0)
            {
                shape1Text.text = shape1.ToString();
                shape2Text.text = "Point as Shape 2 is only supported in the ECS Distance Calculation";
            }
            else if (float3.Equals(ecs1, physX1) && (float3.Equals(ecs2, physX2)))
            {
                shape1Text.text = shape1.ToString();
                shape2Text.text = shape2.ToString();
            }
            else
            {
                // The reported number is the ECS marker spread minus the distance from the ECS
                // marker to the PhysX marker. For example, ecsDist 0.5 and physXDist 0.3 show
                // (0.20).
                float physXDist = math.length(ecs1 - physX1);
                float ecsDist = math.length(ecs1 - ecs2);
                shape1Text.text = shape1 + " - markers do not match (" + (ecsDist - physXDist).ToString("0.00") + ")";
                shape2Text.text = shape2.ToString();
            }

            // The ECS times are converted from milliseconds to nanoseconds by multiplying by
            // 1,000,000, so 0.0125 ms shows as 12500. The PhysX value comes from the sampler's
            // recorder.
            timingText.text = "Dist PhysX: " + physXColliderDistanceSampler.GetRecorder().elapsedNanoseconds.ToString() + " nsecs\nECS Dist: " + (ECS_Physics_TestSystem.lastDistTimeInMS * 1000000.0).ToString("0") + " nsecs\nECS Build: " + (ECS_Physics_TestSystem.lastCreateTimeInMS * 1000000.0).ToString("0") + " nsecs";
        }
    }

    /// <summary>
    /// Builds a sphere collider into Result[0]. The caller supplies an array with at least one
    /// element and takes ownership of the returned blob. No material argument is passed, unlike in
    /// BuildCollider.
    /// </summary>
    [BurstCompile]
    public struct CreateSphereColliderJob : IJob
    {
        [WriteOnly]
        public NativeArray<BlobAssetReference<Collider>> Result;
        [ReadOnly]
        public SphereGeometry SphereGeo;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute()
        {
            Result[0] = global::Unity.Physics.SphereCollider.Create(SphereGeo, CollisionFilter.Default);
        }
    }

    /// <summary>
    /// This matches CreateSphereColliderJob, but for a box. Result must have at least one element,
    /// and the caller disposes the blob.
    /// </summary>
    [BurstCompile]
    public struct CreateBoxColliderJob : IJob
    {
        [WriteOnly]
        public NativeArray<BlobAssetReference<Collider>> Result;
        [ReadOnly]
        public BoxGeometry BoxGeo;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute()
        {
            Result[0] = global::Unity.Physics.BoxCollider.Create(BoxGeo, CollisionFilter.Default);
        }
    }

    /// <summary>
    /// This matches CreateSphereColliderJob, but for a capsule. Result must have at least one
    /// element, and the caller disposes the blob.
    /// </summary>
    [BurstCompile]
    public struct CreateCapsuleColliderJob : IJob
    {
        [WriteOnly]
        public NativeArray<BlobAssetReference<Collider>> Result;
        [ReadOnly]
        public CapsuleGeometry CapsuleGeo;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute()
        {
            Result[0] = global::Unity.Physics.CapsuleCollider.Create(CapsuleGeo, CollisionFilter.Default);
        }
    }

    /// <summary>
    /// Builds a convex hull from Points using GenParams, with the default filter and material. The
    /// caller keeps Points alive until the job finishes and owns the blob written to Result[0].
    /// </summary>
    [BurstCompile]
    public struct CreateConvexHullColliderJob : IJob
    {
        [ReadOnly]
        public NativeArray<float3> Points;
        [ReadOnly]
        public ConvexHullGenerationParameters GenParams;
        [WriteOnly]
        public NativeArray<BlobAssetReference<Collider>> Result;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute()
        {
            Result[0] = global::Unity.Physics.ConvexCollider.Create(Points, GenParams, CollisionFilter.Default, global::Unity.Physics.Material.Default);
        }
    }

    /// <summary>
    /// Computes the distance between two posed colliders. Collider1 is expressed in Collider2's
    /// local space, and Collider2 is then queried.
    /// </summary>
    [BurstCompile]
    public struct CalculateDistanceBetweenCollidersJob : IJob
    {
        [ReadOnly]
        public BlobAssetReference<Collider> Collider1;

        [ReadOnly]
        public BlobAssetReference<Collider> Collider2;

        public float3 Col1WorldPos;
        public quaternion Col1WorldRot;

        public float3 Col2WorldPos;
        public quaternion Col2WorldRot;

        public float MaxDistance;

        [WriteOnly]
        public NativeArray<ColliderDistanceResult> Result;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void Execute()
        {
            // The pose of collider 1 relative to collider 2 is inverse(col2) * col1. For example,
            // with no rotation, col1 at (3,0,0) and col2 at (1,0,0) give a relative offset of
            // (2,0,0).
            var col2Transform = new RigidTransform(Col2WorldRot, Col2WorldPos);
            var queryContext = new ColliderDistanceInput
            {
                Collider = (Collider*)Collider1.GetUnsafePtr(),
                Transform = math.mul(math.inverse(col2Transform), new RigidTransform(Col1WorldRot, Col1WorldPos)),
                MaxDistance = MaxDistance
            };
            DistanceHit distanceHit;
            bool hasHit = Collider2.Value.CalculateDistance(queryContext, out distanceHit);
            // A hit beyond MaxDistance is treated like no hit. ClosestWorldPoint then falls back
            // to collider 1's world position, while DistanceHit is still returned as produced.
            if (!hasHit ||
                distanceHit.Distance > MaxDistance)
            {
                Result[0] = new ColliderDistanceResult
                {
                    DistanceHit = distanceHit,
                    ClosestWorldPoint = Col1WorldPos
                };
            }
            else
            {
                Result[0] = new ColliderDistanceResult
                {
                    DistanceHit = distanceHit,
                    ClosestWorldPoint = math.transform(col2Transform, distanceHit.Position)
                };
            }
        }
    }

    /// <summary>
    /// Computes the distance from a world-space point to a posed collider. The point is first moved
    /// into the collider's local space, and the hit position is then mapped back to world space.
    /// </summary>
    [BurstCompile]
    public struct CalculateDistanceBetweenColliderAndPointJob : IJob
    {
        [ReadOnly]
        public BlobAssetReference<Collider> Collider;

        public float3 ColliderWorldPos;
        public quaternion ColliderWorldRot;

        public float3 Point;

        public float MaxDistance;

        [WriteOnly]
        public NativeArray<ColliderDistanceResult> Result;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute()
        {
            var colliderTransform = new RigidTransform(ColliderWorldRot, ColliderWorldPos);
            var queryContext = new PointDistanceInput
            {
                Position = math.transform(math.inverse(colliderTransform), Point),
                MaxDistance = MaxDistance,
                Filter = CollisionFilter.Default
            };

            bool hasHit = Collider.Value.CalculateDistance(queryContext, out DistanceHit dHit);
            if (!hasHit ||
                dHit.Distance > MaxDistance)
            {
                // When there is no hit, or the hit is beyond MaxDistance, ClosestWorldPoint is the
                // query point itself.
                Result[0] = new ColliderDistanceResult
                {
                    DistanceHit = dHit,
                    ClosestWorldPoint = Point
                };
            }
            else
            {
                // These fields are reset because the query runs on a bare collider, not within a
                // physics world, so no real body index or sub-collider key applies.
                dHit.RigidBodyIndex = 0;
                dHit.ColliderKey = default;

                Result[0] = new ColliderDistanceResult
                {
                    DistanceHit = dHit,
                    ClosestWorldPoint = math.transform(colliderTransform, dHit.Position)
                };
            }
        }
    }

    /// <summary>
    /// Casts a world-space segment against one posed collider. Both endpoints are moved into
    /// collider space, and the hit position is mapped back to world space.
    /// </summary>
    [BurstCompile]
    public struct RaycastAgainstColliderJob : IJob
    {
        [ReadOnly]
        public BlobAssetReference<Collider> Collider;

        public float3 ColliderWorldPos;
        public quaternion ColliderWorldRot;

        public float3 RayStart;
        public float3 RayEnd;

        [WriteOnly]
        public NativeArray<ColliderRaycastResult> Result;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Execute()
        {
            var colliderTransform = new RigidTransform(ColliderWorldRot, ColliderWorldPos);
            var worldToCollider = math.inverse(colliderTransform);
            RaycastInput ecsRayInput = new RaycastInput { Start = math.transform(worldToCollider, RayStart), End = math.transform(worldToCollider, RayEnd), Filter = CollisionFilter.Default };
            global::Unity.Physics.RaycastHit ecsRaycastHit;
            bool hasHit = Collider.Value.CastRay(ecsRayInput, out ecsRaycastHit);
            if (hasHit)
            {
                Result[0] = new ColliderRaycastResult
                {
                    RayCastHit = ecsRaycastHit,
                    ClosestWorldPoint = math.transform(colliderTransform, ecsRaycastHit.Position)
                };
            }
            else
            {
                // On a miss, RayCastHit is whatever CastRay wrote, and the world point falls back
                // to RayStart.
                Result[0] = new ColliderRaycastResult
                {
                    RayCastHit = ecsRaycastHit,
                    ClosestWorldPoint = RayStart
                };
            }
        }
    }

    /// <summary>
    /// A signed distance hit together with the world-space point the jobs derive from it, or the
    /// fallback position described in each job.
    /// </summary>
    public struct ColliderDistanceResult
    {
        public DistanceHit DistanceHit;
        public float3 ClosestWorldPoint;
    }

    /// <summary>
    /// A raycast hit together with the world-space hit position, or RayStart on a miss.
    /// </summary>
    public struct ColliderRaycastResult
    {
        public global::Unity.Physics.RaycastHit RayCastHit;
        public float3 ClosestWorldPoint;
    }

}
