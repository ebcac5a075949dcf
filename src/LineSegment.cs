/*
 * Holds a segment's endpoints; Calculate then sets its angle from +X, its unit direction, and a
 * normal turned 90 degrees counterclockwise in XY. A zero-length segment keeps a zero direction.
 */
using System;
using Microsoft.Xna.Framework;

namespace PigsCantFly
{
    public struct LineSegment
    {
        public Vector3 start;
        public Vector3 end;
        public Vector3 dir, norm;
        public float angle;

        public void Calculate()
        {
            dir = end - start;
            angle = (float)Math.Atan2(dir.Y, dir.X);
            if (dir.LengthSquared() != 0)
            {
                dir.Normalize();
            }

            norm = new Vector3(-dir.Y, dir.X, 0);
        }
    }
}
