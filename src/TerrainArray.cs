/*
 * Stores vertices in an array that doubles in size when full, with Count giving the number of
 * slots in use, so verts can be passed to the device together with Count. removeFromEnd shortens
 * the list by moving Count back.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

namespace PigsCantFly
{
    public class TerrainArray
    {
        public VertexColorDualTexture[] verts;
        private int next;

        public TerrainArray(int size)
        {
            verts = new VertexColorDualTexture[size];
        }

        public void Add(VertexColorDualTexture v)
        {
            // Doubling means an array of 4 grows to 8, so adding a vertex costs constant time on
            // average.
            if(next >= verts.Length)
                Array.Resize(ref verts, verts.Length * 2);
            verts[next++] = v;
        }

        public int Count
        {
            get
            {
                return next;
            }
        }

        public VertexColorDualTexture this[int i]
        {
            get
            {
                return verts[i];
            }
        }

        public void removeFromEnd(int count)
        {
            // Entries past Count are not cleared, and later Adds overwrite them. The clamp keeps
            // Count from dropping below zero when count is larger than it.
            this.next -= count;
            if (next <= 0)
            {
                next = 0;
            }
        }
    }
}
