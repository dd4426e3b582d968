// The host's part that Unity plays for the tester: lays out the scene, calls Start, then Update frame by frame,
// and prints what the tester shows. Usage: dotnet run --project example -- [x y z of the hull object]
using System;
using System.Globalization;
using Jitter2.Collision.Shapes;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using Material = UnityEngine.Material;

namespace SELRENEX.Unity.Game
{
    public static class Program
    {
        /// <summary>
        /// Builds the scene, sends Start once, then runs three frames, each with a fixed 1/60 s
        /// step, one Update and a printout. After the third frame it disposes the world.
        /// </summary>
        public static void Main(string[] args)
        {
            Vector3 hullPosition = new Vector3(2.0f, 0.0f, 0.0f);     //Apart from the capsule at the origin
            // Only exactly three arguments replace the default (2, 0, 0); any other count keeps
            // it. InvariantCulture makes "0.5" parse with a dot whatever the machine's locale. A
            // malformed number throws FormatException before any scene exists.
            if (args.Length == 3)
                hullPosition = new Vector3(float.Parse(args[0], CultureInfo.InvariantCulture), float.Parse(args[1], CultureInfo.InvariantCulture), float.Parse(args[2], CultureInfo.InvariantCulture));

            // Registered as the default world before the scene is built and Start is sent.
            // Disposing it at the end destroys the systems created in it and clears this static
            // again.
            World.DefaultGameObjectInjectionWorld = new World("Default World");
            ECS_PhysicsTester tester = BuildScene(hullPosition);
            // Start runs once and before any Update, as in Unity. SendMessage finds it by
            // reflection on each MonoBehaviour of the object, even if private, and skips a
            // component that lacks it.
            tester.gameObject.SendMessage("Start");

            for (int frame = 1; frame <= 3; frame++)
            {
                // A fixed step rather than measured time, so every run of this host sees the same
                // three frames.
                Time.deltaTime = 1.0f / 60.0f;
                tester.gameObject.SendMessage("Update");

                Console.WriteLine("Frame " + frame);
                Console.WriteLine("  " + tester.shape1Text.text);
                Console.WriteLine("  " + tester.shape2Text.text);
                // Indents the timing text's extra lines under the frame heading, so "a\nb" prints
                // as "  a\n  b".
                Console.WriteLine("  " + tester.timingText.text.Replace("\n", "\n  "));
                Console.WriteLine("  PhysX markers " + tester.physXMarker1.position + " " + tester.physXMarker2.position + ", ECS markers " + tester.ecsMarker1.position + " " + tester.ecsMarker2.position);
                // Find returns the object last created under that name, here the only BackDrop
                // from BuildScene. The printed name shows which of the named materials its
                // renderer holds after the frame, starting from Default.
                Console.WriteLine("  BackDrop: " + GameObject.Find("BackDrop").GetComponent<Renderer>().material.name);
            }

            // Calls OnDestroy on every system the world created and sets
            // DefaultGameObjectInjectionWorld back to null.
            World.DefaultGameObjectInjectionWorld.Dispose();
        }

        // The scene the tester's fields expect, each shape's collider the size of its ECS shape: the first of each pair
        // at the origin, the second and the hull objects at hullPosition
        public static ECS_PhysicsTester BuildScene(Vector3 hullPosition)
        {
            ECS_PhysicsTester tester = new GameObject("ECS Physics Tester").AddComponent<ECS_PhysicsTester>();
            tester.testSpheres = new[] { Shape("Sphere 1", new SphereShape(1.0f), new Vector3()), Shape("Sphere 2", new SphereShape(1.0f), hullPosition) };
            tester.testBoxes = new[] { Shape("Box 1", new BoxShape(1.0f), new Vector3()), Shape("Box 2", new BoxShape(1.0f), hullPosition) };
            // Jitter2 capsule of radius 1 and length 1.
            tester.testCapsules = new[] { Shape("Capsule 1", new CapsuleShape(1.0f, 1.0f), new Vector3()), Shape("Capsule 2", new CapsuleShape(1.0f, 1.0f), hullPosition) };
            // Four hull objects, all the same 1 by 2 by 1 box at hullPosition.
            tester.testHulls = new Transform[4];
            for (int i = 0; i < tester.testHulls.Length; i++)
                tester.testHulls[i] = Shape("Hull " + i, new BoxShape(1.0f, 2.0f, 1.0f), hullPosition);
            // Points are spheres of radius 0.01, so each collider has almost no extent.
            tester.testPoints = new[] { Shape("Point 1", new SphereShape(0.01f), new Vector3()), Shape("Point 2", new SphereShape(0.01f), hullPosition) };
            tester.collidersParent = new GameObject("Colliders");

            // Bare transforms at the origin; only their positions are printed each frame.
            tester.physXMarker1 = new GameObject("PhysX Marker 1").transform;
            tester.physXMarker2 = new GameObject("PhysX Marker 2").transform;
            tester.ecsMarker1 = new GameObject("ECS Marker 1").transform;
            tester.ecsMarker2 = new GameObject("ECS Marker 2").transform;

            tester.shape1Text = new GameObject("Shape 1 Text").AddComponent<Text>();
            tester.shape2Text = new GameObject("Shape 2 Text").AddComponent<Text>();
            tester.timingText = new GameObject("Timing Text").AddComponent<Text>();

            // The stub's SetColor does nothing, so these names are the only way the printout tells
            // the materials apart.
            tester.defaultMaterial = new Material { name = "Default" };
            tester.physXOverlapMaterial = new Material { name = "PhysX Overlap" };
            tester.ecsOverlapMaterial = new Material { name = "ECS Overlap" };
            tester.agreementOverlapMaterial = new Material { name = "Agreement Overlap" };
            tester.physXMarkerMaterial = new Material { name = "PhysX Marker" };
            tester.ecsMarkerMaterial = new Material { name = "ECS Marker" };
            new GameObject("BackDrop").AddComponent<Renderer>().material = tester.defaultMaterial;

            //As set in the inspector
            tester.separation = 0.0001f;
            tester.markerScale = 0.1f;
            tester.obj1RotateSpeed = 30.0f;
            tester.obj2RotateSpeed = -30.0f;
            tester.useClosestPointOnShape = true;
            return tester;
        }

        /// <summary>
        /// Every shape object gets an identity rotation and unit scale. Only the transform's
        /// position and rotation pose the Jitter2 shape in the stub collider's bounds and
        /// ClosestPoint queries.
        /// </summary>
        static Transform Shape(string name, RigidBodyShape shape, Vector3 position)
        {
            GameObject shapeObject = new GameObject(name);
            shapeObject.AddComponent<UnityEngine.Collider>().shape = shape;
            shapeObject.transform.position = position;
            return shapeObject.transform;
        }
    }
}
