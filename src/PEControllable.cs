/*
 * Implements the shared behaviour of GUI elements that show one of three textures and an optional
 * line of text inside a rectangle. LoadContent must run first: it loads the font and textures,
 * fills in missing hovered or pressed textures from others, and sizes the rectangle from a texture
 * when no size was set. Each frame, Update turns the pointer position and button state into a
 * Normal, Hovered or Pressed state and latches a completed click, which IsPressedAndReleased hands
 * out once. Draw picks the texture for the current state and draws it, scaled, through the game's
 * GUI sprite batch. Subclasses supply CalculateTextPosition, which reruns whenever the size, text
 * or font scale changes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;

namespace Packeis
{
	/* -----------Base class for all GUI elements------------ */
	public abstract class PEControllable : PEBase
	{
		/// <summary>
		/// Pressed is entered only on a released-to-pressed edge while the pointer is over an
		/// enabled element, and IsHovered counts both Hovered and Pressed.
		/// </summary>
		protected enum PEControllableState { Normal, Hovered, Pressed }

		private String textFontName;
		protected PEControllableState controllableState;
		protected Rectangle destinationRectangle;
		protected String text = "";
		protected Color textColor = Color.White;
		protected Texture2D normalTexture;
		protected Texture2D hoveredTexture;
		protected Texture2D pressedTexture;
		protected String normalTextureName;
		protected String hoveredTextureName;
		protected String pressedTextureName;
		protected SpriteFont textFont;
		protected float textFontScale;
		protected Vector2 textPosition;
		protected ButtonState previousButtonState;
		/// <summary>
		/// Set when the button is released over the element after a press began on it, and stays
		/// set until IsPressedAndReleased reads it.
		/// </summary>
		protected bool pressedAndReleased;
		protected bool isVisible;
		protected bool isEnabled;

		/// <summary>
		/// Sets textPosition as an offset from the rectangle's top-left corner, which Draw adds to
		/// the rectangle position.
		/// </summary>
		protected abstract void CalculateTextPosition();

		public PEControllable(PEGame game, String text, string textFontName, String normalTextureName)
            : this(game, text, textFontName, normalTextureName, null, null) { }

        public PEControllable(PEGame game, String text, string textFontName, float textFontScale, String normalTextureName)
            : this(game, text, textFontName, textFontScale, normalTextureName, null, null) { }

        /// <summary>
        /// The shorter constructors end here with a font scale of .5 and null names for the hovered
        /// and pressed textures, which LoadContent replaces with fallbacks.
        /// </summary>
        public PEControllable(PEGame game, String text, string textFontName, String normalTextureName, String hoveredTextureName, String pressedTextureName)
			: this(game, text, textFontName, .5f, normalTextureName, hoveredTextureName, pressedTextureName) { }

                                /// <summary>
                                /// Only stores asset names, and nothing is loaded until
                                /// LoadContent. The rectangle starts with zero size, which lets
                                /// LoadContent take the size from a texture.
                                /// </summary>
                                public PEControllable(PEGame game, String text, string textFontName, float textFontScale, String normalTextureName, String hoveredTextureName, String pressedTextureName)
			: base(game)
		{
			this.text = text;
			this.textFontName = textFontName;
            this.textFontScale = textFontScale;
			this.normalTextureName = normalTextureName;
			this.hoveredTextureName = hoveredTextureName;
			this.pressedTextureName = pressedTextureName;
			this.destinationRectangle = new Rectangle();
			this.controllableState = PEControllableState.Normal;
			this.isVisible = true;
			this.isEnabled = true;
		}

		public virtual void LoadContent(ContentManager contentManager)
		{
			if (contentManager == null)
				throw new InvalidOperationException("The ContentManager is null!");


			if (textFontName != null && textFontName.Length > 0)
				textFont = contentManager.Load<SpriteFont>(textFontName);

			if (normalTextureName != null && normalTextureName.Length > 0)
				normalTexture = contentManager.Load<Texture2D>(normalTextureName);

			// Fallbacks chain: a missing hovered texture reuses the normal one and a missing
			// pressed texture reuses the hovered one, so with neither name given both states show
			// the normal texture.
			if (hoveredTextureName != null && hoveredTextureName.Length > 0)
				hoveredTexture = contentManager.Load<Texture2D>(hoveredTextureName);
			else
				hoveredTexture = normalTexture;

			if (pressedTextureName != null && pressedTextureName.Length > 0)
				pressedTexture = contentManager.Load<Texture2D>(pressedTextureName);
			else
				pressedTexture = hoveredTexture;


			// A size set beforehand through SetSize or Size is kept. Only a zero width or height
			// triggers sizing from the first loaded texture, checked in the order normal, hovered,
			// pressed.
			if (destinationRectangle.Height == 0 || destinationRectangle.Width == 0)
			{
				if (normalTexture != null)
					this.SetSize(normalTexture.Width, normalTexture.Height);
				else if (hoveredTexture != null)
					this.SetSize(hoveredTexture.Width, hoveredTexture.Height);
				else if (pressedTexture != null)
					this.SetSize(pressedTexture.Width, pressedTexture.Height);
			}

			// Runs even when no sizing happened, so the text position reflects the font loaded
			// above.
			CalculateTextPosition();
		}

		public virtual void Update(GameTime gameTime, Point pointerPosition, ButtonState buttonState)
		{
			if (!isVisible)
				return;

			// A pointer exactly at Point.Zero is treated as no pointer, so it never hovers an
			// element, even one that covers the origin.
			Update(gameTime, (pointerPosition != Point.Zero && this.Contains(pointerPosition)), buttonState);
		}

		public virtual void Update(GameTime gameTime, bool isHovered, ButtonState buttonState)
		{
			if (!isVisible)
				return;

			// Worked sequence while hovered: a released button gives Hovered; then pressed with
			// the previous state released gives Pressed; further pressed frames keep Pressed; and
			// the release sets pressedAndReleased and returns to Hovered. Leaving the element,
			// disabling it or the game losing focus resets the state to Normal and drops the
			// pending click. Entering with the button already held stays Normal, since neither
			// branch matches.
			if (isEnabled && isHovered && game.IsActive)
			{
				if (previousButtonState == ButtonState.Released && buttonState == ButtonState.Pressed)
					controllableState = PEControllableState.Pressed;
				else if (buttonState == ButtonState.Released)
				{
					if (controllableState == PEControllableState.Pressed)
						pressedAndReleased = true;

					controllableState = PEControllableState.Hovered;
				}
			}
			else
				controllableState = PEControllableState.Normal;

			// Recorded on every visible frame, hovered or not, so a press that began outside the
			// element is not seen as a new edge once the pointer moves in.
			previousButtonState = buttonState;
		}

		public virtual void Draw()
		{
			Draw(Vector2.One);
		}

		/// <summary>
		/// Scale multiplies position and size alike, so a rectangle of (10, 20, 100, 40) with scale
		/// (2, 1) draws at (20, 20) with a size of 200 by 40. Text uses scale times textFontScale.
		/// </summary>
		public virtual void Draw(Vector2 scale)
		{
			if (!isVisible || this.game.guiManager.spriteBatch == null)
				return;

			switch (controllableState)
			{
				case PEControllableState.Normal:
					if (normalTexture != null)
						this.game.guiManager.spriteBatch.Draw(normalTexture,
							new Rectangle((int)(destinationRectangle.X * scale.X), (int)(destinationRectangle.Y * scale.Y), (int)(destinationRectangle.Width * scale.X), (int)(destinationRectangle.Height * scale.Y)),
							Color.White);
					break;
				case PEControllableState.Hovered:
					if (hoveredTexture != null)
						this.game.guiManager.spriteBatch.Draw(hoveredTexture,
							new Rectangle((int)(destinationRectangle.X * scale.X), (int)(destinationRectangle.Y * scale.Y), (int)(destinationRectangle.Width * scale.X), (int)(destinationRectangle.Height * scale.Y)),
							Color.White);
					break;
				case PEControllableState.Pressed:
					if (pressedTexture != null)
						this.game.guiManager.spriteBatch.Draw(pressedTexture,
							new Rectangle((int)(destinationRectangle.X * scale.X), (int)(destinationRectangle.Y * scale.Y), (int)(destinationRectangle.Width * scale.X), (int)(destinationRectangle.Height * scale.Y)),
							Color.White);
					break;
			}

			// Text is drawn after the texture so it appears on top.
			if (textFont != null && text != null && text.Length > 0)
				this.game.guiManager.spriteBatch.DrawString(textFont, text, (new Vector2(destinationRectangle.X, destinationRectangle.Y) + textPosition) * scale, textColor, 0.0f, Vector2.Zero, (scale * textFontScale), SpriteEffects.None, 0.0f);
		}

		public virtual void SetSize(int width, int height)
		{
			this.destinationRectangle.Width = width;
			this.destinationRectangle.Height = height;
			CalculateTextPosition();
		}

		/// <summary>
		/// The text position needs no update here because it is relative to the rectangle's corner.
		/// </summary>
		public virtual void SetPosition(int x, int y)
		{
			this.destinationRectangle.X = x;
			this.destinationRectangle.Y = y;
		}

		public virtual bool Contains(int x, int y)
		{
			return this.destinationRectangle.Contains(x, y);
		}

		public virtual bool Contains(Point point)
		{
			return this.destinationRectangle.Contains(point);
		}

		public virtual String Text
		{
			get
			{
				return text;
			}
			set
			{
				text = value;
				CalculateTextPosition();
			}
		}

		public virtual float TextFontScale
		{
			get
			{
				return textFontScale;
			}
			set
			{
				textFontScale = value;
				CalculateTextPosition();
			}
		}

		public virtual Color TextColor
		{
			get
			{
				return textColor;
			}
			set
			{
				textColor = value;
			}
		}

		public virtual Point Position
		{
			get
			{
				return this.destinationRectangle.Location;
			}
			set
			{
				SetPosition(value.X, value.Y);
			}
		}

		public virtual Rectangle Rectangle
		{
			get
			{
				return this.destinationRectangle;
			}
			set
			{
				this.destinationRectangle = value;
			}
		}

		public virtual Point Size
		{
			get
			{
				return new Point(this.destinationRectangle.Width, this.destinationRectangle.Height);
			}
			set
			{
				// A negative component on either axis rejects the whole value and leaves the size
				// unchanged.
				if (value.X >= 0 && value.Y >= 0)
					SetSize(value.X, value.Y);
			}
		}

		public virtual bool IsVisible
		{
			get
			{
				return isVisible;
			}
			set
			{
				this.isVisible = value;
			}
		}

		public virtual bool IsEnabled
		{
			get
			{
				return isEnabled;
			}
			set
			{
				this.isEnabled = value;
			}
		}

		public virtual bool IsHovered
		{
			get
			{
				return (controllableState == PEControllableState.Hovered) || (controllableState == PEControllableState.Pressed);
			}
		}

		public virtual bool IsPressedAndReleased
		{
			get
			{
				// Reading clears the flag, so each completed click is reported once, to one
				// reader.
				bool wasPressedAndReleased = pressedAndReleased;
				pressedAndReleased = false;
				return wasPressedAndReleased;
			}
		}
	}
}
