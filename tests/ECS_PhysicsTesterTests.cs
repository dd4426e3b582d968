using SELRENEX.Unity.Game;
using Unity.Entities;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ECS_PhysicsTesterTests
    {
        // Start, then two frames, on the example's scene with a new default world
        static ECS_PhysicsTester RunFrames(Vector3 hullPosition)
        {
            // A fresh default world for each run, set before the scene is built, so nothing is
            // left over from an earlier run.
            World.DefaultGameObjectInjectionWorld = new World("Test World");
            ECS_PhysicsTester tester = Program.BuildScene(hullPosition);
            // Start has to go out before the Updates, because the assertions read state that the
            // frames fill in.
            tester.gameObject.SendMessage("Start");
            tester.gameObject.SendMessage("Update");
            tester.gameObject.SendMessage("Update");
            return tester;
        }

        [Fact]
        public void TesterFrameShowsTheComparison()
        {
            //Far apart: the PhysX marker on the capsule (radius 1) facing the hull object, the ECS one on its very cheap hull (corners pulled in to 1/sqrt(3))
            ECS_PhysicsTester tester = RunFrames(new Vector3(4, 0, 0));
            Assert.Same(tester.defaultMaterial, GameObject.Find("BackDrop").GetComponent<Renderer>().material);
            Assert.Equal("CheapHull2", tester.shape2Text.text);
            Assert.StartsWith("Capsule - markers do not match", tester.shape1Text.text);
            // The capsule's radius-1 surface faces the hull at x = 4, so the PhysX marker sits at
            // (1,0,0).
            Assert.True((tester.physXMarker1.position - new Vector3(1, 0, 0)).magnitude < 0.01f, tester.physXMarker1.position.ToString());
            // 1/sqrt(3) is about 0.577, checked to two decimal places.
            Assert.Equal(0.577f, tester.ecsMarker1.position.x, 2);

            //Shapes changed in the inspector during play: the ECS colliders are rebuilt from shape 1's and shape 2's own objects
            tester.testShape2 = ECS_TestShape.Box;
            tester.gameObject.SendMessage("Update");
            tester.testShape1 = ECS_TestShape.Sphere;
            tester.gameObject.SendMessage("Update");
            Assert.Equal("Box", tester.shape2Text.text);
            // With shape 1 now a unit sphere at the origin, the ECS marker also lands on (1,0,0).
            Assert.True((tester.ecsMarker1.position - new Vector3(1, 0, 0)).magnitude < 0.01f, tester.ecsMarker1.position.ToString());
            Assert.Same(tester.defaultMaterial, GameObject.Find("BackDrop").GetComponent<Renderer>().material);
            // Disposing the world clears the static system instance, and that must happen before
            // the next run replaces the default world.
            World.DefaultGameObjectInjectionWorld.Dispose();
            Assert.Null(ECS_Physics_TestSystem.instance);

            //Moved to overlap the capsule
            tester = RunFrames(new Vector3(1, 0, 0));
            // At x = 1 the hull overlaps the capsule, so the backdrop switches to the overlap
            // material.
            Assert.Same(tester.agreementOverlapMaterial, GameObject.Find("BackDrop").GetComponent<Renderer>().material);
            World.DefaultGameObjectInjectionWorld.Dispose();
            Assert.Null(ECS_Physics_TestSystem.instance);
        }
    }
}
