/*
 * A button control that draws its text in a given color on top of normal, hovered and pressed
 * textures. Constructors that take no texture names pick one of four texture sets at random from
 * game.randomizer. CalculateTextPosition centers the text inside the destination rectangle.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Packeis
{
	public class PEButton : PEControllable
	{
        public PEButton(PEGame game, string text, string textFontName)
            : this(game, text, textFontName, PEGame.FontColor_Standard) { }

		public PEButton(PEGame game, string text, string textFontName, float textFontScale)
			: this(game, text, textFontName, textFontScale, PEGame.FontColor_Standard) { }

        /// <summary>
        /// Chains with null texture names. The randomly chosen names are written into the fields
        /// only after the base constructor has run.
        /// </summary>
        public PEButton(PEGame game, string text, string textFontName, Color textColor) : this(game, text, textFontName, textColor, null, null, null)
        {
            // Next(4) yields 0 to 3. Value 0 lands in default, so each of the four texture sets is
            // equally likely.
            switch(game.randomizer.Next(4)) {
                default:
                    this.normalTextureName = "Textures/GUI/Button_1_Normal";
                    this.hoveredTextureName = "Textures/GUI/Button_1_Hovered";
                    this.pressedTextureName = "Textures/GUI/Button_1_Pressed";
                    break;
                case 1:
                    this.normalTextureName = "Textures/GUI/Button_2_Normal";
                    this.hoveredTextureName = "Textures/GUI/Button_2_Hovered";
                    this.pressedTextureName = "Textures/GUI/Button_2_Pressed";
                    break;
                case 2:
                    this.normalTextureName = "Textures/GUI/Button_3_Normal";
                    this.hoveredTextureName = "Textures/GUI/Button_3_Hovered";
                    this.pressedTextureName = "Textures/GUI/Button_3_Pressed";
                    break;
                case 3:
                    this.normalTextureName = "Textures/GUI/Button_4_Normal";
                    this.hoveredTextureName = "Textures/GUI/Button_4_Hovered";
                    this.pressedTextureName = "Textures/GUI/Button_4_Pressed";
                    break;
            }
        }

		/// <summary>
		/// Chains through the Color overload so a random texture set is still chosen, then
		/// overwrites textFontScale afterwards.
		/// </summary>
		public PEButton(PEGame game, string text, string textFontName, float textFontScale, Color textColor)
			: this(game, text, textFontName, textColor)
		{
			this.textFontScale = textFontScale;
		}
		
		public PEButton(PEGame game, string text, string textFontName, Color textColor, string normalTextureName, string hoveredTextureName, string pressedTextureName)
					: base(game, text, textFontName, normalTextureName, hoveredTextureName, pressedTextureName)
		{
			this.TextColor = textColor;
		}
		
		public PEButton(PEGame game, string text, string textFontName, float textFontScale, Color textColor, string normalTextureName, string hoveredTextureName, string pressedTextureName)
					: base(game, text, textFontName, textFontScale, normalTextureName, hoveredTextureName, pressedTextureName)
		{
			this.TextColor = textColor;
		}
		
		protected override void CalculateTextPosition()
		{
			// With no loaded font or empty text, textPosition keeps its previous value.
			if(this.textFont != null && this.text != null && this.text.Length > 0) {
				// Centers the scaled text in the rectangle. For example, a 200x50 rectangle and
				// text measuring 100x20 at scale 1 give (50, 15).
				this.textPosition = (new Vector2(this.destinationRectangle.Width, this.destinationRectangle.Height) - this.textFont.MeasureString(this.text) * this.textFontScale) / 2.0f;
				// Nudges the text 2 pixels down, so the example above ends at (50, 17).
				this.textPosition.Y += 2;
			}
		}
	}
}
