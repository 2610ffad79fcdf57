/*
 * Shows the field setup screen, where the player steps through the field shapes with left and
 * right buttons, sees a small preview of the chosen shape, and then goes back or starts.
 * Initialize copies the saved shape into the game's floe field and builds the preview. Each Update
 * runs grid navigation, feeds the four buttons, and acts on a released button; changing
 * game.floeField.Shape is turned into preview floe offsets by UpdateMiniFloes. The Position setter
 * places every child floe relative to the frame, so it is reassigned whenever those offsets
 * change, and all button actions pause while the network is busy.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;

namespace Packeis
{
    /// <summary>
    /// The frame with the GUI to set up the field.
    /// </summary>
    public class PEFieldSetupFrame : PEFrame
    {
        /// <summary>
        /// Side length of the preview grid; the preview holds at most 10 × 10 = 100 mini floes, and
        /// each field map is laid into it row by row.
        /// </summary>
        private const int miniFloeMapSize = 10;

        /// <summary>
        /// Used by DrawTextures to measure and draw the shape name onto the wide floe's panel.
        /// </summary>
        private SpriteFont standardFont;

        // field type display
        private string currentFieldShapeName;
        /// <summary>
        /// One preview floe per cell, indexed row-major as row * width + column of the current
        /// field map; cells past the map stay hidden.
        /// </summary>
        private PEFloe[] miniFloes;
        /// <summary>
        /// Offsets of the preview floes from the frame position, filled by UpdateMiniFloes and
        /// applied by the Position setter.
        /// </summary>
        private Vector3[] miniFloesPositions;
        /// <summary>
        /// Draws the mini floes, which the constructor registers as its models.
        /// </summary>
        private PEInstancedModelRenderer miniFloesRenderer;

        // GUI floes
        private PEGUIFloe wideFloe;
        private PEGUIFloe leftButtonFloe;
        private PEGUIFloe rightButtonFloe;
        private PEGUIFloe backButtonFloe;
        private PEGUIFloe nextButtonFloe;

        // GUI controllables
        private PEButton leftButton;
        private PEButton rightButton;
        private PEButton backButton;
        private PEButton nextButton;

        // GUI controller
        private PEGridNavigation gridNavigation;
        
        public PEFieldSetupFrame(PEGame game)
            : base(game)
        {
            // Every preview cell is created once here; changing the shape later only shows, hides,
            // moves and turns these floes, so nothing new is allocated.
            this.miniFloes = new PEFloe[miniFloeMapSize * miniFloeMapSize];
            this.miniFloesPositions = new Vector3[miniFloeMapSize * miniFloeMapSize];
            this.miniFloesRenderer = new PEInstancedModelRenderer(game);

            // menu panel
            this.wideFloe = new PEGUIFloe(game, PEFloe.FloeShape.Wide);
            // The GUI floes start hidden; the back floe's visibility is what the Visible property
            // reports for the whole frame.
            this.wideFloe.IsVisible = false;

            for (int i = 0; i < miniFloeMapSize * miniFloeMapSize; i++)
            {
                this.miniFloes[i] = new PEFloe(game, PEFloe.FloeShape.MiniPlayable);
                this.miniFloesRenderer.Models.Add(this.miniFloes[i]);
            }

            // buttons
            this.leftButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Arrow_Left);
            this.leftButtonFloe.IsVisible = false;
            this.rightButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Arrow_Right);
            this.rightButtonFloe.IsVisible = false;
            this.backButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Round1);
            this.backButtonFloe.IsVisible = false;
            this.nextButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Usual2);
            this.nextButtonFloe.IsVisible = false;

            // GUI controllables
            this.leftButton = new PEButton(game, null, null, PEGame.FontColor_Standard);
            // Each button takes the size of its floe's GUI panel so the control fits the texture
            // it is drawn into.
            this.leftButton.Size = this.leftButtonFloe.GUIPanel.Size;
            this.rightButton = new PEButton(game, null, null, PEGame.FontColor_Standard);
            this.rightButton.Size = this.rightButtonFloe.GUIPanel.Size;
            this.backButton = new PEButton(game, game.rm.GetString("FieldSetup_Back"), "Fonts/Standard", PEGame.FontColor_Standard);
            this.backButton.Size = this.backButtonFloe.GUIPanel.Size;
            this.nextButton = new PEButton(game, null, "Fonts/Standard", PEGame.FontColor_Standard);
            this.nextButton.Size = this.nextButtonFloe.GUIPanel.Size;

            // GUI control
            this.gridNavigation = new PEGridNavigation(game, 2, 2);
            this.gridNavigation.SetControllable(0, 0, this.leftButton, this.leftButtonFloe);
            this.gridNavigation.SetControllable(1, 0, this.rightButton, this.rightButtonFloe);
            this.gridNavigation.SetControllable(0, 1, this.backButton, this.backButtonFloe);
            this.gridNavigation.SetControllable(1, 1, this.nextButton, this.nextButtonFloe);
            // The next button at (1, 1) starts hovered, so confirming right away accepts the shown
            // shape.
            this.gridNavigation.HoveredPosition = new Point(1, 1);

            // Assigning Position to itself runs the setter, which moves every child floe to its
            // offset from the frame's current position.
            this.Position = this.Position;
        }

        public override void LoadContent(ContentManager contentManager)
        {
            base.LoadContent(contentManager);

            this.standardFont = contentManager.Load<SpriteFont>("Fonts/Standard");

            // load stuff
            this.wideFloe.LoadContent(contentManager);
            this.miniFloesRenderer.LoadContent(contentManager);
            this.leftButtonFloe.LoadContent(contentManager);
            this.rightButtonFloe.LoadContent(contentManager);
            this.backButtonFloe.LoadContent(contentManager);
            this.nextButtonFloe.LoadContent(contentManager);
            this.leftButton.LoadContent(contentManager);
            this.rightButton.LoadContent(contentManager);
            this.backButton.LoadContent(contentManager);
            this.nextButton.LoadContent(contentManager);
        }

        public override void Initialize()
        {
            base.Initialize();

            // The next button's label is set on each Initialize because it depends on whether
            // multiplayer is active at that moment.
            if (this.game.IsMultiplayerActive) this.nextButton.Text = this.game.rm.GetString("FieldSetup_Create");
            else this.nextButton.Text = this.game.rm.GetString("FieldSetup_Play");

            // The floe field is reset to the saved shape, so browsing starts from the last
            // confirmed shape and UpdateMiniFloes below previews it.
            this.game.floeField.Shape = this.game.settings.field.shape;

            this.UpdateMiniFloes();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            // Navigation is updated first so that HoveredControllable already reflects this
            // frame's input when the buttons read it.
            this.gridNavigation.Update(gameTime);

            // update GUI floes
            this.wideFloe.Update(gameTime);
            this.miniFloesRenderer.Update(gameTime);
            this.leftButtonFloe.Update(gameTime);
            this.rightButtonFloe.Update(gameTime);
            this.backButtonFloe.Update(gameTime);
            this.nextButtonFloe.Update(gameTime);

            // update GUI controllables
            this.leftButton.Update(gameTime, this.gridNavigation.HoveredControllable == this.leftButton || this.game.guiManager.CurrentUIButtonStates.previous == ButtonState.Pressed || this.game.guiManager.PreviousUIButtonStates.previous == ButtonState.Pressed, this.game.guiManager.CurrentUIButtonStates.select == ButtonState.Pressed || this.game.guiManager.CurrentUIButtonStates.previous == ButtonState.Pressed ? ButtonState.Pressed : ButtonState.Released);
            // Hovered buttons glow red while the network is busy, when their actions are blocked
            // below, and green otherwise.
            this.leftButtonFloe.Highlight = (this.leftButton.IsHovered ? (this.game.network.IsBusy ? PEModel.HighlightType.EnlightedRed : PEModel.HighlightType.EnlightedGreen) : PEModel.HighlightType.Off);

            // Same shortcut scheme as the left button, driven by the next input.
            this.rightButton.Update(gameTime, this.gridNavigation.HoveredControllable == this.rightButton || this.game.guiManager.CurrentUIButtonStates.next == ButtonState.Pressed || this.game.guiManager.PreviousUIButtonStates.next == ButtonState.Pressed, this.game.guiManager.CurrentUIButtonStates.select == ButtonState.Pressed || this.game.guiManager.CurrentUIButtonStates.next == ButtonState.Pressed ? ButtonState.Pressed : ButtonState.Released);
            this.rightButtonFloe.Highlight = (this.rightButton.IsHovered ? (this.game.network.IsBusy ? PEModel.HighlightType.EnlightedRed : PEModel.HighlightType.EnlightedGreen) : PEModel.HighlightType.Off);

            // Same shortcut scheme, driven by the cancel input.
            this.backButton.Update(gameTime, this.gridNavigation.HoveredControllable == this.backButton || this.game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed || this.game.guiManager.PreviousUIButtonStates.cancel == ButtonState.Pressed, this.game.guiManager.CurrentUIButtonStates.select == ButtonState.Pressed || this.game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed ? ButtonState.Pressed : ButtonState.Released);
            this.backButtonFloe.Highlight = (this.backButton.IsHovered ? (this.game.network.IsBusy ? PEModel.HighlightType.EnlightedRed : PEModel.HighlightType.EnlightedGreen) : PEModel.HighlightType.Off);

            // The next button has no shortcut; only grid hover and select drive it.
            this.nextButton.Update(gameTime, this.gridNavigation.HoveredControllable == this.nextButton, this.game.guiManager.CurrentUIButtonStates.select);
            this.nextButtonFloe.Highlight = (this.nextButton.IsHovered ? (this.game.network.IsBusy ? PEModel.HighlightType.EnlightedRed : PEModel.HighlightType.EnlightedGreen) : PEModel.HighlightType.Off);

            // GUI control logic
            if (this.leftButton.IsPressedAndReleased && !this.game.network.IsBusy)
            {
                this.game.soundSystem.Play("Button");

                // Stepping left from the first value wraps around to the last one: with four shape
                // values, shape 0 becomes 3.
                if (this.game.floeField.Shape <= 0) this.game.floeField.Shape = (PEFloeField.FieldShape)(PEGame.GetEnumValues(typeof(PEFloeField.FieldShape)).Length - 1);
                else this.game.floeField.Shape = (this.game.floeField.Shape - 1);

                // Rebuilds the preview floes and the shape name for the new shape.
                this.UpdateMiniFloes();
            }

            if (this.rightButton.IsPressedAndReleased && !this.game.network.IsBusy)
            {
                this.game.soundSystem.Play("Button");

                // Stepping right from the last value wraps back to Original; otherwise the next
                // enum value is taken.
                if ((int)this.game.floeField.Shape >= PEGame.GetEnumValues(typeof(PEFloeField.FieldShape)).Length - 1) this.game.floeField.Shape = PEFloeField.FieldShape.Original;
                else this.game.floeField.Shape = (this.game.floeField.Shape + 1);

                this.UpdateMiniFloes();
            }

            if (this.backButton.IsPressedAndReleased && !this.game.network.IsBusy)
            {
                this.game.soundSystem.Play("Button");
                
                // Back leads to the multiplayer frame in multiplayer and to the player setup
                // otherwise.
                if (this.game.IsMultiplayerActive) this.game.guiManager.CurrentFrame = PEGUIManager.Frame.Multiplayer;
                else this.game.guiManager.CurrentFrame = PEGUIManager.Frame.PlayerSetup;
            }

            if (this.nextButton.IsPressedAndReleased && !this.game.network.IsBusy)
            {
                // The shown shape is written to the settings only on confirm; the left and right
                // buttons change only the live floe field.
                this.game.settings.field.shape = this.game.floeField.Shape;

                this.game.soundSystem.Play("Button");

                if (this.game.IsMultiplayerActive)
                {
                    // In multiplayer, confirming creates a network session and no frame is
                    // switched here.
                    this.game.network.CreateSession();
                }
                else
                {
                    // With instructions enabled they are shown first; otherwise the floe field is
                    // initialized and its content loaded before Playing becomes the current frame,
                    // so it is ready when play starts.
                    if (this.game.settings.instructions.show) this.game.guiManager.CurrentFrame = PEGUIManager.Frame.Instructions;
                    else
                    {
                        // initialize, load content and switch to new frame
                        this.game.floeField.Initialize();
                        this.game.floeField.LoadContent(this.game.Content);
                        this.game.guiManager.CurrentFrame = PEGUIManager.Frame.Playing;
                    }
                }
            }
        }

        public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            base.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);

            this.wideFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            this.miniFloesRenderer.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            this.leftButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            this.rightButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            this.backButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            this.nextButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
        }

        public override void DrawTextures()
        {
            Point panelCenter = new Point(this.wideFloe.GUIPanel.Size.X / 2, this.wideFloe.GUIPanel.Size.Y / 2);

            // wide floe texture
            Vector2 scale;
            // A zero scale from BeginDrawTexture means the panel isn't drawn now; the method then
            // returns early and skips the button panels as well.
            if ((scale = this.wideFloe.GUIPanel.BeginDrawTexture()) == Vector2.Zero) return;
            
            // Centers the name at 0.55 of the font size: half its scaled measured size is
            // subtracted from the panel center, and the result is multiplied by the panel scale.
            this.game.guiManager.spriteBatch.DrawString(
                standardFont,
                this.currentFieldShapeName,
                (new Vector2(panelCenter.X, panelCenter.Y) - this.standardFont.MeasureString(this.currentFieldShapeName) * 0.55f / 2) * scale,
                PEGame.FontColor_Standard,
                0, Vector2.Zero, scale * 0.55f, SpriteEffects.None, 0);

            this.wideFloe.GUIPanel.EndDrawTexture();

            this.leftButtonFloe.GUIPanel.DrawTextureWithControllable(this.leftButton);
            this.rightButtonFloe.GUIPanel.DrawTextureWithControllable(this.rightButton);
            this.backButtonFloe.GUIPanel.DrawTextureWithControllable(this.backButton);
            this.nextButtonFloe.GUIPanel.DrawTextureWithControllable(this.nextButton);
        }

        public override void BlendIn()
        {
            base.BlendIn();

            this.wideFloe.BlendIn();
            // Only preview floes that the current shape shows take part in blending, so hidden
            // cells stay hidden.
            foreach (PEFloe miniFloe in this.miniFloes) if (miniFloe.IsVisible) miniFloe.BlendIn();
            this.leftButtonFloe.BlendIn();
            this.rightButtonFloe.BlendIn();
            this.backButtonFloe.BlendIn();
            this.nextButtonFloe.BlendIn();
        }

        public override void BlendOut()
        {
            base.BlendOut();

            this.wideFloe.BlendOut();
            foreach (PEFloe miniFloe in this.miniFloes) if (miniFloe.IsVisible) miniFloe.BlendOut();
            this.leftButtonFloe.BlendOut();
            this.rightButtonFloe.BlendOut();
            this.backButtonFloe.BlendOut();
            this.nextButtonFloe.BlendOut();
        }

        #region Helpers
        private void UpdateMiniFloes()
        {
            ushort w, h;
            int[,] fieldMap;
            // GetFieldMap yields the shape's cell map with h rows and w columns; a zero cell means
            // there is no floe at that spot.
            PEFloeField.GetFieldMap(game.floeField.Shape, out fieldMap, out h, out w);

            for (int i = 0; i < h; i++)
            {
                for (int j = 0; j < w; j++)
                {
                    if (fieldMap[i, j] == 0)
                    {
                        miniFloes[i * w + j].IsVisible = false;
                    }
                    else
                    {
                        miniFloes[i * w + j].IsVisible = true;
                        // Cells are 40 units apart, centered on the grid and moved 13 units along
                        // −Z, and rows whose parity differs from h's shift 20 units right to
                        // stagger them. With h = w = 5, cell (0, 0) lands at x = -100 + 20 = -80
                        // and z = -100 - 13 = -113.
                        miniFloesPositions[i * w + j] = Vector3.Backward * (-h * 40f / 2 + i * 40f - 13) + Vector3.Right * (-w * 40f / 2 + j * 40f + (i % 2 == h % 2 ? 0f : 20f));
                        // Each floe is turned 30° plus a random multiple of 60°, one of six
                        // orientations, so the preview is re-randomized on each rebuild.
                        miniFloes[i * w + j].Rotation = Vector3.Up * (MathHelper.ToRadians(30f) + game.randomizer.Next(6) * MathHelper.ToRadians(60));
                    }
                }
            }
            // Cells past the map's w * h floes are hidden, so no floe is left over from a larger
            // previous shape.
            for (int i = w * h; i < miniFloeMapSize * miniFloeMapSize; i++) this.miniFloes[i].IsVisible = false;
            
            try
            {
                // The display name is the resource string FieldShape_ plus the enum name; if the
                // lookup throws, the enum name is shown instead.
                this.currentFieldShapeName = this.game.rm.GetString("FieldShape_" + this.game.floeField.Shape.ToString());
            }
            catch (Exception)
            {
                PEGame.Debug("Missing FieldShape Name for " + this.game.floeField.Shape.ToString());
                this.currentFieldShapeName = this.game.floeField.Shape.ToString();
            }

            // Reapplying Position moves the preview floes to their new offsets.
            this.Position = this.Position;
        }
        #endregion

        #region Properties
        public override Vector3 Position
        {
            get { return this.position; }
            set
            {
                this.position = value;

                // Offsets from the frame origin: the name panel at z -200, the preview 80 along
                // +Z, the arrows 300 to either side, and back and next 200 to either side at z
                // 300.
                wideFloe.Position = this.position + new Vector3(0, 0, -200);
                for (int i = 0; i < miniFloeMapSize * miniFloeMapSize; i++) this.miniFloes[i].Position = this.position + new Vector3(0, 0, 80) + miniFloesPositions[i];
                leftButtonFloe.Position = this.position + new Vector3(-300, 0, 0);
                rightButtonFloe.Position = this.position + new Vector3(300, 0, 0);
                backButtonFloe.Position = this.position + new Vector3(-200, 0, 300);
                nextButtonFloe.Position = this.position + new Vector3(200, 0, 300);
            }
        }

        public override bool Visible
        {
            // The frame counts as visible while the back button's floe is visible.
            get { return backButtonFloe.IsVisible; }
        }
        #endregion
    }
}
