/*
 * Holds static unlock flags and prices for nine items, which Pig reads as boost (indexes 0-2),
 * glide (3-5) and magnet (6-8), highest index winning.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Collections.Generic;

namespace PigsCantFly
{
    public class Unlockables
    {
        public static List<bool> unlocked = new List<bool>();
        public static List<int> price = new List<int>();

        /// <summary>
        /// Appends rather than resets, so a second call would grow both lists to 18 entries.
        /// </summary>
        public static void Initialize()
        {
            for (int i = 0; i < 9; i++)
            {
                unlocked.Add(false);
            }
            price.Add(100);
            price.Add(100);
            price.Add(100);
            price.Add(100);
            price.Add(100);
            price.Add(100);
            price.Add(100);
            price.Add(100);
            price.Add(100);
        }
    }
}
