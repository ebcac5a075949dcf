/*
 * Draws the in-game overlay: score with multiplier, star count, air time, top score, the ready
 * state of unlocked power-ups, and short praise or mishap words. addGood and addBad queue a random
 * word as a FadeText. Update ages every queued word and removes it once it has faded, and Draw
 * renders all of them at one spot inside its own sprite batch. Every value shown is read from the
 * shared game and pig on each Draw.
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
    public class Hud
    {
        Texture2D glide;
        Texture2D magnet;
        Texture2D boost;

        /// <summary>
        /// Words that are currently fading. Several can overlap at the same screen spot.
        /// </summary>
        List<FadeText> fadeText = new List<FadeText>();
        List<string> goodStrings = new List<string>();
        List<string> badStrings = new List<string>();


        public Hud()
        {
            glide = Game1.game.Content.Load<Texture2D>("glide");
            boost = Game1.game.Content.Load<Texture2D>("boost");
            magnet = Game1.game.Content.Load<Texture2D>("magnet");

            goodStrings.Add("Great!");      
            goodStrings.Add("Awesome!");
            goodStrings.Add("Amazing!");
            goodStrings.Add("Booyah!");
            goodStrings.Add("Woohoo!");
            goodStrings.Add("Oink!");
            goodStrings.Add("Good!");

            badStrings.Add("bam");
            badStrings.Add("doh");
            badStrings.Add("pfft");
            badStrings.Add("oops");
            badStrings.Add("boom");
            badStrings.Add("*snort*");
        }

        public void addGood()
        {
            FadeText f = new FadeText();
            // Next(Count) gives an index from 0 to Count - 1, so any word can be picked.
            f.text = goodStrings[Game1.random.Next(goodStrings.Count)];
            fadeText.Add(f);
        }

        public void addBad()
        {
            FadeText f = new FadeText();
            f.text = badStrings[Game1.random.Next(badStrings.Count)];
            fadeText.Add(f);
        }

        public void Update(TimeSpan time)
        {
            // Walks backwards so RemoveAt does not skip the following entry. A word is dropped
            // after about one second, once its alpha goes below zero.
            for (int c = fadeText.Count - 1; c >= 0; c--)
            {
                fadeText[c].Update(time);
                if (fadeText[c].alpha < 0)
                    fadeText.RemoveAt(c);
            }
        }

        public void Draw()
        {
            // While paused, nothing is drawn, including the fading words.
            if (Game1.game.uiSystem.inPaused)
                return;

            // NonPremultiplied blending lets the plain alpha in the icon and text colours dim
            // them.
            Game1.game.spriteBatch.Begin(SpriteSortMode.BackToFront, BlendState.NonPremultiplied);

            Game1.game.spriteBatch.DrawString(Game1.game.smallFont, "Score: " + Game1.game.pig.score.ToString("0") + " (x" + Game1.game.pig.scoreMultiplier + ")",new Vector2(850, 80), Color.White);
            Game1.game.spriteBatch.DrawString(Game1.game.smallFont, "Stars: " + Game1.game.pig.starCount, new Vector2(850, 125), Color.White);
            // Air time appears only after more than one second aloft, shown with one decimal.
            if (Game1.game.pig.timeInAir > 1)
                Game1.game.spriteBatch.DrawString(Game1.game.smallFont, "Air: " + Game1.game.pig.timeInAir.ToString("0.0"), new Vector2(850, 170), Color.White);
            Game1.game.spriteBatch.DrawString(Game1.game.smallFont, "Top Score: " + Game1.game.topScore.ToString("0"), new Vector2(850, 500), Color.White);

            // Each power-up icon appears once any of its three unlock slots is set: 0 to 2 for
            // boost, 3 to 5 for glide, 6 to 8 for magnet.
            if (Unlockables.unlocked[0] || Unlockables.unlocked[1] || Unlockables.unlocked[2])
            {
                // The icon is drawn at full opacity once recharge reaches zero, and at 10% alpha
                // before that.
                if (Game1.game.pig.boostRecharge <= 0)
                    Game1.game.spriteBatch.Draw(boost, new Vector2(790, 120), Color.White);
                else
                   Game1.game.spriteBatch.Draw(boost, new Vector2(790, 120), new Color(1, 1, 1, 0.1f));
            }
            if (Unlockables.unlocked[3] || Unlockables.unlocked[4] || Unlockables.unlocked[5])
            {
                if (Game1.game.pig.glideRecharge <= 0)
                    Game1.game.spriteBatch.Draw(glide, new Vector2(750, 80), Color.White);
                else
                    Game1.game.spriteBatch.Draw(glide, new Vector2(750, 80), new Color(1, 1, 1, 0.1f));
            }
            if (Unlockables.unlocked[6] || Unlockables.unlocked[7] || Unlockables.unlocked[8])
            {
                if (Game1.game.pig.magnetRecharge <= 0)
                    Game1.game.spriteBatch.Draw(magnet, new Vector2(710, 120), Color.White);
                else
                    Game1.game.spriteBatch.Draw(magnet, new Vector2(710, 120), new Color(1, 1, 1, 0.1f));
            }

            for(int c = 0; c < fadeText.Count; c++)
            {
                // The origin is half the measured text size, so each word is centred on (640, 600)
                // and grows outward as its scale rises.
                Game1.game.spriteBatch.DrawString(Game1.game.font, fadeText[c].text, new Vector2(640, 600), new Color(1, 1, 1, fadeText[c].alpha), 0, 
                    Game1.game.font.MeasureString(fadeText[c].text) * 0.5f, fadeText[c].scale, SpriteEffects.None, 0);
            }

            Game1.game.spriteBatch.End();
        }

    }
}
