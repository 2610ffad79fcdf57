using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Packeis
{

	/**
	 * A GUI Frame which shows the game instructions.
	 * The player can go back or start a new game from here. */
	public class PEInstructionsFrame : PEFrame
	{

		/**
		 * Holds a reference to a drawable font which is used for header strings. */
		private SpriteFont standardFont;

		/**
		 * Holds a reference to a drawable font which is used for sub headers and normal text. */
		private SpriteFont systemFont;


		/**
		 * The array of stranded fish that will swim around the GUI floes */
		private PEStrandedFish[] strandedFishes;

		/**
		 * The PEGUIFloe that will be used as big text panel. */
		private PEGUIFloe bigFloe;

		/**
		 * The PEGUIFloe that will be used as the back button. */
		private PEGUIFloe backButtonFloe;

		/**
		 * The PEGUIFloe that will be used as the next button. */
		private PEGUIFloe nextButtonFloe;

		/**
		 * The check box for the "not show again" option */
		private PECheckBox neverShowAgainCheckBox;

		/**
		 * The back button. */
		private PEButton backButton;

		/**
		 * The next button. */
		private PEButton nextButton;

		/**
		 * Makes GUI elements navigatable by controller and keyboard. */
		private PEGridNavigation gridNavigation;


		/**
		 * Creates a new instructions frame. */
		public PEInstructionsFrame(PEGame game) :
			base(game)
		{
			// Create the five stranded fish instances
			this.strandedFishes = new PEStrandedFish[5];
			// The fish start hidden; visibility is handled by their own BlendIn and
			// BlendOut.
			for (int i = 0; i < this.strandedFishes.Length; i++)
			{
				this.strandedFishes[i] = new PEStrandedFish(game);
				this.strandedFishes[i].IsVisible = false;
			}
			// Create the floe instances
			this.bigFloe = new PEGUIFloe(game, PEFloe.FloeShape.Big);
			this.bigFloe.IsVisible = false;
			this.backButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Round2);
			this.backButtonFloe.IsVisible = false;
			this.nextButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Usual2);
			this.nextButtonFloe.IsVisible = false;

			// Init the check box for the "not show again" option
			this.neverShowAgainCheckBox = new PECheckBox(game, game.rm.GetString("Instructions_NeverShowAgain"), 0.35f);
			// The check box spans the big floe panel width and sits 40 units above its bottom
			// edge, in panel texture coordinates.
			this.neverShowAgainCheckBox.SetSize(this.bigFloe.GUIPanel.Size.X, 25);
			this.neverShowAgainCheckBox.SetPosition(0, this.bigFloe.GUIPanel.Size.Y - 40);
			this.neverShowAgainCheckBox.boxChecked = false;

			// Init the back control
			this.backButton = new PEButton(game, game.rm.GetString("Instructions_Back"), "Fonts/Standard", PEGame.FontColor_Standard, null, null, null);
			this.backButton.Size = this.backButtonFloe.GUIPanel.Size;
			// Init the next control
			this.nextButton = new PEButton(game, game.rm.GetString("Instructions_Play"), "Fonts/Standard", PEGame.FontColor_Standard, null, null, null);
			this.nextButton.Size = this.nextButtonFloe.GUIPanel.Size;
			// Init the grid navigation
			this.gridNavigation = new PEGridNavigation(game, 3, 2);
			this.gridNavigation.SetControllable(1, 0, this.neverShowAgainCheckBox, this.bigFloe.GUIPanel);
			this.gridNavigation.SetControllable(0, 1, this.backButton, this.backButtonFloe);
			this.gridNavigation.SetControllable(2, 1, this.nextButton, this.nextButtonFloe);
			// The play button is preselected so select alone starts the game.
			this.gridNavigation.HoveredPosition = new Point(2, 1);
		}


		/**
		 * Loads the content for this instance.
		 * This method can only be called from the LoadContent method of the main thread.
		 * @param contentManager The Content.Content Manager, linked to the main thread. */
		public override void LoadContent(ContentManager contentManager)
		{
			base.LoadContent(contentManager);

			this.standardFont = contentManager.Load<SpriteFont>("Fonts/Standard");
			this.systemFont = contentManager.Load<SpriteFont>("Fonts/SystemBold");
			foreach (var strandedFish in this.strandedFishes)
				strandedFish.LoadContent(contentManager);
			this.bigFloe.LoadContent(contentManager);
			this.backButtonFloe.LoadContent(contentManager);
			this.nextButtonFloe.LoadContent(contentManager);
			this.neverShowAgainCheckBox.LoadContent(contentManager);
			this.backButton.LoadContent(contentManager);
			this.nextButton.LoadContent(contentManager);
		}


		/**
		 * This method is called when the game is loading the resources. */
		public override void Initialize()
		{
			base.Initialize();
			// Initialize refuses multiplayer mode with an exception.
			if (this.game.IsMultiplayerActive == true)
				throw new Exception("The Instruction Frame is not fit for multiplayer mode!");
		}


		/**
		 * Runs once every frame.
		 * @param gameTime A snapshot of the timing values for the current update cycle. */
		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			// Update nav
			this.gridNavigation.Update(gameTime);

			// Update floes and place the fish around the big floe
			this.bigFloe.Update(gameTime);
			// The fish are placed relative to the big floe every frame so they follow it while it
			// moves; y 2.0 lifts them slightly above it.
			this.strandedFishes[0].Position = this.bigFloe.Position + new Vector3(-160.0f, 2.0f, -180.0f);
			this.strandedFishes[1].Position = this.bigFloe.Position + new Vector3(-300.0f, 2.0f, -20.0f);
			this.strandedFishes[2].Position = this.bigFloe.Position + new Vector3(230.0f, 2.0f, -130.0f);
			this.strandedFishes[3].Position = this.bigFloe.Position + new Vector3(-130.0f, 2.0f, 220.0f);
			this.strandedFishes[4].Position = this.bigFloe.Position + new Vector3(300.0f, 2.0f, 150.0f);
			foreach (PEStrandedFish fish in this.strandedFishes)
				fish.Update(gameTime);
			this.backButtonFloe.Update(gameTime);
			this.nextButtonFloe.Update(gameTime);

			// Update controllables
			this.neverShowAgainCheckBox.Update(gameTime, this.gridNavigation.HoveredControllable == this.neverShowAgainCheckBox, this.game.guiManager.CurrentUIButtonStates.select);
			// Cancel acts as a hover and press on the back button; the previous cancel state keeps
			// it hovered on the frame the button is released, so the press-and-release is
			// registered.
			this.backButton.Update(gameTime, this.gridNavigation.HoveredControllable == this.backButton || this.game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed || this.game.guiManager.PreviousUIButtonStates.cancel == ButtonState.Pressed, (this.game.guiManager.CurrentUIButtonStates.select == ButtonState.Pressed || this.game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed ? ButtonState.Pressed : ButtonState.Released));
			this.backButtonFloe.Highlight = (this.backButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off);
			this.nextButton.Update(gameTime, this.gridNavigation.HoveredControllable == this.nextButton, this.game.guiManager.CurrentUIButtonStates.select);
			this.nextButtonFloe.Highlight = (this.nextButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off);

			// Check controllables for presses
			if (this.backButton.IsPressedAndReleased)
			{
				this.game.soundSystem.Play("Button");
				this.game.guiManager.CurrentFrame = PEGUIManager.Frame.FieldSetup;
			}
			// Check if player wants to start the game -> load new game
			if (this.nextButton.IsPressedAndReleased)
			{
				this.game.soundSystem.Play("Button");
				// The instructions are shown again next time unless the check box is ticked.
				this.game.settings.instructions.show = !this.neverShowAgainCheckBox.boxChecked;
				// The floe field is built and loaded before the stored shape is read from it and
				// before the playing frame is switched to.
				this.game.floeField.Initialize();
				this.game.floeField.LoadContent(this.game.Content);
				this.game.settings.field.shape = this.game.floeField.Shape;
				this.game.guiManager.CurrentFrame = PEGUIManager.Frame.Playing;
			}
		}


		/**
		 * Runs every frame and draws the fish and floes of this frame.
		 * @param renderType The current render pass.
		 * @param viewProjectionMatrix The combined view and projection matrix.
		 * @param cameraPosition The position of the camera.
		 * @param clipPlaneHeight The height of the clip plane. */
		public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
		{
			base.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
			foreach (PEStrandedFish fish in this.strandedFishes)
				fish.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
			this.bigFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
			this.backButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
			this.nextButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
		}


		/**
		 * Draws the texture for the respective plane of the model.
		 * The texture begins at (0, 0). Ends at [TextureWidth, TextureHeight]. */
		public override void DrawTextures()
		{
			Vector2 guiScale;
			// BeginDrawTexture returns a zero scale when the panel cannot be drawn now, and then
			// nothing is drawn, including the button textures.
			if ((guiScale = this.bigFloe.GUIPanel.BeginDrawTexture()) == Vector2.Zero)
				return;
			string caption = game.rm.GetString("Instructions");
			// The caption is centred on the panel at 0.55 scale, so its measured width is scaled
			// by 0.55 before halving.
			this.game.guiManager.spriteBatch.DrawString(standardFont, caption, new Vector2(this.bigFloe.GUIPanel.Size.X / 2 - this.standardFont.MeasureString(caption).X * 0.55f / 2.0f, 5.0f) * guiScale, PEGame.FontColor_Caption, 0.0f, Vector2.Zero, guiScale * 0.55f, SpriteEffects.None, 0.0f);
			this.game.guiManager.spriteBatch.DrawString(systemFont, game.rm.GetString("Instructions_Text"), new Vector2(30.0f, 70.0f) * guiScale, PEGame.FontColor_Standard, 0.0f, Vector2.Zero, guiScale * 0.35f, SpriteEffects.None, 0.0f);
			this.neverShowAgainCheckBox.Draw(guiScale);
			// The check box must be drawn before EndDrawTexture so it lands on the big floe
			// texture.
			this.bigFloe.GUIPanel.EndDrawTexture();

			backButtonFloe.GUIPanel.DrawTextureWithControllable(backButton);
			nextButtonFloe.GUIPanel.DrawTextureWithControllable(nextButton);
		}


		/**
		 * Blends into focus for this model instance.
		 * Used when a game frame is activated in the PEGUIManager. */
		public override void BlendIn()
		{
			base.BlendIn();
			foreach (PEStrandedFish fish in this.strandedFishes)
				fish.BlendIn();
			this.bigFloe.BlendIn();
			this.backButtonFloe.BlendIn();
			this.nextButtonFloe.BlendIn();
		}


		/**
		 * Fades out the model instance.
		 * Use when a different game frame shall be drawn in front of this frame. */
		public override void BlendOut()
		{
			base.BlendOut();
			foreach (PEStrandedFish fish in this.strandedFishes)
				fish.BlendOut();
			this.bigFloe.BlendOut();
			this.backButtonFloe.BlendOut();
			this.nextButtonFloe.BlendOut();
		}


		/**
		 * Setter/Getter property for the base position of this model instance. */
		public override Vector3 Position
		{
			get
			{
				return this.position;
			}
			set
			{
				this.position = value;
				// The big floe sits 60 units behind the frame position and the two buttons 300
				// units in front, 200 to each side.
				this.bigFloe.Position = this.position + new Vector3(0.0f, 0.0f, -60.0f);
				this.backButtonFloe.Position = this.position + new Vector3(-200.0f, 0.0f, 300.0f);
				this.nextButtonFloe.Position = this.position + new Vector3(200.0f, 0.0f, 300.0f);
			}
		}


		/**
		 * Getter property for the visibility of this model instance. */
		public override bool Visible
		{
			get
			{
				// The frame counts as visible exactly while the big floe is visible.
				return this.bigFloe.IsVisible;
			}
		}

	} // class PEInstructionsFrame

} // namespace Packeis
