/*
 * Draws a ribbon trail behind a moving point. setPosition appends a point whose opacity comes from
 * its height, and drops the oldest point once the trail exceeds maxLength. Draw extrudes the
 * stored points sideways in the XY plane into a triangle strip and renders it with the
 * StreamerEffect shader and the game camera. Update does nothing, so the trail only changes when
 * setPosition is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace PigsCantFly
{
    public class Streamer
    {
        /// <summary>
        /// X, Y and Z hold a trail point and W holds its opacity, ordered oldest first.
        /// </summary>
        protected List<Vector4> positions = new List<Vector4>();
        protected Vector3 velocity;
        protected int maxLength;
        protected float width;
        protected Texture2D texture;
        public Color color;
        protected string texName;
        protected Effect effect;

        public float fadeRate = 1;
        public float drag = 0.95f;

        public Streamer()
        {
            // Leaves positions empty and texture null. Draw skips until setPosition has added
            // three points.
            effect = Game1.game.Content.Load<Effect>("StreamerEffect");
        }

        public Streamer(string tex, Vector3 start, Vector3 vel, float wide, int length, Color col)
        {

            positions.Add(new Vector4(start, 0));

            velocity = vel;
            // An empty or null name skips loading, so the ribbon is drawn with no texture bound.
            if (tex != "" && tex != null)
            {
                texture = Game1.game.Content.Load<Texture2D>(tex);
            }
            texName = tex;
            color = col;
            width = wide;
            maxLength = length;

            effect = Game1.game.Content.Load<Effect>("StreamerEffect");
        }

        public void Update(TimeSpan time)
        {
        }

        Vector3 getVec3(Vector4 v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }

        public void Draw(TimeSpan time)
        {
            if (positions.Count < 3)
                return;

            VertexPositionColorTexture[] v = new VertexPositionColorTexture[positions.Count * 2];
            Vector3 n = Vector3.UnitZ;
            Vector3 perp;
            Vector3 tang = getVec3(positions[1] - positions[0]);
            if (tang.LengthSquared() != 0)
                tang.Normalize();
            // Crossing with +Z gives the sideways direction in XY. A segment along +X yields (0,
            // -1, 0), so with width 10 the two vertices sit 10 units below and 10 units above the
            // point.
            Vector3.Cross(ref tang, ref n, out perp);

            v[0].Position = getVec3(positions[0]) + (perp * width);
            v[1].Position = getVec3(positions[0]) - (perp * width);
            v[0].TextureCoordinate.X = 0;
            v[1].TextureCoordinate.X = 0;
            v[0].TextureCoordinate.Y = 0;
            v[1].TextureCoordinate.Y = 1;

            for(int c = 1; c < positions.Count; c++)
            {
                tang = getVec3(positions[c] - positions[c - 1]);
                // A zero-length segment repeats the previous point's vertices, so that a zero
                // vector is never normalized.
                if (tang.LengthSquared() != 0)
                {
                    tang.Normalize();

                    Vector3.Cross(ref tang, ref n, out perp);

                    v[c * 2].Position = getVec3(positions[c]) + (perp * width);
                    v[c * 2 + 1].Position = getVec3(positions[c]) - (perp * width);
                    // U runs along the trail as c divided by the point count. V is 0 on one side
                    // of the ribbon and 1 on the other.
                    v[c * 2].TextureCoordinate.X = (float)c / positions.Count;
                    v[c * 2 + 1].TextureCoordinate.X = v[c * 2].TextureCoordinate.X;
                    v[c * 2].TextureCoordinate.Y = 0;
                    v[c * 2 + 1].TextureCoordinate.Y = 1;
                    v[c * 2].Color = new Color(1, 1, 1, positions[c].W);
                    v[c * 2 + 1].Color = new Color(1, 1, 1, positions[c].W);
                }
                else
                {
                    v[c * 2] = v[c * 2 - 2];
                    v[c * 2 + 1] = v[c * 2 - 1];
                }
            }


            Game1.game.GraphicsDevice.Textures[0] = texture;
            Game1.game.GraphicsDevice.BlendState = BlendState.Additive;
            // Depth is tested but not written, so the trail does not hide anything drawn after it.
            Game1.game.GraphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            
            effect.Parameters["WVP"].SetValue(Game1.game.camera.View * Game1.game.camera.Projection);
            effect.Parameters["Color"].SetValue(color.ToVector4());
            effect.CurrentTechnique.Passes[0].Apply();

            // The strip's 2n vertices form 2n - 2 triangles.
            Game1.game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleStrip, v, 0, v.Length - 2);

            // Blend and depth states are put back to their defaults for later opaque drawing.
            Game1.game.GraphicsDevice.BlendState = BlendState.Opaque;
            Game1.game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        }

        public void setPosition(Vector3 position, float minHeight)
        {
            // Opacity rises with height above minHeight: 0 at 200 units up, 0.5 at 1200, and 1 at
            // 2200. Values outside 0 to 1 are clamped when Draw packs them into a Color.
            float alpha = (position.Y - minHeight - 200) / 2000;
            
            positions.Add(new Vector4(position, alpha));
            // Keeps at most maxLength points by dropping the oldest.
            if (positions.Count > maxLength)
                positions.RemoveAt(0);
        }

    }
}
