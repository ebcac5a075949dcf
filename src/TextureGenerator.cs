/*
 * Builds a random, wavy, striped texture on the GPU. Generate lays out side-by-side colour stripes
 * across X as a 512-unit square mesh of quads, and marks which vertices lie on the outer border.
 * distortMesh picks a tilt angle and a wave, and shifts every other vertex sideways. Draw renders
 * the mesh tiled into temp, then scales that into the 512x512 currentTexture. All state is static
 * and shared, so each Generate replaces the previous texture and mesh, and the converted flag
 * limits Draw to rendering once per Generate.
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
    class Stripe
    {
        public Vector3 start;
        public Vector3 end;
        public Color color;
    }   
    
    public static class TextureGenerator
    {
        /// <summary>
        /// currentTexture holds the finished result. temp is the intermediate target, sized in
        /// distortMesh.
        /// </summary>
        public static RenderTarget2D currentTexture;
        public static RenderTarget2D temp;
        /// <summary>
        /// False from Generate until Draw has rendered. Later Draw calls return without drawing.
        /// </summary>
        public static bool converted = false;
        static int resolution = 512;

        static int width = 0;
        static int height = 0;
        static float stripeWidth = 0;
        static List<Stripe> stripes = new List<Stripe>();
        static BasicEffect effect;
        /// <summary>
        /// Six vertices per quad, forming two triangles that share a diagonal. canDistort holds one
        /// flag per vertex at the same index.
        /// </summary>
        static List<VertexPositionColor> verts = new List<VertexPositionColor>();
        static List<bool> canDistort = new List<bool>();
        /// <summary>
        /// Tilt chosen in distortMesh. In this class it only sets the size of temp.
        /// </summary>
        public static float rotation = 0;

        public static void Generate()
        {
            currentTexture = new RenderTarget2D(Game1.game.GraphicsDevice, resolution, resolution);
            converted = false;
            verts.Clear();
            canDistort.Clear();

            effect = new BasicEffect(Game1.game.GraphicsDevice);
            effect.VertexColorEnabled = true;

            // Next(3, 7) gives 3 to 6 stripes. With 4 stripes each one is 128 units wide, and
            // every stripe is cut into 30 rows of about 17.07 units.
            int numStripes = Game1.random.Next(3, 7);
            stripeWidth = resolution / (float)numStripes;
            float stripeSegments = 30;
            float segmentWidth = resolution / stripeSegments;

            // Hue is 0 to 359, and saturation and value are 50 to 100 percent, so no colour falls
            // below half saturation or brightness.
            Color col1 = hsvToRgb(Game1.random.Next(360), Game1.random.Next(50, 101), Game1.random.Next(50, 101));
            for (int c = 0; c < numStripes; c++)
            {
                Color col;
                // The first and last stripes share one colour, so the stripes that meet at the
                // seam match when the texture repeats across X.
                if(c == 0 || c == numStripes - 1)
                    col = col1;
                else
                    col = hsvToRgb(Game1.random.Next(360), Game1.random.Next(50, 101), Game1.random.Next(50, 101));

                for (int i = 0; i < stripeSegments; i++)
                {
                    canDistort.Add(true);
                    canDistort.Add(true);
                    canDistort.Add(true);

                    canDistort.Add(true);
                    canDistort.Add(true);
                    canDistort.Add(true);

                    // vertPos indexes the quad's last vertex, so vertPos - 5 through vertPos - 0
                    // are vertices 0 to 5 in the order added below. Vertices 0 and 3 are at
                    // left-bottom, 1 at left-top, 2 and 4 at right-top, and 5 at right-bottom.
                    int vertPos = canDistort.Count - 1;

                    // Freezing the left-edge vertices of the first stripe and the right-edge
                    // vertices of the last stripe keeps the square's side borders straight.
                    if (c == 0)
                    {
                        canDistort[vertPos - 5] = false;
                        canDistort[vertPos - 4] = false;
                        canDistort[vertPos - 2] = false;
                    }
                    else if (c == numStripes - 1)
                    {
                        canDistort[vertPos - 3] = false;
                        canDistort[vertPos - 1] = false;
                        canDistort[vertPos - 0] = false;
                    }
                    // In the same way, the bottom row of the first segment and the top row of the
                    // last segment stay put. The whole outer border keeps its shape, so
                    // neighbouring tiles meet without gaps.
                    if (i == 0)
                    {
                        canDistort[vertPos - 5] = false;
                        canDistort[vertPos - 2] = false;
                        canDistort[vertPos - 0] = false;
                    }
                    else if (i == stripeSegments - 1f)
                    {
                        canDistort[vertPos - 4] = false;
                        canDistort[vertPos - 3] = false;
                        canDistort[vertPos - 1] = false;
                    }

                    verts.Add(new VertexPositionColor(new Vector3(c * stripeWidth, i * segmentWidth, 0), col));
                    verts.Add(new VertexPositionColor(new Vector3(c * stripeWidth, (i + 1) * segmentWidth, 0), col));
                    verts.Add(new VertexPositionColor(new Vector3((c + 1) * stripeWidth, (i + 1) * segmentWidth, 0), col));

                    verts.Add(new VertexPositionColor(new Vector3(c * stripeWidth, i * segmentWidth, 0), col));
                    verts.Add(new VertexPositionColor(new Vector3((c + 1) * stripeWidth, (i + 1) * segmentWidth, 0), col));
                    verts.Add(new VertexPositionColor(new Vector3((c + 1) * stripeWidth, i * segmentWidth, 0), col));
                }
            }

            distortMesh();
            Draw();
        }

        static void distortMesh()
        {
            // 10% of the time the tilt is 1.57 radians, about a quarter turn. Otherwise it falls
            // between 0 and -0.99 radians.
            if (Game1.random.Next(100) < 10)
                rotation = 1.57f;
            else
                rotation = -(Game1.random.Next(100) * 0.01f);
            // The bounding box of the square's four rotated corners sets the size of temp. With
            // rotation -0.5, each side is 512 * (cos 0.5 + sin 0.5), about 694, so temp is 694 by
            // 694.
            Matrix rot = Matrix.CreateRotationZ(-rotation);

            Vector3 v1 = Vector3.Transform(new Vector3(-resolution * 0.5f, -resolution * 0.5f, 0), rot);
            Vector3 v2 = Vector3.Transform(new Vector3(resolution * 0.5f, -resolution * 0.5f, 0), rot);
            Vector3 v3 = Vector3.Transform(new Vector3(resolution * 0.5f, resolution * 0.5f, 0), rot);
            Vector3 v4 = Vector3.Transform(new Vector3(-resolution * 0.5f, resolution * 0.5f, 0), rot);

            float minX = Math.Min(v1.X, Math.Min(v2.X, Math.Min(v3.X, v4.X)));
            float maxX = Math.Max(v1.X, Math.Max(v2.X, Math.Max(v3.X, v4.X)));
            float minY = Math.Min(v1.Y, Math.Min(v2.Y, Math.Min(v3.Y, v4.Y)));
            float maxY = Math.Max(v1.Y, Math.Max(v2.Y, Math.Max(v3.Y, v4.Y)));

            width = (int)(maxX - minX);
            height = (int)(maxY - minY);
            if (temp != null)
                temp.Dispose();
            temp = new RenderTarget2D(Game1.game.GraphicsDevice, width, height);

            // waveLen is 0.01 to 0.0397 per unit, and waveHeight is 0.1 to 0.397 of a stripe
            // width. With 128-unit stripes and waveHeight 0.3, vertices move by up to 38.4 units.
            float waveLen = 0.01f + Game1.random.Next(100) * 0.01f * 0.03f;
            float waveHeight = Game1.random.Next(100) * 0.01f * 0.3f + 0.1f;
            
            for (int c = 0; c < verts.Count; c++)
            {
                VertexPositionColor v = verts[c];
                if (canDistort[c])
                {
                    // The offset depends only on a vertex's own position, so duplicate vertices
                    // shared by neighbouring quads move together and the mesh opens no cracks.
                    // Only X changes, so every row keeps its height.
                    v.Position.X += (float)(Math.Sin(v.Position.Y * waveLen) * Math.Cos(v.Position.X * waveLen)) * stripeWidth * waveHeight;
                }
                // VertexPositionColor is a struct, so the modified copy has to be written back
                // into the list.
                verts[c] = v;
            }
        }

        public static void Draw()
        {
            if (!converted && temp != null)
            {
                Game1.game.GraphicsDevice.SetRenderTarget(temp);

                // The view is one unit up Z looking at the origin, inside an orthographic volume
                // of width by height centred on the origin.
                effect.View = Matrix.CreateLookAt(Vector3.UnitZ, Vector3.Zero, Vector3.UnitY);
                effect.Projection = Matrix.CreateOrthographic(width, height, 0.1f, 500);

                // The mesh covers 0 to 512 on each axis. A 9 by 9 grid of copies offset by 512
                // therefore fills the view on every side of the origin.
                for (int x = -4; x < 5; x++)
                {
                    for (int y = -4; y < 5; y++)
                    {
                        effect.World = Matrix.CreateTranslation(x * resolution, y * resolution, 0);
                        effect.CurrentTechnique.Passes[0].Apply();
                        Game1.game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, verts.ToArray(), 0, verts.Count / 3);
                    }
                }
                // temp is squeezed into the square 512 target, so a larger temp packs more repeats
                // of the pattern into the texture.
                Game1.game.GraphicsDevice.SetRenderTarget(currentTexture);
                Game1.game.spriteBatch.Begin();
                Game1.game.spriteBatch.Draw(temp, new Rectangle(0, 0, resolution, resolution), Color.White);
                Game1.game.spriteBatch.End();

                // Restores the back buffer as the render target for later drawing.
                Game1.game.GraphicsDevice.SetRenderTarget(null);
                
                converted = true;
            }
        }


        private static Color hsvToRgb(float h, float s, float v)
        {
            // Inputs are clamped and truncated to whole numbers: hue to 0 to 360, and saturation
            // and value to 0 to 100.
            h = (int)Math.Max(0, Math.Min(360, h));
            s = (int)Math.Max(0, Math.Min(100, s));
            v = (int)Math.Max(0, Math.Min(100, v));         

            s /= 100;
            v /= 100;

            float r, g, b;

            // Zero saturation gives a grey with brightness v.
            if (s == 0)
            {
                b = v;
                g = v;
                r = v;
                return new Color(r, g, b);
            }


            // Hue is split into a 60 degree sector i and a fraction f. For example, h 120, s 100,
            // v 100 gives i 2, f 0, p 0, t 0, so case 2 returns (0, 1, 0), pure green.
            h /= 60;
            var i = (int)Math.Floor(h);
            var f = h - i;
            var p = v * (1 - s);
            var q = v * (1 - s * f);
            var t = v * (1 - s * (1 - f));

            switch (i)
            {
                case 0:
                    r = v;
                    g = t;
                    b = p;
                    break;

                case 1:
                    r = q;
                    g = v;
                    b = p;
                    break;

                case 2:
                    r = p;
                    g = v;
                    b = t;
                    break;

                case 3:
                    r = p;
                    g = q;
                    b = v;
                    break;

                case 4:
                    r = t;
                    g = p;
                    b = v;
                    break;

                default:
                    r = v;
                    g = p;
                    b = q;
                    break;
            }

            return new Color(r, g, b);
        }   
    }
}
