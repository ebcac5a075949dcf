/*
 * Shows one upgrade in a 220x120 window: a background that changes when the upgrade is selected,
 * an icon, a star cost and an overlay once purchased. The icon texture is loaded by the upgrade's
 * name. Draw issues sprite calls without calling Begin, so the caller must have already begun the
 * shared sprite batch.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace PigsCantFly
{
    public class UpgradeButton
    {
        Vector2 position;
        Rectangle rectangle;
        Texture2D icon;
        /// <summary>
        /// Cost of the upgrade in stars, shown under the window with a trailing asterisk.
        /// </summary>
        public int stars;
        Texture2D background, selectedBG;
        bool clicked;
        public event UpgradeButtonClicked Click;
        string name;
        SpriteFont font;
        public bool purchased;
        Texture2D purchasedTexture;
        public bool selected = false;

        public UpgradeButton(string name, Vector2 pos, int cost, SpriteFont f)
        {
            this.name = name;
            this.font = f;
            position = pos;
            background = Game1.game.Content.Load<Texture2D>("blueWindow");
            selectedBG = Game1.game.Content.Load<Texture2D>("blueWindow_selected");
            purchasedTexture = Game1.game.Content.Load<Texture2D>("purchased");
            rectangle = new Rectangle((int)pos.X, (int)pos.Y, 220, 120);
            stars = cost;
            icon = Game1.game.Content.Load<Texture2D>(name);
        }

        public void Draw()
        {
            if (selected)
            {
                Game1.game.spriteBatch.Draw(selectedBG, rectangle, Color.White);
            }
            else
                Game1.game.spriteBatch.Draw(background, rectangle, Color.White);
            // The icon is stretched over the whole window, so icon textures should match its
            // 220x120 shape.
            Game1.game.spriteBatch.Draw(icon, rectangle, Color.White);
            // The cost text is centred on the window's bottom-centre point (x+110, y+120), drawn
            // at half scale.
            Game1.game.spriteBatch.DrawString(font, stars + "*", new Vector2(position.X + 110, position.Y + 120), Color.White, 0, font.MeasureString(stars + "*") / 2, .5f, SpriteEffects.None, 0);
            if (purchased)
            {
                // The purchased overlay is drawn last so it covers both the icon and the
                // background.
                Game1.game.spriteBatch.Draw(purchasedTexture, rectangle, Color.White);
            }
        }

        public void setClick()
        {
            // Invokes every subscribed handler with this button as the argument.
            Click(this);
        }
    }
}
