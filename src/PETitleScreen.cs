/*
 * Renders a title screen with a background, a pulsing loading line and a player-statistics panel.
 * A full-size title image and a logo sit on top and fade out after four seconds. Update advances
 * two timers, animates the alpha of three colours and rebuilds cached statistics strings only when
 * the shown player changes. Draw paints purely from those fields. LoadContent must run before
 * Initialize, because DeviceReset reads texture sizes; if it has not, the resulting exception is
 * stored in game.exception instead of being thrown.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Packeis
{
	public class PETitleScreen : PEBase
	{
		/// <summary>
		/// Only grows while the game window is active. The overlay stays opaque until 4000 ms, then
		/// fades linearly to invisible at 5000 ms.
		/// </summary>
		protected TimeSpan foregroundTimer;
		/// <summary>
		/// Cycle clock for one player's statistics. It reads zero until the overlay is gone and at
		/// least one player is loaded, so the panel starts at alpha 0.
		/// </summary>
		protected TimeSpan statisticsTimer;

		protected SpriteBatch spriteBatch;
		/// <summary>
		/// Area in back-buffer pixels that drives uiScale and the logo position.
		/// </summary>
		protected Rectangle titleSafeArea;
		protected Texture2D titleScreenTexture;
		protected Texture2D backgroundTexture;
		protected Texture2D companyLogoTexture;
		protected Rectangle backgroundRect;
		protected Rectangle companyLogoRect;
		protected int statisticsPlayerIndex;
		/// <summary>
		/// Scale relative to a 1024x768 layout, so the fixed pixel offsets in Draw grow with the
		/// screen.
		/// </summary>
		protected float uiScale = 1.0f;
		protected Color foregroundColor = Color.White;
		protected Color statisticsTextColor = PEGame.FontColor_Standard;
		protected Color loadingTextColor = PEGame.FontColor_Standard;
		protected SpriteFont textFont;
		/// <summary>
		/// While this is null, Draw shows the no-statistics message instead of the panel.
		/// </summary>
		protected string textPlayerName;
		protected string textWinrate;
		protected string textGamesWonLostAborted;
		protected string textPlayedAgainstAIReal;
		protected string textEatenFishes;
		protected string textVisitedFloes;
		protected string textFavoriteColor;
		/// <summary>
		/// Starts true so the first Update with loaded statistics builds the strings.
		/// </summary>
		protected bool updateStatistics = true;

		public PETitleScreen (PEGame game) : base(game)
		{
		}

		public void Initialize ()
		{
			spriteBatch = new SpriteBatch (game.GraphicsDevice);

			// Layout depends on back-buffer size, so it is recomputed after every device reset.
			// The direct call below produces the first layout.
			game.GraphicsDevice.DeviceReset += new EventHandler<EventArgs> (DeviceReset);
			DeviceReset (this, null);
		}

		void DeviceReset (object sender, EventArgs e)
		{
			try {
				// In full screen the display's safe margins are halved. Example: buffer width
				// 1280, safe X 64, width 1152 gives X 32 and width 1152 + 64 = 1216, leaving 32
				// pixels at each side.
				if (game.GraphicsDevice.PresentationParameters.IsFullScreen && !game.GraphicsDevice.DisplayMode.TitleSafeArea.IsEmpty) {
					titleSafeArea = game.GraphicsDevice.DisplayMode.TitleSafeArea;
					titleSafeArea.X = titleSafeArea.X / 2;
					titleSafeArea.Y = titleSafeArea.Y / 2;
					titleSafeArea.Width = titleSafeArea.Width + (game.GraphicsDevice.PresentationParameters.BackBufferWidth - titleSafeArea.Width) / 2;
					titleSafeArea.Height = titleSafeArea.Height + (game.GraphicsDevice.PresentationParameters.BackBufferHeight - titleSafeArea.Height) / 2;
				} else {
					// Windowed, or with no safe area reported, the whole back buffer is used.
					titleSafeArea = new Rectangle (
						0,
						0,
						game.GraphicsDevice.PresentationParameters.BackBufferWidth,
						game.GraphicsDevice.PresentationParameters.BackBufferHeight);
				}

				// For 4:3 or wider screens, height limits the layout, otherwise width does.
				// Example: 1920x1080 gives 1.78, so uiScale = 1080 / 768 = 1.40625.
				if ((float)titleSafeArea.Width / (float)titleSafeArea.Height >= 1.3333f) {
					uiScale = (float)titleSafeArea.Height / 768;
				} else {
					uiScale = (float)titleSafeArea.Width / 1024;
				}

				// The test reads as texture aspect > screen aspect, using integer maths on the
				// preferred sizes. Either branch fills the screen while keeping aspect. The
				// overflowing side is centred with a negative offset, so it is cropped evenly.
				if ((titleScreenTexture.Width * game.graphics.PreferredBackBufferHeight / game.graphics.PreferredBackBufferWidth) > titleScreenTexture.Height) {
					backgroundRect = new Rectangle (
						0,
						0,
						(game.graphics.PreferredBackBufferHeight * titleScreenTexture.Width / titleScreenTexture.Height),
						game.graphics.PreferredBackBufferHeight);
					backgroundRect.X = (game.graphics.PreferredBackBufferWidth - backgroundRect.Width) / 2;
				} else {
					backgroundRect = new Rectangle (
						0,
						0,
						game.graphics.PreferredBackBufferWidth,
						(game.graphics.PreferredBackBufferWidth * titleScreenTexture.Height / titleScreenTexture.Width));
					backgroundRect.Y = (game.graphics.PreferredBackBufferHeight - backgroundRect.Height) / 2;
				}

				// The logo is a quarter of the safe width wide, with its height kept in texture
				// proportion. Width / 4 is truncated before multiplying.
				companyLogoRect = new Rectangle (0, 0, titleSafeArea.Width / 4, titleSafeArea.Width / 4 * companyLogoTexture.Height / companyLogoTexture.Width);
				// Anchors the logo to the bottom-right corner of the safe area.
				companyLogoRect.X = titleSafeArea.Right - companyLogoRect.Width;
				companyLogoRect.Y = titleSafeArea.Bottom - companyLogoRect.Height;
			} catch (Exception ex) {
				// Any layout failure is handed to the game object rather than propagated.
				game.exception = ex;
			}
		}

		/// <summary>
		/// Fills the font and the three textures that DeviceReset and Draw read.
		/// </summary>
		public void LoadContent (ContentManager contentManager)
		{
			textFont = contentManager.Load<SpriteFont> ("Fonts/Standard");
			titleScreenTexture = contentManager.Load<Texture2D>("Textures/TitleScreenWithText");
			backgroundTexture = contentManager.Load<Texture2D>("Textures/TitleScreenBackground");
			companyLogoTexture = contentManager.Load<Texture2D>("Textures/CompanyLogo");
		}

		public void Update (GameTime gameTime)
		{

			// An inactive window pauses the overlay fade and the statistics cycle.
			if (game.IsActive) {
				foregroundTimer += gameTime.ElapsedGameTime;
			}

			// Example: at 4500 ms the alpha is 255 × 0.5 = 127.5, truncated to 127.
			if (foregroundTimer.TotalMilliseconds < 4000) {
				// Restores full RGBA, because the branches below change only A.
				foregroundColor = Color.White;
			} else if (foregroundTimer.TotalMilliseconds > 5000) {
				foregroundColor.A = 0;
			} else {
				foregroundColor.A = (byte)(255 * (1.0 - ((foregroundTimer.TotalMilliseconds - 4000) / 1000)));
			}

			// Sine pulse between alpha 0 and 255, with a period of 2π × 350 ≈ 2199 ms of total
			// game time.
			loadingTextColor.A = (byte)(255 * ((1 + Math.Sin (gameTime.TotalGameTime.TotalMilliseconds / 350)) / 2));

			// statistics
			if (game.statistics.IsStatisticsLoaded && game.statistics.PlayerStatistics.Count > 0 && foregroundTimer.TotalMilliseconds > 5000) {
				// The statistics clock advances only after the overlay has fully faded and at
				// least one player is loaded.
				statisticsTimer += gameTime.ElapsedGameTime;
			}

			// Fade in over the first 500 ms. For example, 250 ms gives alpha 127.
			if (statisticsTimer.TotalMilliseconds < 500) {
				statisticsTextColor.A = (byte)(255 * (statisticsTimer.TotalMilliseconds / 500));
			} else if (statisticsTimer.TotalMilliseconds >= 500 && statisticsTimer.TotalMilliseconds < 4500) {
				// Hold fully visible for four seconds.
				statisticsTextColor.A = 255;
			} else if (game.statistics.PlayerStatistics.Count > 1) {
				if (statisticsTimer.TotalMilliseconds >= 4500 && statisticsTimer.TotalMilliseconds < 5000) {
					// Fade out over 4500–5000 ms, mirroring the fade in.
					statisticsTextColor.A = (byte)(255 * (1 - ((statisticsTimer.TotalMilliseconds - 4500) / 500)));
				} else {
					statisticsTextColor.A = 0;
					// Past 5000 ms, move to the next player, wrapping to 0 after the last. The
					// timer restarts the fade in, and the flag forces the strings to be rebuilt.
					statisticsPlayerIndex++;
					if (statisticsPlayerIndex >= game.statistics.PlayerStatistics.Count) {
						statisticsPlayerIndex = 0;
					}
					statisticsTimer = new TimeSpan ();
					updateStatistics = true;
				}
			}

			// The index check also skips an empty list, leaving the old strings (or null) in
			// place.
			if (updateStatistics && game.statistics.IsStatisticsLoaded && statisticsPlayerIndex < game.statistics.PlayerStatistics.Count) {
				textPlayerName = game.statistics.PlayerStatistics [statisticsPlayerIndex].playerName;

				// Win rate is won / (won + lost + aborted), truncated to a whole percent: 3 won, 1
				// lost, 0 aborted gives 75%. Zero wins yields "0%" without dividing, so all-zero
				// counts never reach the division.
				if (game.statistics.PlayerStatistics [statisticsPlayerIndex].wonGames > 0) {
					textWinrate = string.Format ("{0:d}%", ((int)((float)game.statistics.PlayerStatistics [statisticsPlayerIndex].wonGames / ((float)game.statistics.PlayerStatistics [statisticsPlayerIndex].wonGames + (float)game.statistics.PlayerStatistics [statisticsPlayerIndex].lostGames + (float)game.statistics.PlayerStatistics [statisticsPlayerIndex].abortedGames) * 100)));
				} else {
					textWinrate = "0%";
				}
				textGamesWonLostAborted = string.Format ("{0:d} / {1:d} / {2:d}", game.statistics.PlayerStatistics [statisticsPlayerIndex].wonGames, game.statistics.PlayerStatistics [statisticsPlayerIndex].lostGames, game.statistics.PlayerStatistics [statisticsPlayerIndex].abortedGames);
				textPlayedAgainstAIReal = string.Format ("{0:d} / {1:d}", game.statistics.PlayerStatistics [statisticsPlayerIndex].playedAgainstAI, game.statistics.PlayerStatistics [statisticsPlayerIndex].playedAgainstRealPlayer);
				textEatenFishes = string.Format ("{0:d}", game.statistics.PlayerStatistics [statisticsPlayerIndex].eatenFishes);
				textVisitedFloes = string.Format ("{0:d}", game.statistics.PlayerStatistics [statisticsPlayerIndex].visitedFloes);
				// Picks the first colour, in the order blue, yellow, green, red, whose count is at
				// least each other count. Ties go to the earlier colour (blue 2, yellow 2 gives
				// blue), and red wins only when none of the first three is a maximum.
				if (game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithBlueColor >= game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithYellowColor && game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithBlueColor >= game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithGreenColor && game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithBlueColor >= game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithRedColor) {
					textFavoriteColor = game.rm.GetString ("TitleScreen_Blue");
				} else if (game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithYellowColor >= game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithBlueColor && game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithYellowColor >= game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithGreenColor && game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithYellowColor >= game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithRedColor) {
					textFavoriteColor = game.rm.GetString ("TitleScreen_Yellow");
				} else if (game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithGreenColor >= game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithBlueColor && game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithGreenColor >= game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithYellowColor && game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithGreenColor >= game.statistics.PlayerStatistics [statisticsPlayerIndex].playedWithRedColor) {
					textFavoriteColor = game.rm.GetString ("TitleScreen_Green");
				} else {
					textFavoriteColor = game.rm.GetString ("TitleScreen_Red");
				}
				// Strings are rebuilt again only when the shown player changes.
				updateStatistics = false;
			}
		}

		public void Draw ()
		{
			Point center;

			// The anchor is horizontally centred on the background, one fifth down from its top.
			center.X = backgroundRect.Left + ((backgroundRect.Right - backgroundRect.Left) / 2);
			center.Y = backgroundRect.Top + ((backgroundRect.Bottom - backgroundRect.Top) / 5);

			game.GraphicsDevice.Clear (Color.White);

			// Non-premultiplied blending lets a colour with RGB 255 and reduced A draw
			// translucently, which the fades rely on.
			spriteBatch.Begin (SpriteSortMode.Deferred, BlendState.NonPremultiplied);
			// Order matters: background, then text, then title image and logo on top. The overlay
			// hides the panel until it has faded.
			spriteBatch.Draw (backgroundTexture, backgroundRect, Color.White);
			if (textFont != null) {
				if (textPlayerName != null) {
					// The name is centred by subtracting half its measured width at the same 0.7 ×
					// uiScale scale it is drawn at.
					spriteBatch.DrawString (textFont, textPlayerName, new Vector2 (center.X - textFont.MeasureString (textPlayerName).X * uiScale * 0.7f / 2, center.Y - 30 * uiScale), statisticsTextColor, 0.0f, Vector2.Zero, uiScale * 0.7f, SpriteEffects.None, 0.0f);
					// Labels sit in a left column at −450 scaled pixels and values at +300. Rows
					// are 50 apart, drawn at 0.6 × uiScale.
					spriteBatch.DrawString (textFont, game.rm.GetString ("TitleScreen_Winrate"), new Vector2 (center.X - 450 * uiScale, center.Y + 50 * uiScale), statisticsTextColor, 0.0f, Vector2.Zero, uiScale * 0.6f, SpriteEffects.None, 0.0f);
					spriteBatch.DrawString (textFont, textWinrate, new Vector2 (center.X + 300 * uiScale, center.Y + 50 * uiScale), statisticsTextColor, 0.0f, Vector2.Zero, uiScale * 0.6f, SpriteEffects.None, 0.0f);
					spriteBatch.DrawString (textFont, game.rm.GetString ("TitleScreen_GamesWonLostAborted"), new Vector2 (center.X - 450 * uiScale, center.Y + 100 * uiScale), statisticsTextColor, 0.0f, Vector2.Zero, uiScale * 0.6f, SpriteEffects.None, 0.0f);
					spriteBatch.DrawString (textFont, textGamesWonLostAborted, new Vector2 (center.X + 300 * uiScale, center.Y + 100 * uiScale), statisticsTextColor, 0.0f, Vector2.Zero, uiScale * 0.6f, SpriteEffects.None, 0.0f);
					spriteBatch.DrawString (textFont, game.rm.GetString ("TitleScreen_PlayedAgainstAIReal"), new Vector2 (center.X - 450 * uiScale, center.Y + 150 * uiScale), statisticsTextColor, 0.0f, Vector2.Zero, uiScale * 0.6f, SpriteEffects.None, 0.0f);
					spriteBatch.DrawString (textFont, textPlayedAgainstAIReal, new Vector2 (center.X + 300 * uiScale, center.Y + 150 * uiScale), statisticsTextColor, 0.0f, Vector2.Zero, uiScale * 0.6f, SpriteEffects.None, 0.0f);
					spriteBatch.DrawString (textFont, game.rm.GetString ("TitleScreen_EatenFishes"), new Vector2 (center.X - 450 * uiScale, center.Y + 200 * uiScale), statisticsTextColor, 0.0f, Vector2.Zero, uiScale * 0.6f, SpriteEffects.None, 0.0f);
					spriteBatch.DrawString (textFont, textEatenFishes, new Vector2 (center.X + 300 * uiScale, center.Y + 200 * uiScale), statisticsTextColor, 0.0f, Vector2.Zero, uiScale * 0.6f, SpriteEffects.None, 0.0f);
					spriteBatch.DrawString (textFont, game.rm.GetString ("TitleScreen_VisitedFloes"), new Vector2 (center.X - 450 * uiScale, center.Y + 250 * uiScale), statisticsTextColor, 0.0f, Vector2.Zero, uiScale * 0.6f, SpriteEffects.None, 0.0f);
					spriteBatch.DrawString (textFont, textVisitedFloes, new Vector2 (center.X + 300 * uiScale, center.Y + 250 * uiScale), statisticsTextColor, 0.0f, Vector2.Zero, uiScale * 0.6f, SpriteEffects.None, 0.0f);
					spriteBatch.DrawString (textFont, game.rm.GetString ("TitleScreen_FavoriteColor"), new Vector2 (center.X - 450 * uiScale, center.Y + 300 * uiScale), statisticsTextColor, 0.0f, Vector2.Zero, uiScale * 0.6f, SpriteEffects.None, 0.0f);
					spriteBatch.DrawString (textFont, textFavoriteColor, new Vector2 (center.X + 300 * uiScale, center.Y + 300 * uiScale), statisticsTextColor, 0.0f, Vector2.Zero, uiScale * 0.6f, SpriteEffects.None, 0.0f);
				} else {
					// With no player shown yet, the message is centred 40% down the background in
					// the standard colour, with no fade.
					spriteBatch.DrawString (textFont, game.rm.GetString ("TitleScreen_NoStatisticsAvailable"), new Vector2 (backgroundRect.Left + ((backgroundRect.Right - backgroundRect.Left) / 2), backgroundRect.Top + ((backgroundRect.Bottom - backgroundRect.Top) / 2.5f)) - textFont.MeasureString (game.rm.GetString ("TitleScreen_NoStatisticsAvailable")) * uiScale * 0.7f / 2, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, uiScale * 0.7f, SpriteEffects.None, 0.0f);
				}
				// The pulsing loading line is centred one fifth of the background height above its
				// bottom.
				spriteBatch.DrawString (textFont, game.rm.GetString ("TitleScreen_Loading"), new Vector2 (backgroundRect.Left + ((backgroundRect.Right - backgroundRect.Left) / 2), backgroundRect.Bottom - ((backgroundRect.Bottom - backgroundRect.Top) / 5)) - textFont.MeasureString (game.rm.GetString ("TitleScreen_Loading")) * uiScale * 0.8f / 2, loadingTextColor, 0.0f, Vector2.Zero, uiScale * 0.8f, SpriteEffects.None, 0.0f);
			}
			// The title image covers the same rectangle as the background and fades with
			// foregroundColor.
			spriteBatch.Draw (titleScreenTexture, backgroundRect, foregroundColor);

			spriteBatch.Draw (companyLogoTexture, companyLogoRect, foregroundColor);

			// The batch is Deferred, so everything is submitted here in call order.
			spriteBatch.End ();
		}
	}
}
