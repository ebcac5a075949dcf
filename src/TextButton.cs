/*
 * Holds a clickable text label whose bounds are the measured text size centred on a given point,
 * and it raises Click when setClick is called.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace PigsCantFly
{
    public class TextButton
    {
        public string text;
        public bool clicked;
        public Vector2 position;
        Rectangle rectangle;
        public event TextButtonClicked Click;

        public TextButton(string t, Vector2 center, SpriteFont font)
        {
            text = t;
            Vector2 textMeasure = font.MeasureString(text);
            rectangle = new Rectangle((int)(center.X - textMeasure.X/2f), (int)(center.Y - textMeasure.Y/2f), (int)textMeasure.X, (int)textMeasure.Y);
            // Top-left corner of the centred rectangle, which is where the text is drawn.
            position = new Vector2(rectangle.X, rectangle.Y);
        }

        public void setClick()
        {
            // Invokes every subscribed handler with this button as the argument.
            Click(this);
        }
    }
}
