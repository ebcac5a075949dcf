/*
 * A popup word whose opacity and size change over time; the HUD ages it, draws it and removes it.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace PigsCantFly
{
    public class FadeText
    {
        public string text;
        public float scale = 1;
        public float alpha = 1;

        /// <summary>
        /// Over one second, alpha falls from 1 to 0 while scale grows from 1 to 2.
        /// </summary>
        public void Update(TimeSpan time)
        {
            alpha -= (float)time.TotalSeconds;
            scale += (float)time.TotalSeconds;
        }
    }
}
