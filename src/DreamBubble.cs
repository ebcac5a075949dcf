/*
 * Breaks a captured screen image into an ellipse-shaped grid of pieces that fly outward from the
 * screen centre and fade away. DreamBubble builds a 9-by-6 grid of BubbleQuad pieces and looks at
 * them with an orthographic camera that fits the 1280x720 screen. Each piece samples its own patch
 * of the shared render texture. Update moves, shrinks, spins and fades every piece. When the
 * pieces have faded out, Update clears the game's dreamBubble reference.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace PigsCantFly
{
    public class BubbleQuad
    {
        public float scale = 1;
        public Vector3 position;
        public float rotation=0;
        public float rotationRate = 0;
        public float alpha=0;

        protected VertexPositionColorTexture[] verts;
        BasicEffect effect;
        /// <summary>
        /// Starts as a random jitter and is then pushed outward from the screen centre.
        /// </summary>
        Vector3 velocity;

        public BubbleQuad(int xOffset, float yOffset, float xSize, float ySize)
        {
            effect = new BasicEffect(Game1.game.GraphicsDevice);
            // Spin rate is random in -0.5..0.49 radians per second.
            rotationRate = Game1.random.Next(100) * .01f - .5f;
            position = new Vector3(xOffset * xSize, yOffset * ySize, (Game1.random.Next(100) * .01f));
            alpha = 1;
            scale = 1;
            velocity = new Vector3(Game1.random.Next(200) *.01f - 1,Game1.random.Next(200)*.01f - 1,0)*(Game1.random.Next(10,30));
            Vector3 dir = position - new Vector3(640, 360, 0);
            dir.Normalize();
            float length = velocity.Length();
            velocity.Normalize();
            // The outward part is twelve times the jitter; for example, length 20 gives 300
            // outward plus 25 jitter, both times 5.
            velocity = (velocity * length * .25f + (dir * length * 3))*5;

            int count = 24;
            float stepSize = (float)Math.PI*2 / count;
            // 24 wedges of three vertices each (centre plus two rim points) form a filled ellipse
            // as a triangle list.
            verts = new VertexPositionColorTexture[count*3];
            for (int i = 0; i < count; ++i)
            {
                VertexPositionColorTexture v1 = new VertexPositionColorTexture();
                VertexPositionColorTexture v2 = new VertexPositionColorTexture();
                VertexPositionColorTexture v3 = new VertexPositionColorTexture();

                v1.Position = new Vector3();
                v2.Position = new Vector3((float)Math.Cos(i*stepSize)*xSize,(float)Math.Sin(i*stepSize)*ySize,0);
                v3.Position = new Vector3((float)Math.Cos((i+1)*stepSize) * xSize, (float)Math.Sin((i+1) * stepSize) * ySize, 0);

 
                // The UVs use screen positions, so the piece shows the part of the 1280x720 image
                // beneath it; V is flipped because world Y points up under this camera.
                v1.TextureCoordinate = new Vector2((position.X + v1.Position.X) / 1280 , 1 - (position.Y + v1.Position.Y) / 720 );
                v2.TextureCoordinate = new Vector2((position.X + v2.Position.X) / 1280 , 1 - (position.Y + v2.Position.Y) / 720 );
                v3.TextureCoordinate = new Vector2((position.X + v3.Position.X) /1280 , 1 - (position.Y + v3.Position.Y) / 720 );

                verts[i * 3] = v3; 
                verts[i * 3 + 1] = v2;
                verts[i * 3 + 2] = v1;
            }
        }

        public void Update(TimeSpan time)
        {
            position += velocity*(float)time.TotalSeconds;
            // Damping and shrinking are applied once per update, so they depend on frame rate,
            // while the fade depends on elapsed seconds.
            velocity *= .96f;
            scale *= .99f;
            // The alpha starts at 1 and falls 0.5 per second, so a piece goes below zero after two
            // seconds.
            alpha -= (float)time.TotalSeconds*.5f;
            rotation += rotationRate * (float)time.TotalSeconds;
        }

        public void Draw(Texture2D texture, Matrix view, Matrix proj)
        {
            effect.World = Matrix.CreateScale(scale) * Matrix.CreateRotationZ(rotation) * Matrix.CreateTranslation(position);
            effect.View = view;
            effect.Projection = proj;
            effect.Texture = texture;
            effect.TextureEnabled = true;
            effect.Texture = texture;
            // Doubling and clamping keeps each piece fully opaque for the first second, then fades
            // it over the next second.
            float drawAlpha = alpha * 2;
            if (drawAlpha > 1)
                drawAlpha = 1;
            effect.Alpha = drawAlpha;
            
            effect.CurrentTechnique.Passes[0].Apply();
            Game1.game.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            Game1.game.GraphicsDevice.BlendState = BlendState.NonPremultiplied;
            Game1.game.GraphicsDevice.DepthStencilState = DepthStencilState.None;
            Game1.game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, verts, 0, verts.Length / 3);  // render polys
            
            // Restores opaque blending and default depth so that later drawing is not affected by
            // the states set above.
            Game1.game.GraphicsDevice.BlendState = BlendState.Opaque;
            Game1.game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        }
    }

    public class DreamBubble
    {
        Matrix view, proj;
        public bool needsTexture = true;
        List<BubbleQuad> bubbles = new List<BubbleQuad>();

        public DreamBubble()
        {
            // Looks down -Z at the screen centre with Y up, so a world unit equals one pixel of
            // the 1280x720 view.
            view = Matrix.CreateLookAt(new Vector3(640, 360, 1), new Vector3(640, 360, 0), Vector3.UnitY);
            proj = Matrix.CreateOrthographic(1280, 720, .1f, 10f);

            int ySplit = 5;
            int xSplit = 8;
            float xSize = 1280.0f / xSplit;
            float ySize = 720.0f / ySplit;
            // Grid points include both far edges, so there are 9 columns by 6 rows, 54 pieces,
            // each the size of one grid cell.
            for (int x = 0; x < xSplit + 1; ++x)
            {
                for (int y = 0; y < ySplit +1; ++y)
                {
                    BubbleQuad bQuad = new BubbleQuad(x, y, xSize, ySize);
                    bubbles.Add(bQuad);
                }
            }
        }

        public void Update(TimeSpan time)
        {
            for (int i = 0; i < bubbles.Count; ++i)
            {
                bubbles[i].Update(time);
            }
            // All pieces start at the same alpha and fade at the same rate, so the first piece
            // decides when the whole effect is done.
            if (bubbles[0].alpha < 0)
            {
                Game1.game.dreamBubble = null;
            }
            
        }

        public void Draw()
        {
            for (int i = 0; i < bubbles.Count; ++i)
            {
                bubbles[i].Draw(Game1.game.dreambubbleTarget, view, proj);
            }
        }
    }
}
