/*
 * Shows a short tooltip-style text that fades in, holds, fades out and drifts upward over three
 * seconds of game time, then hides itself. The constructors forward to the tooltip base class and
 * start with fully transparent text, and Update alone drives the animation through blendStatus.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Packeis
{
    public class PEToast : PEToolTip
    {
        /// <summary>
        /// Animation progress from 0 to 1, advancing by 1 per 3000 ms of elapsed game time and
        /// clamped at 1 when finished.
        /// </summary>
        float blendStatus;

        public PEToast(PEGame game, string text, string textFontName) :
            this(game, text, textFontName, PEGame.FontColor_Caption)
        { }
        public PEToast(PEGame game, string text, string textFontName, float textFontScale) :
            this(game, text, textFontName, textFontScale, PEGame.FontColor_Caption)
        { }
        public PEToast(PEGame game, string text, string textFontName, Color textColor) :
            this(game, text, textFontName, textColor, null)
        { }
        public PEToast(PEGame game, string text, string textFontName, float textFontScale, Color textColor) :
            this(game, text, textFontName, textFontScale, textColor, null)
        { }
        public PEToast(PEGame game, string text, string textFontName, Color textColor, string textureName) :
            base(game, text, textFontName, textColor, textureName)
        {
            // Starts transparent so the first frames fade in rather than appearing at full
            // opacity.
            this.textColor.A = 0;
        }
        public PEToast(PEGame game, string text, string textFontName, float textFontScale, Color textColor, string textureName) :
            base(game, text, textFontName, textFontScale, textColor, textureName)
        {
            this.textColor.A = 0;
        }
        public override void Update(GameTime gameTime, bool isHovered, ButtonState buttonState)
        {
            if (!this.isVisible) return;
            // At 60 frames per second each frame adds about 16.7 / 3000, roughly 0.0056.
            blendStatus += (float)gameTime.ElapsedGameTime.TotalMilliseconds / 3000.0f;
            if (blendStatus < 1.0f)
            {
                // Alpha rises over the first 15% (0.45 s), stays 255 until 60% (1.8 s), then falls
                // over the last 40%; at blendStatus 0.8, (0.8 - 0.6) / 0.4 = 0.5 gives SmoothStep
                // 127.5, which the cast makes 127.
                if (blendStatus < 0.15f)
                    this.textColor.A = (byte)(MathHelper.SmoothStep(0.0f, 255.0f, blendStatus / 0.15f));
                else if (this.blendStatus > 0.6f)
                    this.textColor.A = (byte)(MathHelper.SmoothStep(255.0f, 0.0f, (blendStatus - 0.6f) / 0.4f));
                else
                    this.textColor.A = 255;
                // The text rises by up to four times the toast's height, eased so the motion
                // starts and ends slowly.
                this.textPosition.Y = MathHelper.SmoothStep(0, -this.Size.Y * 4, this.blendStatus);
            }
            else { this.blendStatus = 1.0f; this.isVisible = false; }
        }
    }
}
