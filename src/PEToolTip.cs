/*
 * Draws a tooltip box whose text size sets the box size unless an explicit size is given. Every
 * constructor ends in a base call, using the GUI tooltip texture by default, and then passes -1 to
 * SetSize. CalculateTextPosition later replaces any negative width or height with a size taken
 * from the font measurement, then places the text inside the box.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace Packeis
{
    public class PEToolTip: PEControllable 
    {
        public PEToolTip(PEGame game, String text, String textFontName):this(game, text, textFontName,PEGame.FontColor_Standard)
        {

        }
        public PEToolTip(PEGame game, String text, String textFontName, float textFontScale) : this(game, text, textFontName, textFontScale, PEGame.FontColor_Standard)
        {
            
        }
        public PEToolTip(PEGame game, String text, String textFontName,Color textColor):this(game,text,textFontName,textColor,"Textures/GUI/ToolTip")
        {
        }
        public PEToolTip(PEGame game, String text, String textFontName,float textFontScale,Color textColor):this(game,text,textFontName,textColor)
        {
            // The field is assigned after the chained constructor has already called SetSize, and
            // not through the TextFontScale property, so that setter's -1 reset does not run here.
            this.textFontScale = textFontScale;
        }
        public PEToolTip(PEGame game, String text, String textFontName,Color textColor,String textureName):base (game,text,textFontName,textureName,null,null)
        {
            this.TextColor = textColor;
            this.SetSize(-1, -1);
        }
        public PEToolTip(PEGame game, String text, String textFontName, float textFontScale, Color textColor, String textureName):base (game,text,textFontName,textFontScale,textureName,null,null)
        {
            this.TextColor = textColor;
            this.SetSize(-1, -1);
        }


        /// <summary>
        /// A non-negative argument overwrites the rectangle after the base call. A negative one
        /// leaves whatever base.SetSize produced, and any dimension still negative is filled in by
        /// CalculateTextPosition.
        /// </summary>
        override public void SetSize(int width, int height)
        {
            base.SetSize(width, height);
            if (width >= 0) destinationRectangle.Width = width;
            if (height>=0) destinationRectangle.Height = height;
        }

        protected override void CalculateTextPosition()
        {
            if(this.textFont!=null&&this.text!=null&&this.text.Length>0)
            {
                Vector2 textSize = this.textFont.MeasureString(this.text)*this.textFontScale;
                // For example, text measuring 100 by 20 at scale 1 gives a box 110 wide, 5 pixels
                // either side to match the X offset below, and 17 high.
                if(this.destinationRectangle.Width<0)
                {
                    this.destinationRectangle.Width = (int)textSize.X+10;
                }
                if (this.destinationRectangle.Height < 0)
                {
                    this.destinationRectangle.Height = (int)(textSize.Y*0.85f);
                }
                // The text is centred vertically and then moved down 2 pixels: with the 17-high
                // box and 20-high text, Y = (17 - 20) / 2 + 2 = 0.5.
                this.textPosition = new Vector2(5f,(this.destinationRectangle.Height-textSize.Y)/2);
                textPosition.Y += 2;
            }
        }

        override public String Text
        {
            get
            {
                return base.Text;
            }
            set
            {
                // Both dimensions go back to -1 so that the box is measured again from the new
                // text instead of keeping the old size.
                this.destinationRectangle.Width = this.destinationRectangle.Height = -1;
                base.Text = value;
            }
        }

        override public float TextFontScale
        {
            get
            {
                return base.TextFontScale;
            }
            set
            {
                this.destinationRectangle.Width = this.destinationRectangle.Height = -1;
                base.TextFontScale = value;
            }
        }
    }
}
