using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;

namespace SELRENEX.Unity.Game
{
    partial class ECS_Physics_TestSystem : ComponentSystem
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        void CollectPointsOnCollider(UnityEngine.Collider refCollider, float spacing, List<float3> pointList)
        {
            Bounds bounds = refCollider.bounds;
            Vector3 size = bounds.max - bounds.min;

            //Step over the bounds at no more than the spacing, always taking both ends of each axis
            int stepsX = Math.Max(1, (int)Math.Ceiling(size.x / spacing));
            int stepsY = Math.Max(1, (int)Math.Ceiling(size.y / spacing));
            int stepsZ = Math.Max(1, (int)Math.Ceiling(size.z / spacing));

            for (int x = 0; x <= stepsX; x++)
                for (int y = 0; y <= stepsY; y++)
                    for (int z = 0; z <= stepsZ; z++)
                    {
                        //Only the grid points on the bounds' surface
                        if (x != 0 && x != stepsX && y != 0 && y != stepsY && z != 0 && z != stepsZ)
                            continue;

                        Vector3 gridPoint = bounds.min + new Vector3(size.x * x / stepsX, size.y * y / stepsY, size.z * z / stepsZ);

                        //Onto the collider, relative to its transform as the ECS collider is placed there
                        pointList.Add(refCollider.transform.InverseTransformPoint(refCollider.ClosestPoint(gridPoint)));
                    }
        }
    }
}
