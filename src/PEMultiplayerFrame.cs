/*
 * Runs the multiplayer lobby screen. A large floe lists the network sessions found, each with a
 * join button, and three smaller floes carry create, refresh and back buttons. Update keeps the
 * join-button list the same length as the session list and rebuilds grid navigation whenever that
 * length changes. It also keeps the hovered entry scrolled into view and turns button releases
 * into network calls or frame changes. DrawTextures renders the list into the large floe's panel
 * texture, with the scroll value as the first visible index, and renders each small button into
 * its own floe's panel. Draw then places the floes in the 3D scene.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace Packeis
{
    public class PEMultiplayerFrame : PEFrame
    {
        private SpriteFont standardFont;
        private PEGUIFloe bigFloe;
        private PEGUIFloe createButtonFloe;
        private PEGUIFloe refreshButtonFloe;
        private PEGUIFloe backButtonFloe;
        private PEButton createButton;
        private PEButton refreshButton;
        private PEButton backButton;
        /// <summary>
        /// One button per entry of game.network.AvailableSessions, matched by index.
        /// </summary>
        private List<PEButton> joinButtons;
        /// <summary>
        /// Area of the session list in the big floe's panel units; its height is trimmed to a whole
        /// number of rows.
        /// </summary>
        private Rectangle availableSessionsRect;
        private ushort availableSessionsMaxVisibleEntryCount;
        private ushort availableSessionsEntryHeight;
        private PEScrollbar scrollBar;
        /// <summary>
        /// Maps controller navigation onto the buttons; Update replaces it whenever the session
        /// count changes.
        /// </summary>
        private PEGridNavigation gridNavigation;

        #region Constructors

        public PEMultiplayerFrame(PEGame game)
            : base(game)
        {
            joinButtons = new List<PEButton>();

            bigFloe = new PEGUIFloe(game, PEFloe.FloeShape.Big_Vertical_Flipped);
            // The floes start hidden; BlendIn and BlendOut are forwarded to them further down.
            bigFloe.IsVisible = false;

            createButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Usual2);
            createButtonFloe.IsVisible = false;

            refreshButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Usual1);
            refreshButtonFloe.IsVisible = false;

            backButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Round2);
            backButtonFloe.IsVisible = false;

            // Insets of 22 left, 2 right, 105 top and 57 bottom inside the big floe's panel.
            availableSessionsRect = new Rectangle(22, 105, bigFloe.GUIPanel.Size.X - 22 - 2, bigFloe.GUIPanel.Size.Y - 105 - 57);
            availableSessionsEntryHeight = 65;
            // Example: a panel 600 units high leaves 600 − 162 = 438, which fits 6 rows of 65. The
            // next line trims the height to 390 so no partial row is shown.
            availableSessionsMaxVisibleEntryCount = (ushort)(availableSessionsRect.Height / availableSessionsEntryHeight);
            availableSessionsRect.Height = availableSessionsMaxVisibleEntryCount * availableSessionsEntryHeight;

            scrollBar = new PEScrollbar(game, false);
            scrollBar.SetSize(25, availableSessionsRect.Height);
            // The scroll bar sits flush with the list's right edge and spans its full height;
            // DrawTextures positions the join buttons to its left.
            scrollBar.SetPosition(availableSessionsRect.Right - scrollBar.Size.X, availableSessionsRect.Top);
            scrollBar.IsVisible = false;

            createButton = new PEButton(game, game.rm.GetString("Multiplayer_Create"), "Fonts/Standard", PEGame.FontColor_Standard);
            createButton.Size = refreshButtonFloe.GUIPanel.Size;

            refreshButton = new PEButton(game, game.rm.GetString("Multiplayer_Refresh"), "Fonts/Standard", PEGame.FontColor_Standard);
            refreshButton.Size = refreshButtonFloe.GUIPanel.Size;

            backButton = new PEButton(game, game.rm.GetString("Multiplayer_Back"), "Fonts/Standard", PEGame.FontColor_Standard);
            backButton.Size = backButtonFloe.GUIPanel.Size;

            // Until sessions exist, only first index 0 is used, with create, refresh and back at
            // second index 0 to 2.
            gridNavigation = new PEGridNavigation(game, 1, 3);
            gridNavigation.SetControllable(0, 0, createButton, createButtonFloe);
            gridNavigation.SetControllable(0, 1, refreshButton, refreshButtonFloe);
            gridNavigation.SetControllable(0, 2, backButton, backButtonFloe);
            gridNavigation.HoveredPosition = Point.Zero;

            // Running the setter places the floes at their offsets from the current position.
            Position = Position;
        }

        #endregion

        #region Methods

        public override void LoadContent(ContentManager contentManager)
        {
            base.LoadContent(contentManager);
            standardFont = contentManager.Load<SpriteFont>("Fonts/Standard");
            bigFloe.LoadContent(contentManager);
            createButtonFloe.LoadContent(contentManager);
            refreshButtonFloe.LoadContent(contentManager);
            backButtonFloe.LoadContent(contentManager);
            createButton.LoadContent(contentManager);
            refreshButton.LoadContent(contentManager);
            backButton.LoadContent(contentManager);
            scrollBar.LoadContent(contentManager);
        }

        public override void Initialize()
        {
            base.Initialize();
            // A session search starts as soon as the frame is initialized, so the list fills
            // without pressing refresh.
            game.IsMultiplayerActive = true;
            game.network.FindSessions();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            gridNavigation.Update(gameTime);

            #region Aktualisieren der Join-Buttons

            // A count change leads to a new grid with room for join buttons at first index 1. It
            // has at least three rows so the three fixed buttons still fit, and hover is reset to
            // refresh at (0,1).
            if (game.network.AvailableSessions.Count != joinButtons.Count)
            {
                gridNavigation = new PEGridNavigation(game, 2, (uint)(game.network.AvailableSessions.Count > 3 ? game.network.AvailableSessions.Count : 3));
                gridNavigation.SetControllable(0, 0, createButton, createButtonFloe);
                gridNavigation.SetControllable(0, 1, refreshButton, refreshButtonFloe);
                gridNavigation.SetControllable(0, 2, backButton, backButtonFloe);
                gridNavigation.HoveredPosition = new Point(0, 1);
            }

            // Buttons are created and loaded here, during Update, because sessions can arrive
            // while the screen is already showing.
            if (game.network.AvailableSessions.Count > joinButtons.Count)
            {
                while (game.network.AvailableSessions.Count > joinButtons.Count)
                {
                    joinButtons.Add(new PEButton(game, game.rm.GetString("Multiplayer_Join"), "Fonts/Standard", 0.35f));
                    joinButtons[joinButtons.Count - 1].Size = new Point(115, availableSessionsEntryHeight);
                    joinButtons[joinButtons.Count - 1].LoadContent(game.Content);
                }
            }

            else if (game.network.AvailableSessions.Count < joinButtons.Count)
            {
                // Surplus buttons are removed from the end, so each index still matches its
                // session.
                joinButtons.RemoveRange(game.network.AvailableSessions.Count, joinButtons.Count - game.network.AvailableSessions.Count);
            }

            // An empty slot (1,0) means the grid was just rebuilt, so the join buttons are entered
            // again, each tied to the big floe's panel.
            if (joinButtons.Count > 0 && gridNavigation.GetControllable(1, 0) == null)
            {
                for (uint i = 0; i < joinButtons.Count; i++)
                {
                    gridNavigation.SetControllable(1, i, joinButtons[(int)i], bigFloe.GUIPanel);
                }
            }

            #endregion

            bigFloe.Update(gameTime);
            createButtonFloe.Update(gameTime);
            refreshButtonFloe.Update(gameTime);
            backButtonFloe.Update(gameTime);

            createButton.Update(gameTime, gridNavigation.HoveredControllable == createButton, game.guiManager.CurrentUIButtonStates.select);
            // A hovered button's floe glows, or shows dimmed while the network is busy and the
            // press would be ignored.
            createButtonFloe.Highlight = createButton.IsHovered ? (game.network.IsBusy ? PEModel.HighlightType.Dimmed : PEModel.HighlightType.Enlighted) : PEModel.HighlightType.Off;
            refreshButton.Update(gameTime, gridNavigation.HoveredControllable == refreshButton, game.guiManager.CurrentUIButtonStates.select);
            refreshButtonFloe.Highlight = refreshButton.IsHovered ? (game.network.IsBusy ? PEModel.HighlightType.Dimmed : PEModel.HighlightType.Enlighted) : PEModel.HighlightType.Off;
            // Back is also driven by the cancel input. It counts as hovered while cancel is
            // pressed and for one frame after release, and as pressed while select or cancel is
            // down.
            backButton.Update(gameTime, gridNavigation.HoveredControllable == backButton
                || game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed || game.guiManager.PreviousUIButtonStates.cancel == ButtonState.Pressed,
                game.guiManager.CurrentUIButtonStates.select == ButtonState.Pressed || game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed ? ButtonState.Pressed : ButtonState.Released);
            backButtonFloe.Highlight = backButton.IsHovered ? (game.network.IsBusy ? PEModel.HighlightType.Dimmed : PEModel.HighlightType.Enlighted) : PEModel.HighlightType.Off;

            #region Scroll-Bar

            if (game.network.AvailableSessions.Count > availableSessionsMaxVisibleEntryCount)
            {
                // The range is one more than the number of hidden entries: 8 sessions with 6
                // visible gives 3, matching first-visible indices 0 to 2 as set below.
                scrollBar.ScrollRange = (ushort)(game.network.AvailableSessions.Count - availableSessionsMaxVisibleEntryCount + 1);
                scrollBar.IsVisible = true;
            }

            else
            {
                scrollBar.IsVisible = false;
            }

            for (ushort i = 0; i < joinButtons.Count; i++)
            {
                joinButtons[i].Update(gameTime, gridNavigation.HoveredControllable == joinButtons[i], game.guiManager.CurrentUIButtonStates.select);

                if (gridNavigation.HoveredControllable == joinButtons[i])
                {
                    // Keeps the hovered join button inside the window of rows that DrawTextures
                    // shows. Example: with 6 visible rows and scroll value 0, hovering index 6
                    // sets the value to 1 so rows 1 to 6 are shown; hovering index 0 afterwards
                    // sets it back to 0.
                    if (i >= availableSessionsMaxVisibleEntryCount + scrollBar.ScrollValue)
                    {
                        scrollBar.ScrollValue = (ushort)(i - availableSessionsMaxVisibleEntryCount + 1);
                    }

                    else if (i < scrollBar.ScrollValue)
                    {
                        scrollBar.ScrollValue = i;
                    }
                }
            }

            // The mouse ray is mapped into the big floe's panel units, the same space the scroll
            // bar was positioned in.
            scrollBar.Update(gameTime, bigFloe.GUIPanel.CalculatePositionInTexture(game.guiManager.MouseRay), game.guiManager.CurrentUIButtonStates.select);

            #endregion

            #region Join-Buttons

            // Only the first released join button is acted on per frame, and nothing is joined if
            // no session exists at that index.
            for (ushort i = 0; i < joinButtons.Count; i++)
            {
                if (joinButtons[i].IsPressedAndReleased)
                {
                    if (game.network.AvailableSessions.Count <= i)
                    {
                        break;
                    }

                    game.network.JoinSession(game.network.AvailableSessions[i]);
                    break;
                }
            }

            #endregion

            // Create, refresh and back are all ignored while the network is busy, although they
            // still highlight dimmed to show that.
            if (createButton.IsPressedAndReleased && !game.network.IsBusy)
            {
                game.soundSystem.Play("Button");
                // Switches to the field setup frame.
                game.guiManager.CurrentFrame = PEGUIManager.Frame.FieldSetup;
            }

            if (refreshButton.IsPressedAndReleased && !game.network.IsBusy)
            {
                game.soundSystem.Play("Button");
                game.network.FindSessions();
            }

            if (backButton.IsPressedAndReleased && !game.network.IsBusy)
            {
                game.soundSystem.Play("Button");
                // Leaving the lobby disposes the network object before switching back to the main
                // menu.
                game.network.Dispose();
                game.guiManager.CurrentFrame = PEGUIManager.Frame.MainMenu;
            }
        }

        public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            // Draws the floes as 3D models; DrawTextures fills their panel textures.
            base.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            bigFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            createButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            refreshButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            backButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
        }

        public override void DrawTextures()
        {
            // Midpoint in panel units, used to centre text.
            Point midpoint = new Point(bigFloe.GUIPanel.Size.X / 2, bigFloe.GUIPanel.Size.Y / 2);

            Vector2 resolutionScale;
            // If the panel refuses to begin, the whole method returns, so the small button
            // textures below are skipped too.
            if ((resolutionScale = bigFloe.GUIPanel.BeginDrawTexture()) == Vector2.Zero)
            {
                return;
            }

            #region Caption

            string tmpString;
            // Centred horizontally: half the measured width times the 0.55 draw scale is
            // subtracted from the midpoint. Position and scale are both multiplied by
            // resolutionScale to reach render-target pixels.
            game.guiManager.spriteBatch.DrawString(standardFont, tmpString = game.rm.GetString("Multiplayer"),
                new Vector2(midpoint.X - standardFont.MeasureString(tmpString).X * 0.55f / 2, 40) * resolutionScale,
                PEGame.FontColor_Caption, 0.0f, Vector2.Zero, resolutionScale * 0.55f, SpriteEffects.None, 0.0f);

            #endregion

            if (game.network.IsBusy)
            {
                game.guiManager.spriteBatch.DrawString(standardFont, tmpString = game.rm.GetString("Multiplayer_Loading"),
                    (new Vector2(midpoint.X, midpoint.Y) - standardFont.MeasureString(tmpString) * 0.35f / 2) * resolutionScale,
                    PEGame.FontColor_Standard, 0.0f, Vector2.Zero, resolutionScale * 0.35f, SpriteEffects.None, 0.0f);
            }

            else
            {

                // Rows are drawn only when every session has a join button, because each row
                // positions the button at the same index.
                if (game.network.AvailableSessions.Count <= joinButtons.Count)
                {
                    ushort counter;
                    // counter is the visible row and counter + ScrollValue is the session index.
                    // The loop stops at the end of either list or after the visible row count.
                    for (counter = 0; counter + scrollBar.ScrollValue < game.network.AvailableSessions.Count && counter + scrollBar.ScrollValue < joinButtons.Count && counter < availableSessionsMaxVisibleEntryCount; counter++)
                    {
                        game.guiManager.spriteBatch.DrawString(standardFont, tmpString = game.network.AvailableSessions[counter+scrollBar.ScrollValue].HostGamertag,
                            new Vector2(availableSessionsRect.Left, availableSessionsRect.Top + counter * availableSessionsEntryHeight) * resolutionScale,
                            PEGame.FontColor_Standard, 0.0f, Vector2.Zero, resolutionScale * 0.35f, SpriteEffects.None, 0.0f);

                        // The second session property is cast to a field shape, and its name
                        // selects the localized resource string, drawn smaller 22 units below the
                        // row top.
                        game.guiManager.spriteBatch.DrawString(standardFont, tmpString = game.rm.GetString("FieldShape_" + (PEFloeField.FieldShape)game.network.AvailableSessions[counter + scrollBar.ScrollValue].SessionProperties[1].Value),
                        new Vector2(availableSessionsRect.Left, availableSessionsRect.Top + counter * availableSessionsEntryHeight + 22) * resolutionScale,
                        PEGame.FontColor_Standard, 0.0f, Vector2.Zero, resolutionScale * 0.31f, SpriteEffects.None, 0.0f);

                        // Shows current players over current players plus open public slots, for
                        // example "2 / 4".
                        game.guiManager.spriteBatch.DrawString(standardFont, tmpString = string.Format("{0} / {1} {2}", game.network.AvailableSessions[counter + scrollBar.ScrollValue].CurrentGamerCount, game.network.AvailableSessions[counter + scrollBar.ScrollValue].CurrentGamerCount + game.network.AvailableSessions[counter + scrollBar.ScrollValue].OpenPublicGamerSlots, game.rm.GetString("Multiplayer_Player")),
                            new Vector2(availableSessionsRect.Left, availableSessionsRect.Top + counter * availableSessionsEntryHeight + 40) * resolutionScale,
                            PEGame.FontColor_Standard, 0.0f, Vector2.Zero, resolutionScale * 0.35f, SpriteEffects.None, 0.0f);

                        // Example: row 2 has its top at 105 + 2 × 65 = 235, so its button sits at
                        // y 237, with its right edge at the scroll bar's left edge.
                        joinButtons[counter + scrollBar.ScrollValue].Position = new Point(availableSessionsRect.Right - scrollBar.Size.X - joinButtons[counter + scrollBar.ScrollValue].Size.X, availableSessionsRect.Top + counter * availableSessionsEntryHeight + 2);
                    }
                    
                    // Only buttons inside the scrolled window are marked visible and drawn; the
                    // rest are hidden so they do not appear at old positions.
                    for (ushort i=0; i<joinButtons.Count; i++)
                    {
                        if(i>=scrollBar.ScrollValue && i<scrollBar.ScrollValue+availableSessionsMaxVisibleEntryCount)
                        {
                            joinButtons[i].IsVisible = true;
                            joinButtons[i].Draw(resolutionScale);
                        }

                        else
                        {
                            joinButtons[i].IsVisible = false;
                        }
                    }

                    // Session count near the bottom edge of the panel.
                    game.guiManager.spriteBatch.DrawString(standardFont, tmpString = string.Format("{0} {1}", game.network.AvailableSessions.Count, game.rm.GetString("Multiplayer_GamesFound")),
                        new Vector2(40, bigFloe.GUIPanel.Size.Y - 50) * resolutionScale,
                        PEGame.FontColor_Standard, 0.0f, Vector2.Zero, resolutionScale * 0.35f, SpriteEffects.None, 0.0f);
                }

                // Drawn even when the row check above fails, but not while the network is busy.
                scrollBar.Draw(resolutionScale);
            }

            // The shared sprite batch has to end here, before the button panels below begin their
            // own batches.
            bigFloe.GUIPanel.EndDrawTexture();

            #region Buttons

            // Each small button is drawn into its own floe's panel texture.
            backButtonFloe.GUIPanel.DrawTextureWithControllable(backButton);
            refreshButtonFloe.GUIPanel.DrawTextureWithControllable(refreshButton);
            createButtonFloe.GUIPanel.DrawTextureWithControllable(createButton);

            #endregion
        }

        public override void BlendIn()
        {
            // Forwards the blend to every floe owned by this frame.
            base.BlendIn();
            bigFloe.BlendIn();
            backButtonFloe.BlendIn();
            createButtonFloe.BlendIn();
            refreshButtonFloe.BlendIn();
        }

        public override void BlendOut()
        {
            base.BlendOut();
            bigFloe.BlendOut();
            backButtonFloe.BlendOut();
            createButtonFloe.BlendOut();
            refreshButtonFloe.BlendOut();
        }

        #endregion

        #region Properties

        public override Vector3 Position
        {
            get 
            { 
                return position; 
            }
            set 
            { 
                position = value;
                // Fixed world offsets lay out the lobby, with the big floe to the right and the
                // three button floes to the left, ordered create, refresh, back along Z.
                bigFloe.Position = position + new Vector3(140, 0, 0);
                createButtonFloe.Position = position + new Vector3(-250, 0, -130);
                refreshButtonFloe.Position = position + new Vector3(-270, 0, 20);
                backButtonFloe.Position = position + new Vector3(-200, 0, 300);
            }
        }

        public override bool Visible
        {
            // The frame counts as visible while its big floe is visible.
            get { return bigFloe.IsVisible; }
        }

        #endregion
    }
}
