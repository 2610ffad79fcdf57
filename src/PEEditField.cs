using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using System.Collections.ObjectModel;

namespace Packeis
{
    /// <summary>
    /// Inherits from PEControllable and draws a changeable Text with a background rectangle. Supports keyboard input.
    /// </summary>
    public class PEEditField : PEControllable
    {
        private string keyboardInputTitle, keyboardInputDescription;

        private ushort textMaxLength = 15;
        private bool isEditable = true;
        private volatile bool hasFocus;

        /// <param name="game">The outer Game class.</param>
        /// <param name="text">The text to draw.</param>
        public PEEditField(PEGame game, string text)
            : this(game, text, PEGame.FontColor_Standard)
        { }
        /// <param name="game">The outer Game class.</param>
        /// <param name="text">The text to draw.</param>
        /// <param name="textColor">The text color to draw.</param>
        public PEEditField(PEGame game, string text, Color textColor)
            : this(game, text, textColor, null, null, null)
        {
            // With no textures given, one of four button looks is picked at random; Next(4) only
            // yields 0 to 3, so the default case is never reached.
            switch (game.randomizer.Next(4))
            {
                default: break;
                case 0:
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
        /// <param name="game">The outer Game class.</param>
        /// <param name="text">The text to draw.</param>
        /// <param name="textFontScale">The scale to use for the text.</param>
        public PEEditField(PEGame game, string text, float textFontScale)
            : this(game, text, PEGame.FontColor_Standard)
        {
            this.textFontScale = textFontScale;
        }
        /// <param name="game">The outer Game class.</param>
        /// <param name="text">The text to draw.</param>
        /// <param name="textFontScale">The scale to use for the text.</param>
        /// <param name="keyboardInputTitle">The keyboard input title.</param>
        /// <param name="keyboardInputDescription">The keyboard input description.</param>
        public PEEditField(PEGame game, string text, float textFontScale, string keyboardInputTitle, string keyboardInputDescription)
            : this(game, text, PEGame.FontColor_Standard)
        {
            this.textFontScale = textFontScale;
            this.keyboardInputTitle = keyboardInputTitle;
            this.keyboardInputDescription = keyboardInputDescription;
        }
        /// <param name="game">The outer Game class.</param>
        /// <param name="text">The text to draw.</param>
        /// <param name="textColor">The text color to draw.</param>
        /// <param name="normalTextureName">The texture name of the normal texture.</param>
        /// <param name="hoveredTextureName">The texture name of the hovered texture.</param>
        /// <param name="pressedTextureName">The texture name of the pressed texture.</param>
        public PEEditField(PEGame game, string text, Color textColor, string normalTextureName, string hoveredTextureName, string pressedTextureName)
            : base(game, text, "Fonts/Standard", normalTextureName, hoveredTextureName, pressedTextureName)
        {
            this.TextColor = textColor;
            this.hasFocus = false;
        }

        /// <summary>
        /// Without an explicit player, keyboard input is requested for PlayerIndex.One.
        /// </summary>
        public override void Update(GameTime gameTime, bool isHovered, ButtonState buttonState)
        {
            this.Update(gameTime, PlayerIndex.One, isHovered, buttonState);
        }

        public void Update(GameTime gameTime, PlayerIndex playerIndex, bool isHovered, ButtonState buttonState)
        {
            // A click is the release of a press that happened while hovered; a click while focused
            // only drops focus.
            if (isHovered && buttonState == ButtonState.Released &&
                this.controllableState == PEControllableState.Pressed)
            {
                // in case of a click
                
                if (this.hasFocus) this.hasFocus = false;
                else if (this.isEditable)
                {
                    this.hasFocus = true;
                    // The keyboard opens asynchronously with the current text as default, and the
                    // field passes itself as state so the callback can check where the result
                    // belongs.
                    Guide.BeginShowKeyboardInput(playerIndex, this.keyboardInputTitle, this.keyboardInputDescription, this.text, KeyboardInputCallback, this);
                }
            }

            base.Update(gameTime, isHovered, buttonState);
        }

        public override void Draw(Vector2 scale)
        {
            base.Draw(scale);
        }

        protected override void CalculateTextPosition()
        {
            if (this.textFont != null && this.text != null && this.text.Length > 0)
            {
                this.textPosition = (new Vector2(this.destinationRectangle.Width, this.destinationRectangle.Height) - this.textFont.MeasureString(this.text) * textFontScale) / 2;
                // The 2 pixel downward nudge is added on top of exact centring.
                this.textPosition.Y += 2;
            }
        }

        /// <summary>
        /// This runs on a thread other than the game loop, which is why hasFocus is volatile; any
        /// exception is handed to the game instead of being lost on that thread.
        /// </summary>
        private void KeyboardInputCallback(IAsyncResult ar)
        {
           
            try
            {
                if (ar.AsyncState != this) return;
                string input = Guide.EndShowKeyboardInput(ar);

                // Cancelled or empty input leaves the current text unchanged.
                if (this.textFont != null && input != null && input.Length > 0)
                {
                    ReadOnlyCollection<char> availableChars = this.textFont.Characters;
                    for (int i = 0; i < input.Length; i++)
                    {
                        // remove characters the font cannot draw
                        if (!availableChars.Contains(input[i])) input = input.Remove(i--, 1);
                    }

                    // Input is cut to textMaxLength after removing characters the font cannot
                    // draw, so e.g. 20 drawable characters become the first 15.
                    this.text = input.Substring(0, input.Length > this.textMaxLength ? this.textMaxLength : input.Length);
                }

                this.CalculateTextPosition();

                this.hasFocus = false;
            }
            catch (Exception e)
            {
                this.game.exception = e;
            }
            
        }

        #region Properties
        /// <summary>
        /// The text to draw.
        /// </summary>
        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }

        /// <summary>
        /// Can the EditField be edited or not?
        /// </summary>
        public bool IsEditable
        {
            get { return isEditable; }
            set { this.isEditable = value; }
        }

        public bool HasFocus
        {
            get { return this.hasFocus; }
        }

        public ushort TextMaxLength
        {
            get { return this.textMaxLength; }
            set { this.textMaxLength = value; }
        }
        #endregion
    }
}
