/*
 * Holds the live stars and the collected ones, which shrink while flying toward the pig. Update
 * and Draw only look at the front of the stars list; Update removes stars once they fall too far
 * behind the pig and picks up the ones it touches. Collected stars move to disappearingStars,
 * where Update shrinks and moves them until they are removed. Every star is drawn as the same
 * 128-unit textured quad, moved into place by the World matrix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PigsCantFly
{
    public class StarManager
    {
        public List<Star> stars = new List<Star>();
        BasicEffect basicEffect;

        VertexPositionTexture[] starVerts;

        public List<Star> disappearingStars = new List<Star>();

        public StarManager()
        {
            // One effect is reused for every star, with only World and DiffuseColor changing
            // between draws.
            basicEffect = new BasicEffect(Game1.game.GraphicsDevice);

            float rad = 64;

            starVerts = new VertexPositionTexture[4];
            // Corners lie at ±64 around the origin. V is 0 at +Y, so the top of the texture
            // appears at the top of the quad.
            starVerts[0] = new VertexPositionTexture(new Vector3(rad, -rad, 0), new Vector2(1, 1));
            starVerts[1] = new VertexPositionTexture(new Vector3(-rad, -rad, 0), new Vector2(0, 1));
            starVerts[2] = new VertexPositionTexture(new Vector3(rad, rad, 0), new Vector2(1, 0));
            starVerts[3] = new VertexPositionTexture(new Vector3(-rad, rad, 0), new Vector2(0, 0));
        }

        public void addStar(Vector3 pos, int val)
        {
            stars.Add(new Star(pos, val));
        }

        /// <summary>
        /// Places eight stars worth 3 each on a 200-unit circle, 45 degrees apart. At i = 2 the
        /// offset is (0, 200).
        /// </summary>
        public void addStarRing(Vector3 pos)
        {
            float rad = 200;

            for (int i = 0; i < 8; ++i)
            {
                Vector3 starPosition = pos;
                starPosition.X += (float)Math.Cos(i * (float)Math.PI * 2.0f / 8) * rad;
                starPosition.Y += (float)Math.Sin(i * (float)Math.PI * 2.0f / 8) * rad;
                // Z is forced to 0 whatever pos.Z is.
                starPosition.Z = 0;

                addStar(starPosition, 3);
            }
        }

        /// <summary>
        /// id is an index into stars. The star moves to disappearingStars instead of being dropped,
        /// so it can shrink and fly to the pig.
        /// </summary>
        public void collectStar(int id)
        {
            if (stars[id].points == 1)
            {
                SoundManager.PlaySound(Sounds.Chime);
            }
            else
            {
                SoundManager.PlaySound(Sounds.TripleChime);
            }

            // The star's points are added to the pig's total before the star is removed.
            Game1.game.pig.starCount += stars[id].points;
            Star star = stars[id];
            stars.RemoveAt(id);
            star.disappearing = true;
            disappearingStars.Add(star);
        }

        public void Draw()
        {
            basicEffect.TextureEnabled = true;
            basicEffect.View = Game1.game.camera.View;
            basicEffect.Projection = Game1.game.camera.Projection;

            basicEffect.Texture = Star.texture;

            // Only the first 30 stars in the list are drawn.
            int consider = 30;

            if (consider > stars.Count)
            {
                consider = stars.Count;
            }

            for (int i = 0; i < consider; ++i)
            {
                // Only the star's centre point is tested against the frustum, so a star whose
                // centre lies just outside is skipped even if its edge would show.
                if (Game1.game.camera.Frustum.Contains(stars[i].position) != ContainmentType.Disjoint)
                {
                    basicEffect.World = Matrix.CreateTranslation(stars[i].position);

                    if (stars[i].points == 1)
                    {
                        basicEffect.DiffuseColor = Vector3.One;
                    }
                    else
                    {
                        // Stars worth more than one point are tinted red, because UnitX keeps only
                        // the red channel.
                        basicEffect.DiffuseColor = Vector3.UnitX;
                    }
                    
                    basicEffect.CurrentTechnique.Passes[0].Apply();

                    Game1.game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleStrip, starVerts, 0, 2);
                }   
            }

            foreach (Star star in disappearingStars)
            {
                if (star.points == 1)
                {
                    basicEffect.DiffuseColor = Vector3.One;
                }
                else
                {
                    basicEffect.DiffuseColor = Vector3.UnitX;
                }

                // The scale comes from Update, so collected stars shrink as they fly.
                basicEffect.World = Matrix.CreateScale(star.scale) * Matrix.CreateTranslation(star.position);
                
                basicEffect.CurrentTechnique.Passes[0].Apply();
                Game1.game.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleStrip, starVerts, 0, 2);
            }
        }

        internal void Update(TimeSpan timeSpan)
        {
            // Counting down lets RemoveAt and collectStar remove entries without skipping any.
            // With 5 stars, consider is 4; with an empty list it is -1 and the loop does not run.
            int consider = Math.Min(30, Game1.game.starManager.stars.Count - 1);

            for (int i = consider; i >= 0; --i)
            {
                // Stars more than 1500 units behind the pig along X are dropped without scoring.
                if (stars[i].position.X < Game1.game.pig.position.X - 1500)
                {
                    stars.RemoveAt(i);
                }
                else if ((Game1.game.pig.position - stars[i].position).Length() < Game1.game.pig.starRadius + (stars[i].radius * 0.5f))
                {
                    // A star is picked up when its distance from the pig is less than the pig's
                    // starRadius plus half the star's radius, which is 37.5 at the default of 75.
                    this.collectStar(i);
                }
            }

            for (int i = disappearingStars.Count - 1; i >= 0; --i)
            {
                // Scaling by 0.95 each call, not each second, brings the scale to 0.01 after about
                // 90 calls.
                disappearingStars[i].scale *= 0.95f;

                //move towards pig
                Vector3 pigDir = Game1.game.pig.center - disappearingStars[i].position;
                float dist = pigDir.Length();
                if (dist > 0)
                {
                    // The length check keeps a zero vector from being normalized.
                    pigDir.Normalize();
                }

                // Each step is 1.5 times the pig's speed times the frame time, so the star catches
                // up with a moving pig.
                pigDir *= Game1.game.pig.velocity.Length() * 1.5f * (float)timeSpan.TotalSeconds;

                // A step longer than the remaining distance is skipped, so the star never passes
                // the pig's centre.
                if (pigDir.Length() < dist)
                {
                    disappearingStars[i].position += pigDir;
                }

                // A collected star is removed once it is within 100 units of the pig's centre or
                // has shrunk to 1 percent.
                if (dist <= 100 || disappearingStars[i].scale <= 0.01)
                {
                    disappearingStars.RemoveAt(i);
                }
            }
        }
    }

    public class Star
    {
        public Vector3 position;

        public static Texture2D texture;

        public float radius = 75;
        public int points;
        public bool disappearing;
        public float scale = 1;

        public Star(Vector3 pos, int pts)
        {
            // The star is raised by its radius, so it sits 75 units above the point it was given.
            position = pos + (Vector3.UnitY * radius);
            points = pts;

            // The texture is static and shared by all stars, and the first star created loads it.
            if (texture == null)
            {
                texture = Game1.game.Content.Load<Texture2D>("star");
            }
            
        }
    }
}
