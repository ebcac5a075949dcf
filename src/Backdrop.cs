/*
 * Draws the night-sky backdrop and the moon, which works as a timer for the pig's remaining time.
 * The constructor loads the moon, five cloud textures and two star layers, and gives each cloud a
 * random position and speed. Update scrolls the clouds left and wraps them around, and it advances
 * the clock that drives the star twinkle. Draw places the moon on a quarter arc according to the
 * pig's remaining time, tints it red as time runs out, and then draws the stars, the moon and the
 * clouds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace PigsCantFly
{
    public class Backdrop
    {
        List<Texture2D> clouds = new List<Texture2D>();
        /// <summary>
        /// One entry per cloud: X and Y are the screen position, Z is the leftward speed in pixels
        /// per second, and W is the index into clouds, stored as a float.
        /// </summary>
        List<Vector4> cloudPositions = new List<Vector4>();
        Texture2D moon;
        List<Texture2D> stars = new List<Texture2D>();
        float pulseRate = 1;
        float totaltime = 0;
        bool pulseUp = true;
        /// <summary>
        /// Amount of red tint, from 0 to 1, that is removed from the moon's green and blue
        /// channels; it starts at 0.
        /// </summary>
        float pulseColor;
        float pulseMax;

        public Backdrop()
        {
            moon = Game1.game.Content.Load<Texture2D>("moon");
            for (int i = 1; i < 6; ++i)
            {
                clouds.Add(Game1.game.Content.Load<Texture2D>("cloud" + i));
            }
            for (int i = 0; i < clouds.Count; ++i)
            {
                // X falls in 200..799, Y in 0..299, and speed in 5..14.9 (Next(100) gives 0..99,
                // times .01 times 10, plus 5).
                cloudPositions.Add(new Vector4(Game1.random.Next(600) + 200, Game1.random.Next(300), (Game1.random.Next(100) * .01f)*10 +5,i));
            }
            for (int i = 1; i < 3; ++i)
            {
                stars.Add(Game1.game.Content.Load<Texture2D>("stars" + i));
            }
        }
        public void Update(TimeSpan time)
        {
            for (int i = 0; i < cloudPositions.Count; ++i)
            {
                Vector4 v = cloudPositions[i];
                v.X -= cloudPositions[i].Z * (float)time.TotalSeconds;
                // The wrap waits until the cloud's right edge is 20 pixels past the left edge, so
                // it never pops out of view on screen.
                if (v.X < -clouds[(int)v.W].Width- 20)
                {
                    v.Z = (Game1.random.Next(100) * .01f) * 10 +5;
                    // The cloud reappears just beyond the right edge of the 1280-wide screen with
                    // a new random speed, and it keeps its Y.
                    v.X = clouds[(int)v.W].Width +20+ 1280;
                }
                cloudPositions[i] = v;
            }
            totaltime += (float)time.TotalSeconds;
        }

        public void Draw(TimeSpan time)
        {
            float percentTimeLeft = Game1.game.pig.timeAvailable / Game1.game.pig.maxTime;
            float moonAngle = percentTimeLeft * MathHelper.PiOver2;
            // The moon moves on a radius-200 arc around (120,250): at full time the angle is pi/2,
            // giving (120,50), the top; at zero time it reaches (320,250).
            Vector2 moonPosition = new Vector2((float)Math.Cos(moonAngle),-(float)Math.Sin(moonAngle))*200 + new Vector2(120,250);
            if (percentTimeLeft > .5f)
            {
                pulseUp = true;
                // While more than half the time is left, any tint decays by 5% per drawn frame,
                // not per second.
                pulseColor *= .95f;
            }
            else
            {

                // The pulse height grows as time drains; for example, 25% left gives pulseMax 0.5,
                // and the pulse rate matches that height per second.
                pulseMax = 1 - percentTimeLeft/.5f;
                pulseRate = pulseMax;
                // In the last 5% the tint climbs 0.1 per frame to a solid red instead of pulsing.
                if (percentTimeLeft < .05f)
                {
                    pulseColor += .1f;
                    if (pulseColor > 1)
                    {
                        pulseColor = 1;
                    }
                    pulseUp = false;
                }
                else
                {
                    if (pulseUp)
                    {
                        pulseColor += pulseRate * (float)time.TotalSeconds;
                        if (pulseColor > pulseMax)
                        {
                            pulseColor = pulseMax;
                            pulseUp = false;
                        }
                    }
                    else
                    {
                        pulseColor -= pulseRate * (float)time.TotalSeconds;
                        if (pulseColor < 0)
                        {
                            pulseColor = 0;
                            pulseUp = true;
                        }
                    }
                }
            }
            Color moonColor = new Color(1, 1 - pulseColor, 1 - pulseColor);


            Game1.game.spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, null, DepthStencilState.Default, null);
            for (int i = 0; i < stars.Count; ++i)
            {
                // Each star layer's alpha swings between 0.4 and 1.0; with two layers the phases
                // are pi apart, so one brightens while the other dims.
                Game1.game.spriteBatch.Draw(stars[i], Vector2.Zero, null, new Color(1, 1, 1, .7f + .3f * (float)Math.Sin(totaltime + i * MathHelper.TwoPi / stars.Count)), 0, Vector2.Zero, 1.0f, SpriteEffects.None, 1);
            }
            Game1.game.spriteBatch.End();

            // The moon and clouds go in a second, non-additive batch after the stars, so they
            // cover the stars.
            Game1.game.spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, DepthStencilState.Default, null);
            Game1.game.spriteBatch.Draw(moon, moonPosition, null, moonColor, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 1);
            for (int i = 0; i < cloudPositions.Count; ++i)
            {
                Game1.game.spriteBatch.Draw(clouds[(int)cloudPositions[i].W], new Vector2(cloudPositions[i].X, cloudPositions[i].Y), null, Color.White, 0, Vector2.Zero, 1.0f, SpriteEffects.None, 1);
            }
            Game1.game.spriteBatch.End();
        }
    }
}
