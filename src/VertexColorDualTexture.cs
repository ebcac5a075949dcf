/*
 * Defines a vertex layout with a position, a packed colour and two texture coordinate sets, used
 * by TerrainArray. The static constructor builds the declaration once, and the device reads it
 * through IVertexType.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace PigsCantFly
{
    public struct VertexColorDualTexture : IVertexType
    {
        public Vector3 Position;
        public Color Color;
        public Vector2 UV1;
        public Vector2 UV2;

        public static readonly VertexDeclaration VertexDeclaration;

        public VertexColorDualTexture(Vector3 pos, Color col, Vector2 uv1)
        {
            Position = pos;
            Color = col;
            UV1 = uv1;
            // Both coordinate sets start out equal; a caller can set UV2 afterwards.
            UV2 = uv1;
        }

        VertexDeclaration IVertexType.VertexDeclaration
        {
            get { return VertexDeclaration; }
        }

        static VertexColorDualTexture()
        {
            // The byte offsets follow the field order: a 12-byte position, a 4-byte colour at 12,
            // UV1 at 16 and UV2 at 24, for 32 bytes in all.
            VertexElement[] elements = new VertexElement[]
            {
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
                new VertexElement(16, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 1)
            };

            VertexDeclaration = new VertexDeclaration(elements);
        }
    }
}
