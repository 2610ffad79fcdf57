/*
 * Implements a GUI checkbox on top of PEControllable. It draws a square box texture and, when
 * checked, a tick texture in the same square just left of the label. The constructors chain down
 * to the full one, which hands the box textures and the standard font to the base class and keeps
 * the tick texture names for LoadContent to load. Update flips boxChecked when the button is
 * released over the control. Draw and CalculateTextPosition share textPosition to place the box
 * and label together.
 */
using Packeis;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace Packeis
{
    public class PECheckBox : PEControllable
    {
        /// <summary>
        /// Tick textures stay null when their names are null or empty; Draw then skips the tick for
        /// that state.
        /// </summary>
        private Texture2D tickNormalTexture;
        private Texture2D tickHoveredTexture;
        private Texture2D tickPressedTexture;
        private string tickNormalTextureName;
        private string tickHoveredTextureName;
        private string tickPressedTextureName;
        /// <summary>
        /// Within this class only Update toggles it; being public, callers can also set it directly
        /// to check or uncheck the box without input.
        /// </summary>
        public bool boxChecked = false;

        public PECheckBox(PEGame game, string boxText) : this(game, boxText, PEGame.FontColor_Standard) { }
        /// <summary>
        /// Goes through the Color overload, so it gets the standard color and default textures, and
        /// sets textFontScale only after that whole chain has run.
        /// </summary>
        public PECheckBox(PEGame game, string boxText, float textFontScale) : this(game, boxText, PEGame.FontColor_Standard) 
        { 
            this.textFontScale = textFontScale;
        }
        public PECheckBox(PEGame game, string boxText, Color textColor) : this(game, boxText, textColor, "Textures/GUI/Circle_Normal", "Textures/GUI/Circle_Hovered", "Textures/GUI/Circle_Pressed", "Textures/GUI/Tick_Normal", "Textures/GUI/Tick_Hovered", "Textures/GUI/Tick_Pressed") { }
        /// <summary>
        /// Box textures and the standard font go to the base constructor; the tick names are only
        /// stored here and turned into textures later in LoadContent.
        /// </summary>
        public PECheckBox(PEGame game, string boxText, Color textColor, string normalTextureName, string hoveredTextureName, string pressedTextureName, string tickNormalTextureName, string tickHoveredTextureName, string tickPressedTextureName) : base(game, boxText, "Fonts/Standard", normalTextureName, hoveredTextureName, pressedTextureName)
        {
            this.TextColor = textColor;
            this.tickNormalTextureName = tickNormalTextureName;
            this.tickHoveredTextureName = tickHoveredTextureName;
            this.tickPressedTextureName = tickPressedTextureName;
        }
        public override void LoadContent(ContentManager contentManager)
        {
            // Base content is loaded first, then each tick texture whose name is non-empty.
            base.LoadContent(contentManager);
            if (tickNormalTextureName != null && tickNormalTextureName.Length > 0)
            {
                this.tickNormalTexture = contentManager.Load<Texture2D>(tickNormalTextureName);
            }
            if (tickHoveredTextureName != null && tickHoveredTextureName.Length > 0)
            {
                this.tickHoveredTexture = contentManager.Load<Texture2D>(tickHoveredTextureName);
            }
            if (tickPressedTextureName != null && tickPressedTextureName.Length > 0)
            {
                this.tickPressedTexture = contentManager.Load<Texture2D>(tickPressedTextureName);
            }
        }
        public override void Update(GameTime gameTime, bool isHovered, ButtonState buttonState)
        {
            // 1. depending on button pressed, change box checked
            if (isHovered && buttonState != ButtonState.Pressed && controllableState == PEControllableState.Pressed)
            {
                if (boxChecked)
                {
                    boxChecked = false;
                }
                else
                {
                    boxChecked = true;
                }
            }
            base.Update(gameTime, isHovered, buttonState);
        }
        public override void Draw(Vector2 scale)
        {
            // 0. do nothing if not visible
            if (!isVisible || game.guiManager.spriteBatch == null)
            {
                return;
            }
            // 1. draw box
            switch (controllableState)
            {
            case PEControllableState.Normal:
                if (normalTexture != null)
                {
                    // The box is a square with side destinationRectangle.Height, placed so its
                    // right edge meets the start of the label. E.g. X=100, W=200, H=20 and a label
                    // 80 wide give textPosition.X 70, so before scaling the box spans 150 to 170
                    // and the text begins at 170.
                    game.guiManager.spriteBatch.Draw(normalTexture, new Rectangle((int)((destinationRectangle.X + textPosition.X - destinationRectangle.Height) * scale.X), (int)(destinationRectangle.Y * scale.Y), (int)(destinationRectangle.Height * scale.X), (int)(destinationRectangle.Height * scale.Y)), Color.White);
                }
                break;
            case PEControllableState.Hovered:
                if (hoveredTexture != null)
                {
                    game.guiManager.spriteBatch.Draw(hoveredTexture, new Rectangle((int)((destinationRectangle.X + textPosition.X - destinationRectangle.Height) * scale.X), (int)(destinationRectangle.Y * scale.Y), (int)(destinationRectangle.Height * scale.X), (int)(destinationRectangle.Height * scale.Y)), Color.White);
                }
                break;
            case PEControllableState.Pressed:
                if (pressedTexture != null)
                {
                    game.guiManager.spriteBatch.Draw(pressedTexture, new Rectangle((int)((destinationRectangle.X + textPosition.X - destinationRectangle.Height) * scale.X), (int)(destinationRectangle.Y * scale.Y), (int)(destinationRectangle.Height * scale.X), (int)(destinationRectangle.Height * scale.Y)), Color.White);
                }
                break;
            }
            // 2. draw tick maybe
            if (boxChecked)
            {
                // The tick uses the same square as the box and is drawn after it, with the texture
                // chosen by the current state.
                switch (controllableState)
                {
                case PEControllableState.Normal:
                    if (tickNormalTexture != null)
                    {
                        game.guiManager.spriteBatch.Draw(tickNormalTexture, new Rectangle((int)((destinationRectangle.X + textPosition.X - destinationRectangle.Height) * scale.X), (int)(destinationRectangle.Y * scale.Y), (int)(destinationRectangle.Height * scale.X), (int)(destinationRectangle.Height * scale.Y)), Color.White);
                    }
                    break;
                case PEControllableState.Hovered:
                    if (tickHoveredTexture != null)
                    {
                        game.guiManager.spriteBatch.Draw(tickHoveredTexture, new Rectangle((int)((destinationRectangle.X + textPosition.X - destinationRectangle.Height) * scale.X), (int)(destinationRectangle.Y * scale.Y), (int)(destinationRectangle.Height * scale.X), (int)(destinationRectangle.Height * scale.Y)), Color.White);
                    }
                    break;
                case PEControllableState.Pressed:
                    if (tickPressedTexture != null)
                    {
                        game.guiManager.spriteBatch.Draw(tickPressedTexture, new Rectangle((int)((destinationRectangle.X + textPosition.X - destinationRectangle.Height) * scale.X), (int)(destinationRectangle.Y * scale.Y), (int)(destinationRectangle.Height * scale.X), (int)(destinationRectangle.Height * scale.Y)), Color.White);
                    }
                    break;
                }
            }
            // 3. draw text
            if (textFont != null && text != null && text.Length > 0)
            {
                // Position and glyph size are both multiplied by scale, and the glyphs are further
                // multiplied by textFontScale.
                game.guiManager.spriteBatch.DrawString(textFont, text, (new Vector2(destinationRectangle.X, destinationRectangle.Y) + textPosition) * scale, textColor, 0.0f, Vector2.Zero, scale * textFontScale, SpriteEffects.None, 0.0f);
            }
        }
        protected override void CalculateTextPosition()
        {
            if (textFont != null && text != null && text.Length > 0)
            {
                // Centers the scaled label in the rectangle, then shifts it right by half the
                // height so that the box plus label, not the label alone, is centered. With W=200,
                // H=20 and an 80-wide label, X becomes 60 + 10 = 70.
                this.textPosition = (new Vector2(destinationRectangle.Width, destinationRectangle.Height) - (textFont.MeasureString(text) * textFontScale)) / 2;
                textPosition.X += destinationRectangle.Height / 2f;
            }
            
            else
            {
                // Without text, X equals the width, so Draw puts the box flush against the
                // rectangle's right edge.
                this.textPosition = new Vector2(destinationRectangle.Width, 0);
            }
        }
    }
}
