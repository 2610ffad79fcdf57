/*
 * Runs the in-game HUD and the exit question for a match in progress. It draws an ice bar across
 * the top holding the menu, perspective, chat and sound controls, with one points window per
 * player, and places a 3D arrow over the floe the local turning player is aiming at. The
 * constructor builds the controls, LoadContent loads textures, and Initialize must then run before
 * Update, because it creates the field grid navigation that Update steers. Each Update caches fish
 * counts as text, moves the arrow, slides the ice bar, and handles presses: pause opens a yes/no
 * question made of three GUI floes, Yes returns to the main menu and No resumes. Draw reads the
 * state Update leaves behind (arrowTarget, iceBarRect, highlightColor, talkAnimationTimer) and
 * draws the 2D overlay only in the scene render pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace Packeis
{
    /// <summary>
    /// Game field.
    /// </summary>
    public class PEPlayingFrame : PEFrame
    {
        /// <summary>
        /// General standard font.
        /// </summary>
        private SpriteFont standardFont;
        /// <summary>
        /// Initial amount of players when starting game.
        /// </summary>
        private ushort initialPlayerCount;

        /// <summary>
        /// Ice bar texture.
        /// </summary>
        private Texture2D iceBar;
        /// <summary>
        /// Ice bar rectangle.
        /// </summary>
        private Rectangle iceBarRect;
        /// <summary>
        /// Whether ice bar is visible.
        /// </summary>
        private bool iceBarVisible;
        /// <summary>
        /// Ice bar blend status in seconds.
        /// </summary>
        private float iceBarBlendStatus;
        /// <summary>
        /// Points window rectangle.
        /// </summary>
        private Rectangle pointsWindowRect;
        /// <summary>
        /// Red points window texture.
        /// </summary>
        private Texture2D pointsWindowTextureRed_Mouth0;
        /// <summary>
        /// Red points window texture.
        /// </summary>
        private Texture2D pointsWindowTextureRed_Mouth1;
        /// <summary>
        /// Red points window texture.
        /// </summary>
        private Texture2D pointsWindowTextureRed_Mouth2;
        /// <summary>
        /// Green points window texture.
        /// </summary>
        private Texture2D pointsWindowTextureGreen_Mouth0;
        /// <summary>
        /// Green points window texture.
        /// </summary>
        private Texture2D pointsWindowTextureGreen_Mouth1;
        /// <summary>
        /// Green points window texture.
        /// </summary>
        private Texture2D pointsWindowTextureGreen_Mouth2;
        /// <summary>
        /// Blue points window texture.
        /// </summary>
        private Texture2D pointsWindowTextureBlue_Mouth0;
        /// <summary>
        /// Blue points window texture.
        /// </summary>
        private Texture2D pointsWindowTextureBlue_Mouth1;
        /// <summary>
        /// Blue points window texture.
        /// </summary>
        private Texture2D pointsWindowTextureBlue_Mouth2;
        /// <summary>
        /// Yellow points window texture.
        /// </summary>
        private Texture2D pointsWindowTextureYellow_Mouth0;
        /// <summary>
        /// Yellow points window texture.
        /// </summary>
        private Texture2D pointsWindowTextureYellow_Mouth1;
        /// <summary>
        /// Yellow points window texture.
        /// </summary>
        private Texture2D pointsWindowTextureYellow_Mouth2;
        /// <summary>
        /// Color RGBA vector to blend highlight in and out.
        /// </summary>
        private Color highlightColor;
        /// <summary>
        /// Menu button.
        /// </summary>
        private PEButton menuButton;
        /// <summary>
        /// Perspective button.
        /// </summary>
        private PEButton perspectiveButton;
        /// <summary>
        /// Chat check box.
        /// </summary>
        private PECheckBox chatCheckBox;
        /// <summary>
        /// Sound check box.
        /// </summary>
        private PECheckBox soundCheckBox;
        /// <summary>
        /// Menu tooltip.
        /// </summary>
        private PEToolTip menuToolTip;
        /// <summary>
        /// Perspective tooltip.
        /// </summary>
        private PEToolTip perspectiveToolTip;
        /// <summary>
        /// Chat tooltip.
        /// </summary>
        private PEToolTip chatToolTip;
        /// <summary>
        /// Sound tooltip.
        /// </summary>
        private PEToolTip soundToolTip;
        /// <summary>
        /// Question up.
        /// </summary>
        private PEGUIFloe questionTextFloe;
        /// <summary>
        /// Question yes button floe.
        /// </summary>
        private PEGUIFloe questionYesButtonFloe;
        /// <summary>
        /// Question no button floe.
        /// </summary>
        private PEGUIFloe questionNoButtonFloe;
        /// <summary>
        /// Question yes button.
        /// </summary>
        private PEButton questionYesButton;
        /// <summary>
        /// Question no button.
        /// </summary>
        private PEButton questionNoButton;

        /// <summary>
        /// Flying arrow.
        /// </summary>
        private PEFlyingArrow arrow;
        /// <summary>
        /// Position of arrow inside coordinate system with center in middle of game field.
        /// </summary>
        private Vector2 arrowPosition;
        /// <summary>
        /// Target floe of arrow.
        /// </summary>
        private PEPlayableFloe arrowTarget;

        /// <summary>
        /// Timer for talk animation.
        /// </summary>
        private uint talkAnimationTimer;

        /// <summary>
        /// Whether to skip blend in, because loading adjacent floes takes too long.
        /// </summary>
        private bool skipBlendIn;

        /// <summary>
        /// Controls which floe is hovered through game field.
        /// </summary>
        private PEGridNavigation fieldGridNavigation;
        /// <summary>
        /// Controls which button inside yes-no-question is hovered.
        /// </summary>
        private PEGridNavigation questionGridNavigation;

        /// <summary>
        /// Amounts of eaten fishes of players.
        /// </summary>
        private ushort[] eatenFishesCounts;
        /// <summary>
        /// String buffers of amounts of eaten fishes.
        /// </summary>
        private StringBuilder[] eatenFishesStringBuilders;


        /// <summary>
        /// Main constructor.
        /// </summary>
        /// <param name="game">Parent game.</param>
        public PEPlayingFrame(PEGame game) : base(game)
        {
            // Both cache arrays are indexed by the same slot as ActivePlayers and are sized once
            // here. Update and Draw loop over ActivePlayers.Length and index these arrays with it,
            // so that length must stay as it is now.
            eatenFishesCounts = new ushort[game.playerManager.ActivePlayers.Length];
            eatenFishesStringBuilders = new StringBuilder[game.playerManager.ActivePlayers.Length];
            for (int player = 0; player < game.playerManager.ActivePlayers.Length; player++)
            {
                // Capacity 8 is enough without growing, because a ushort written with the "G"
                // format has at most five digits (65535).
                eatenFishesStringBuilders[player] = new StringBuilder(8);
            }

            // The three question floes start hidden. Visible and HasFocus both read
            // questionTextFloe.IsVisible, so the frame starts without focus and Update skips the
            // question navigation. Each floe's rotation has a quarter turn subtracted from its Up
            // (Y) component.
            questionTextFloe = new PEGUIFloe(game, PEFloe.FloeShape.Small);
                questionTextFloe.Rotation -= Vector3.Up * MathHelper.PiOver2;
                questionTextFloe.IsVisible = false;
            questionYesButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Round1);
                questionYesButtonFloe.Rotation -= Vector3.Up * MathHelper.PiOver2;
                questionYesButtonFloe.IsVisible = false;
            questionNoButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Round2);
                questionNoButtonFloe.Rotation -= Vector3.Up * MathHelper.PiOver2;
                questionNoButtonFloe.IsVisible = false;

            // The arrow starts hidden and is only shown when Update calls BlendIn in the keyboard,
            // d-pad or thumbstick branches.
            arrow = new PEFlyingArrow(game);
            arrow.Highlight = PEModel.HighlightType.Enlighted;
            arrow.IsVisible = false;

            // The yes and no buttons carry localized text but no textures. Their size is copied
            // from the matching floe's GUI panel, so DrawTextureWithControllable can render each
            // button across its whole panel.
            questionYesButton = new PEButton(game, game.rm.GetString("Playing_ExitQuestion_Yes"), "Fonts/Standard", PEGame.FontColor_Standard,
                                      null, null, null);
            questionYesButton.Size = questionYesButtonFloe.GUIPanel.Size;
            questionNoButton = new PEButton(game, game.rm.GetString("Playing_ExitQuestion_No"), "Fonts/Standard", PEGame.FontColor_Standard,
                                      null, null, null);
            questionNoButton.Size = questionNoButtonFloe.GUIPanel.Size;

            // Icon-only buttons take no text or font, and three textures each for the normal,
            // hovered and pressed looks.
            menuButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                                      "Textures/GUI/Button_Menu_Normal", "Textures/GUI/Button_Menu_Hovered", "Textures/GUI/Button_Menu_Pressed");
            perspectiveButton = new PEButton(game, null, null, PEGame.FontColor_Standard,
                                      "Textures/GUI/Button_Eye_Normal", "Textures/GUI/Button_Eye_Hovered", "Textures/GUI/Button_Eye_Pressed");
            // Check boxes take a second set of three textures for the tick overlay drawn when the
            // box is checked.
            chatCheckBox = new PECheckBox(game, null, PEGame.FontColor_Standard,
                                          "Textures/GUI/Button_Speak_Normal", "Textures/GUI/Button_Speak_Hovered", "Textures/GUI/Button_Speak_Pressed",
                                          "Textures/GUI/Tick_X_Normal", "Textures/GUI/Tick_X_Hovered", "Textures/GUI/Tick_X_Pressed");
            soundCheckBox = new PECheckBox(game, null, PEGame.FontColor_Standard,
                                          "Textures/GUI/Button_Note_Normal", "Textures/GUI/Button_Note_Hovered", "Textures/GUI/Button_Note_Pressed",
                                          "Textures/GUI/Tick_X_Normal", "Textures/GUI/Tick_X_Hovered", "Textures/GUI/Tick_X_Pressed");

            // Tooltip text comes from the localized resources. Its font scale is set later, in
            // Initialize, from the UI scale.
            menuToolTip = new PEToolTip(game, game.rm.GetString("Playing_ToolTip_Menu"), "Fonts/Standard");
            perspectiveToolTip = new PEToolTip(game, game.rm.GetString("Playing_ToolTip_Perspective"), "Fonts/Standard");
            chatToolTip = new PEToolTip(game, game.rm.GetString("Playing_ToolTip_Chat"), "Fonts/Standard");
            soundToolTip = new PEToolTip(game, game.rm.GetString("Playing_ToolTip_Sound"), "Fonts/Standard");

            // The grid is two columns by one row: Yes at (0,0) and No at (1,0). Hover starts on
            // No, so opening the question and pressing select straight away answers No.
            questionGridNavigation = new PEGridNavigation(game, 2, 1);
            questionGridNavigation.SetControllable(0, 0, questionYesButton, questionYesButtonFloe);
            questionGridNavigation.SetControllable(1, 0, questionNoButton, questionNoButtonFloe);
            questionGridNavigation.HoveredPosition = new Point(1, 0);

            // Assigning Position to itself runs the overriding setter below, which places the
            // three question floes relative to the frame position. That only works here, after the
            // floes were created above.
            Position = Position;
        }

        /// <summary>
        /// Loads specific game content.
        /// </summary>
        /// <param name="contentManager">Content manager.</param>
        public override void LoadContent(ContentManager contentManager)
        {
            // Base content loads first, then the frame's own assets.
            base.LoadContent(contentManager);

            // load ice bar and fonts for playing screen
            standardFont = contentManager.Load<SpriteFont>("Fonts/Standard");
            // The points window comes in twelve textures, four colors times three mouth frames.
            // Draw picks one from the player's color and the talk animation timer.
            iceBar = contentManager.Load<Texture2D>("Textures/GUI/IceBar");
            pointsWindowTextureRed_Mouth0 = contentManager.Load<Texture2D>("Textures/GUI/PointsWindow_Red_Mouth0");
            pointsWindowTextureRed_Mouth1 = contentManager.Load<Texture2D>("Textures/GUI/PointsWindow_Red_Mouth1");
            pointsWindowTextureRed_Mouth2 = contentManager.Load<Texture2D>("Textures/GUI/PointsWindow_Red_Mouth2");
            pointsWindowTextureGreen_Mouth0 = contentManager.Load<Texture2D>("Textures/GUI/PointsWindow_Green_Mouth0");
            pointsWindowTextureGreen_Mouth1 = contentManager.Load<Texture2D>("Textures/GUI/PointsWindow_Green_Mouth1");
            pointsWindowTextureGreen_Mouth2 = contentManager.Load<Texture2D>("Textures/GUI/PointsWindow_Green_Mouth2");
            pointsWindowTextureBlue_Mouth0 = contentManager.Load<Texture2D>("Textures/GUI/PointsWindow_Blue_Mouth0");
            pointsWindowTextureBlue_Mouth1 = contentManager.Load<Texture2D>("Textures/GUI/PointsWindow_Blue_Mouth1");
            pointsWindowTextureBlue_Mouth2 = contentManager.Load<Texture2D>("Textures/GUI/PointsWindow_Blue_Mouth2");
            pointsWindowTextureYellow_Mouth0 = contentManager.Load<Texture2D>("Textures/GUI/PointsWindow_Yellow_Mouth0");
            pointsWindowTextureYellow_Mouth1 = contentManager.Load<Texture2D>("Textures/GUI/PointsWindow_Yellow_Mouth1");
            pointsWindowTextureYellow_Mouth2 = contentManager.Load<Texture2D>("Textures/GUI/PointsWindow_Yellow_Mouth2");

            // Every child model and control loads its own content here. None of them can be drawn
            // before this call.
            questionTextFloe.LoadContent(contentManager);
            questionYesButtonFloe.LoadContent(contentManager);
            questionNoButtonFloe.LoadContent(contentManager);

            arrow.LoadContent(contentManager);

            questionYesButton.LoadContent(contentManager);
            questionNoButton.LoadContent(contentManager);
            menuButton.LoadContent(contentManager);
            perspectiveButton.LoadContent(contentManager);
            chatCheckBox.LoadContent(contentManager);
            soundCheckBox.LoadContent(contentManager);

            menuToolTip.LoadContent(contentManager);
            perspectiveToolTip.LoadContent(contentManager);
            chatToolTip.LoadContent(contentManager);
            soundToolTip.LoadContent(contentManager);
        }

        /// <summary>
        /// Initializes this play frame.
        /// </summary>
        public override void Initialize()
        {
            // Base initialization runs first. Everything below resets per-match state, so calling
            // Initialize again restarts the HUD.
            base.Initialize();

            // set initial player count
            initialPlayerCount = game.playerManager.ActivePlayerCount;

            // The ice bar starts fully hidden with visibility on. Update then raises the blend
            // status by 0.001 per millisecond, so the bar slides in over about one second.
            iceBarBlendStatus = 0.0f;
            iceBarVisible = true;

            // Computes the ice bar rectangle at blend status 0, which is above the screen. The
            // same call places the buttons, tooltips and the points window base rectangle that
            // Draw uses.
            UpdateIceBarPosition();

            // Each icon control is 50 units square in scaled UI space. For example, UIScale 1.5
            // gives 75 by 75 pixels, truncated by the int cast.
            menuButton.SetSize((int)(50.0f * game.guiManager.UIScale), (int)(50.0f * game.guiManager.UIScale));
            perspectiveButton.SetSize((int)(50.0f * game.guiManager.UIScale), (int)(50.0f * game.guiManager.UIScale));
            chatCheckBox.SetSize((int)(50.0f * game.guiManager.UIScale), (int)(50.0f * game.guiManager.UIScale));
            soundCheckBox.SetSize((int)(50.0f * game.guiManager.UIScale), (int)(50.0f * game.guiManager.UIScale));

            // set check boxes
            chatCheckBox.boxChecked = game.network.IsVoiceChatMuted;
            // The check boxes mirror the current mute states, so the first click toggles from the
            // real state. Checked means muted, as Update copies boxChecked straight back into
            // IsVoiceChatMuted and IsMuted.
            soundCheckBox.boxChecked = game.soundSystem.IsMuted;

            // All four tooltips share a font scale of 0.28 times the UI scale.
            menuToolTip.TextFontScale = 0.28f * game.guiManager.UIScale;
            perspectiveToolTip.TextFontScale = 0.28f * game.guiManager.UIScale;
            chatToolTip.TextFontScale = 0.28f * game.guiManager.UIScale;
            soundToolTip.TextFontScale = 0.28f * game.guiManager.UIScale;

            // The flag makes the next BlendIn skip the three question floes and then clears
            // itself. So the first BlendIn after Initialize shows the frame without the question,
            // and later calls, such as the pause, bring the question in.
            skipBlendIn = true;

            // One grid cell per floe slot. The field array is row-major, so cell (x, y) maps to
            // index y * Width + x; for example, Width 8 and cell (3, 2) give index 19. Entries are
            // passed as they are, including empty slots.
            fieldGridNavigation = new PEGridNavigation(game, game.floeField.Width, game.floeField.Height);
            for (uint gridY = 0; gridY < game.floeField.Height; gridY++)
            {
                for (uint gridX = 0; gridX < game.floeField.Width; gridX++)
                {
                    fieldGridNavigation.SetControllable(gridX, gridY, null, game.floeField.Array[(int)gridY * game.floeField.Width + (int)gridX]);
                }
            }
            // Hover starts at the middle cell using integer division; for example, a 9 by 7 field
            // starts at (4, 3).
            fieldGridNavigation.HoveredPosition = new Point(game.floeField.Width / 2, game.floeField.Height / 2);
        }

        /// <summary>
        /// Updates this playing frame.
        /// </summary>
        /// <param name="gameTime">Game time.</param>
        public override void Update(GameTime gameTime)
        {
            // Base update runs first, so its blend state is current before the blendIn and
            // blendOut checks below.
            base.Update(gameTime);


            // The yes/no navigation only reacts while the exit question is shown.
            if (questionTextFloe.IsVisible)
            {
                questionGridNavigation.Update(gameTime);
            }

            // update eaten fish counts
            for (int player = 0; player < game.playerManager.ActivePlayers.Length; player++)
            {
                // Empty player slots are skipped, and their cached count and text are left as they
                // were. Draw skips the same empty slots.
                if (game.playerManager.ActivePlayers[player] != null)
                {
                    // The text is rebuilt only when the count changes or the buffer is still
                    // empty. The Length test matters on the first frame: both the cached count and
                    // a new player's count are 0, so without it the string would never be filled.
                    if (eatenFishesStringBuilders[player].Length <= 0 ||
                        eatenFishesCounts[player] != game.playerManager.ActivePlayers[player].EatenFishesCount)
                    {
                        eatenFishesCounts[player] = game.playerManager.ActivePlayers[player].EatenFishesCount;
                        // Clearing and appending reuses the same StringBuilder instead of creating
                        // a new string for each change.
                        eatenFishesStringBuilders[player].Remove(0, eatenFishesStringBuilders[player].Length);
                        eatenFishesStringBuilders[player].AppendFormat("{0:G}", eatenFishesCounts[player]);
                    }
                }
            }

            // The timer counts whole milliseconds, since the cast truncates (16.7 ms becomes 16),
            // and resets to 0 once it passes 320. Draw splits that cycle into mouth frames: below
            // 80 is closed, 80 to 159 and above 240 is half open, and 160 to 240 is wide open.
            talkAnimationTimer += (uint)gameTime.ElapsedGameTime.TotalMilliseconds;
            if (talkAnimationTimer > 320) talkAnimationTimer = 0;

            // The arrow is steered only while the window is active, the logic is neither paused
            // nor waiting, no GUI element holds focus, the frame is not blending, and the turning
            // player is local. In any other case the final else clears the target and hides the
            // arrow.
            if (game.IsActive && !game.logic.IsPaused && !game.logic.IsWaiting && !game.guiManager.HasFocus && !blendIn && !blendOut &&
                game.playerManager.TurningPlayer != null && game.playerManager.TurningPlayer is PELocalPlayer)
            {
                // When automatic clean-up is on and the AI is cleaning up for the turning player,
                // the player has no choice to make, so the arrow is hidden through the else below.
                if (game.settings.general.automaticCleanUp == false || game.artificialIntelligence.IsCleaningUp((ushort)game.playerManager.GetPlayerIndex(game.playerManager.TurningPlayer)) == false)
                {
                    // hide or show arrow
                    if (game.playerManager.TurningPlayer.PlayerIndex != null && game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.LeftShoulder == ButtonState.Pressed)
                    {
                        // Holding the left shoulder button hides the arrow. The same button shows
                        // all tooltips and maps X, A, Y and B to the HUD controls further down.
                        arrowTarget = null;
                        arrow.BlendOut();
                    }
                    else
                    {
                        // set arrow color to player color
                        if (game.playerManager.TurningPlayer.Color == PEGame.PlayerColor_Blue) arrow.Highlight = PEModel.HighlightType.EnlightedPlayerBlue;
                        else if (game.playerManager.TurningPlayer.Color == PEGame.PlayerColor_Yellow) arrow.Highlight = PEModel.HighlightType.EnlightedPlayerYellow;
                        else if (game.playerManager.TurningPlayer.Color == PEGame.PlayerColor_Green) arrow.Highlight = PEModel.HighlightType.EnlightedPlayerGreen;
                        else if (game.playerManager.TurningPlayer.Color == PEGame.PlayerColor_Red) arrow.Highlight = PEModel.HighlightType.EnlightedPlayerRed;
                        else arrow.Highlight = PEModel.HighlightType.Enlighted;

                        // Input is checked in priority order. A mouse change picks by ray, a
                        // keyboard or d-pad change uses grid navigation, and otherwise a connected
                        // gamepad moves the arrow freely with the thumbstick. If none of these
                        // apply, arrowPosition keeps last frame's value.
                        if (game.guiManager.CurrentMouseState != game.guiManager.PreviousMouseState)
                        {
                            // The target is cleared first, so a ray that hits nothing leaves no
                            // target behind.
                            arrowTarget = null;

                            // try intersect floe
                            PEModel intersectedModel = game.floeField.GetIntersectedModel(game.guiManager.MouseRay);

                            // if intersection found
                            if (intersectedModel != null)
                            {
                                // if floe found
                                if (intersectedModel is PEPlayableFloe)
                                {
                                    // Hitting a floe directly makes it the target.
                                    arrowTarget = intersectedModel as PEPlayableFloe;
                                }
                                // if penguin found
                                else if (intersectedModel is PEPenguin)
                                {
                                    // Hitting a penguin targets the floe it stands on, so clicking
                                    // a penguin selects its floe.
                                    arrowTarget = (intersectedModel as PEPenguin).StandingOnFloe;
                                }
                            }

                            // arrowPosition is kept in field-local coordinates: its X is world X
                            // minus field X, and its Y holds world Z minus field Z. On a miss the
                            // previous position is kept.
                            if (arrowTarget != null) arrowPosition = new Vector2(arrowTarget.Position.X - game.floeField.Position.X, arrowTarget.Position.Z - game.floeField.Position.Z);

                            // The grid hover follows the mouse pick, so later keyboard or d-pad
                            // moves continue from the floe under the mouse. In mouse mode the
                            // arrow is blended out even on a hit, and only HoveredFloe reports the
                            // target.
                            fieldGridNavigation.HoveredIntersectable = arrowTarget;
                            arrow.BlendOut();
                        }
                        else if (game.guiManager.CurrentKeyboardState != game.guiManager.PreviousKeyboardState ||
                                (game.playerManager.TurningPlayer.PlayerIndex != null && game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].IsConnected && game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].DPad != game.guiManager.PreviousGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].DPad))
                        {
                            // Grid navigation moves the hovered cell. The cast gives null for an
                            // empty cell, which hides the arrow.
                            fieldGridNavigation.Update(gameTime);
                            arrowTarget = fieldGridNavigation.HoveredIntersectable as PEPlayableFloe;
                            if (arrowTarget != null)
                            {
                                // The arrow snaps to the centre of the navigated floe in the same
                                // field-local coordinates the mouse branch uses.
                                arrowPosition = new Vector2(arrowTarget.Position.X - game.floeField.Position.X, arrowTarget.Position.Z - game.floeField.Position.Z);
                                arrow.BlendIn();
                            }
                            else
                            {
                                arrow.BlendOut();
                            }
                        }
                        else if (game.playerManager.TurningPlayer.PlayerIndex != null && game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].IsConnected)
                        {
                            // In thumbstick mode the target is worked out again every frame from
                            // the free arrow position, so it starts out cleared.
                            arrowTarget = null;
                            // The stick's Y is flipped so that pushing up lowers the Z-based
                            // coordinate. Speed is half a unit per millisecond at full deflection;
                            // for example, full right for a 16 ms frame moves X by 8.
                            arrowPosition += game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex.Value].ThumbSticks.Left * new Vector2(1.0f, -1.0f) * (float)gameTime.ElapsedGameTime.TotalMilliseconds / 2.0f;

                            // The free position is clamped to the field bounding box's X and Z
                            // ranges, compared with the field-local coordinates.
                            if (arrowPosition.X < game.floeField.BoundingBox.Min.X) arrowPosition.X = game.floeField.BoundingBox.Min.X;
                            if (arrowPosition.X > game.floeField.BoundingBox.Max.X) arrowPosition.X = game.floeField.BoundingBox.Max.X;
                            if (arrowPosition.Y < game.floeField.BoundingBox.Min.Z) arrowPosition.Y = game.floeField.BoundingBox.Min.Z;
                            if (arrowPosition.Y > game.floeField.BoundingBox.Max.Z) arrowPosition.Y = game.floeField.BoundingBox.Max.Z;
                            // Snaps to the nearest floe whose centre lies within 50 units. The
                            // second distance test keeps the closer of the current best and this
                            // floe. If no floe is in range the target stays null, while the arrow
                            // still shows at the free position.
                            foreach (PEPlayableFloe floe in game.floeField.Array)
                            {
                                if (floe != null && Vector2.Distance(arrowPosition, new Vector2(floe.Position.X - game.floeField.Position.X, floe.Position.Z - game.floeField.Position.Z)) < 50.0f)
                                {
                                    if (arrowTarget == null || Vector2.Distance(arrowPosition, new Vector2(floe.Position.X - game.floeField.Position.X, floe.Position.Z - game.floeField.Position.Z)) < Vector2.Distance(arrowPosition, new Vector2(arrowTarget.Position.X - game.floeField.Position.X, arrowTarget.Position.Z - game.floeField.Position.Z)))
                                    {
                                        arrowTarget = floe;
                                    }
                                }
                            }

                            // Grid hover follows the thumbstick choice, and it is set to null when
                            // no floe is near.
                            fieldGridNavigation.HoveredIntersectable = arrowTarget;
                            arrow.BlendIn();
                        }

                        // The arrow is placed from arrowPosition at the field's height. This runs
                        // after every branch, so with no new input it stays where it was.
                        arrow.Position = game.floeField.Position + new Vector3(arrowPosition.X, 0.0f, arrowPosition.Y);
                    }
                }
                else
                {
                    // During AI clean-up there is no target, so HoveredFloe returns null.
                    arrowTarget = null;
                    arrow.BlendOut();
                }
            }
            else
            {
                // Outside the local player's active turn the target is cleared every frame and the
                // arrow fades out.
                arrowTarget = null;
                arrow.BlendOut();
            }


            // Child floes and the arrow are updated every frame, whatever the state, so their
            // blend animations finish even while hidden or paused.
            questionTextFloe.Update(gameTime);
            questionYesButtonFloe.Update(gameTime);
            questionNoButtonFloe.Update(gameTime);

            arrow.Update(gameTime);

            if (questionTextFloe.IsVisible)
            {
                // The Yes button is hovered only through grid navigation (or the mouse inside the
                // button), and is pressed by the UI select state.
                questionYesButton.Update(gameTime, questionGridNavigation.HoveredControllable == questionYesButton,
                                         game.guiManager.CurrentUIButtonStates.select);
                questionYesButtonFloe.Highlight = questionYesButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;
                // Cancel forces the No button to count as hovered and pressed, so cancel answers
                // the question with No. The hover test also reads the previous cancel state, which
                // keeps the button hovered on the frame when cancel is released while the press
                // value falls back to Released.
                questionNoButton.Update(gameTime, questionGridNavigation.HoveredControllable == questionNoButton || game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed || game.guiManager.PreviousUIButtonStates.cancel == ButtonState.Pressed,
                                         game.guiManager.CurrentUIButtonStates.select == ButtonState.Pressed || game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed ? ButtonState.Pressed : ButtonState.Released);
                // Each answer floe lights up while its button is hovered, giving the visual
                // selection on the 3D panel.
                questionNoButtonFloe.Highlight = questionNoButton.IsHovered ? PEModel.HighlightType.Enlighted : PEModel.HighlightType.Off;
            }

            // update highlight status
            highlightColor = new Color(new Vector3(0.769f, 0.769f, 0.769f) * (1.0f + 0.15f * (1.0f + (float)Math.Cos(gameTime.TotalGameTime.TotalMilliseconds / 130.0 % MathHelper.TwoPi))));

            // store current icebar blend status for later comparison
            float oldIceBarBlendStatus = iceBarBlendStatus;

            // update ice bar
            if (iceBarVisible)
            {
                // Slides in at 0.001 per millisecond and is clamped at 1. For example, 16 ms
                // frames take about 63 frames to go from 0 to 1.
                if (iceBarBlendStatus < 1.0f) iceBarBlendStatus += (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.001f;
                if (iceBarBlendStatus > 1.0f) iceBarBlendStatus = 1.0f;
            }
            else
            {
                // Slides out at the same rate and is clamped at 0. Once it reaches 0, Visible
                // depends only on the question floe.
                if (iceBarBlendStatus > 0.0f) iceBarBlendStatus -= (float)gameTime.ElapsedGameTime.TotalMilliseconds * 0.001f;
                if (iceBarBlendStatus < 0.0f) iceBarBlendStatus = 0.0f;
            }
            // if status changed, update ice bar position
            if (oldIceBarBlendStatus != iceBarBlendStatus)
            {
                // The rectangle and every control that hangs off it are recalculated only while
                // the blend status moves, not on every frame.
                UpdateIceBarPosition();
            }

            // get mouse position
            Point mousePosition = new Point(game.guiManager.CurrentMouseState.X, game.guiManager.CurrentMouseState.Y);

            // check buttons
            menuToolTip.IsVisible = menuButton.Contains(mousePosition) ||
                                    (game.playerManager.TurningPlayer != null && game.playerManager.TurningPlayer.PlayerIndex != null && game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.LeftShoulder == ButtonState.Pressed);
            // Each tooltip shows while the mouse is over its control or while the turning player's
            // left shoulder button is held.
            perspectiveToolTip.IsVisible = perspectiveButton.Contains(mousePosition) ||
                                           (game.playerManager.TurningPlayer != null && game.playerManager.TurningPlayer.PlayerIndex != null && game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.LeftShoulder == ButtonState.Pressed);
            // The chat tooltip also needs the chat box to be visible, which UpdateIceBarPosition
            // allows only in multiplayer.
            chatToolTip.IsVisible = chatCheckBox.IsVisible &&
                                    (chatCheckBox.Contains(mousePosition) ||
                                     (game.playerManager.TurningPlayer != null && game.playerManager.TurningPlayer.PlayerIndex != null && game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.LeftShoulder == ButtonState.Pressed));
            soundToolTip.IsVisible = soundCheckBox.Contains(mousePosition) ||
                                     (game.playerManager.TurningPlayer != null && game.playerManager.TurningPlayer.PlayerIndex != null && game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.LeftShoulder == ButtonState.Pressed);

            // if left shoulder button from gamepad pressed
            if (game.playerManager.TurningPlayer != null && game.playerManager.TurningPlayer.PlayerIndex != null && game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.LeftShoulder == ButtonState.Pressed)
            {
                // While the left shoulder button is held, X, A, Y and B press the menu,
                // perspective, chat and sound controls. Hover is the current or previous press, so
                // the release frame still counts as hovered and the press can complete.
                menuButton.Update(gameTime, game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.X == ButtonState.Pressed || game.guiManager.PreviousGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.X == ButtonState.Pressed,
                                  game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.X);
                perspectiveButton.Update(gameTime, game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.A == ButtonState.Pressed || game.guiManager.PreviousGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.A == ButtonState.Pressed,
                                  game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.A);
                chatCheckBox.Update(gameTime, game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.Y == ButtonState.Pressed || game.guiManager.PreviousGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.Y == ButtonState.Pressed,
                                  game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.Y);
                soundCheckBox.Update(gameTime, game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.B == ButtonState.Pressed || game.guiManager.PreviousGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.B == ButtonState.Pressed,
                                  game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.B);
            }
            else
            {
                // Without the shoulder button the controls follow the mouse and the UI select
                // state.
                menuButton.Update(gameTime, mousePosition, game.guiManager.CurrentUIButtonStates.select);

                // update perspective button
                if (game.playerManager.TurningPlayer != null && game.playerManager.TurningPlayer.PlayerIndex != null && (game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.RightStick == ButtonState.Pressed || game.guiManager.PreviousGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.RightStick == ButtonState.Pressed))
                {
                    // Clicking the right stick works the perspective button directly. The previous
                    // state keeps it hovered through the release frame.
                    perspectiveButton.Update(gameTime, (game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.RightStick == ButtonState.Pressed || game.guiManager.PreviousGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.RightStick == ButtonState.Pressed),
                                             game.guiManager.CurrentGamePadStates[(int)game.playerManager.TurningPlayer.PlayerIndex].Buttons.RightStick);
                }
                else
                {
                    perspectiveButton.Update(gameTime, mousePosition, game.guiManager.CurrentUIButtonStates.select);
                }

                chatCheckBox.Update(gameTime, mousePosition, game.guiManager.CurrentUIButtonStates.select);
                soundCheckBox.Update(gameTime, mousePosition, game.guiManager.CurrentUIButtonStates.select);
            }
            // Tooltips always update from the mouse. Their visibility was already decided above.
            menuToolTip.Update(gameTime, mousePosition, game.guiManager.CurrentUIButtonStates.select);
            perspectiveToolTip.Update(gameTime, mousePosition, game.guiManager.CurrentUIButtonStates.select);
            chatToolTip.Update(gameTime, mousePosition, game.guiManager.CurrentUIButtonStates.select);
            soundToolTip.Update(gameTime, mousePosition, game.guiManager.CurrentUIButtonStates.select);

            // The pause check is skipped while the camera already shows the question, so the back
            // button cannot reopen it.
            if (game.camera.Sight != PECamera.CameraSight.Question)
            {
                // if pause key pressed
                if ((menuButton.IsPressedAndReleased || (game.guiManager.CurrentUIButtonStates.back == ButtonState.Released && game.guiManager.PreviousUIButtonStates.back == ButtonState.Pressed)) && !game.logic.IsPaused)
                {
                    // Pausing plays the button sound and then opens the question. With skipBlendIn
                    // cleared, BlendIn brings in the three question floes; the logic is paused,
                    // the ice bar slides out, and the camera turns to the question.
                    game.soundSystem.Play("Button");

                    BlendIn();
                    game.logic.IsPaused = true;
                    iceBarVisible = false;
                    game.camera.Sight = PECamera.CameraSight.Question;
                }
            }

            // if perspective change key pressed
            if (perspectiveButton.IsPressedAndReleased && !game.logic.IsPaused && game.playerManager.TurningPlayer != null)
            {
                // Perspective changes are ignored while paused or when nobody is taking a turn.
                game.soundSystem.Play("Button");

                // Toggles between Overview and Orthogonal and stores the choice as the turning
                // player's FavoriteView, with Perspective standing for Overview. From any other
                // camera sight it returns to the player's favorite; an unknown value falls back to
                // Overview.
                switch (game.camera.Sight)
                {
                    case PECamera.CameraSight.Overview:
                        game.playerManager.TurningPlayer.FavoriteView = PESettings.General.StandardView.Orthogonal;
                        game.camera.Sight = PECamera.CameraSight.Orthogonal;
                        break;
                    case PECamera.CameraSight.Orthogonal:
                        game.playerManager.TurningPlayer.FavoriteView = PESettings.General.StandardView.Perspective;
                        game.camera.Sight = PECamera.CameraSight.Overview;
                        break;
                    default:
                        switch (game.playerManager.TurningPlayer.FavoriteView)
                        {
                            case PESettings.General.StandardView.Perspective:
                            default:
                                game.camera.Sight = PECamera.CameraSight.Overview;
                                break;
                            case PESettings.General.StandardView.Orthogonal:
                                game.camera.Sight = PECamera.CameraSight.Orthogonal;
                                break;
                        }
                        break;
                }
            }

            // if chat key pressed
            if (chatCheckBox.IsPressedAndReleased && !game.logic.IsPaused)
            {
                game.soundSystem.Play("Button");

                // The check box has already toggled itself in its Update, so its new state is
                // copied straight into the voice chat mute.
                game.network.IsVoiceChatMuted = chatCheckBox.boxChecked;
            }

            // if sound key pressed
            if (soundCheckBox.IsPressedAndReleased && !game.logic.IsPaused)
            {
                game.soundSystem.Play("Button");

                // The sound mute follows the sound check box in the same way, and it is ignored
                // while paused, like the chat toggle.
                game.soundSystem.IsMuted = soundCheckBox.boxChecked;
            }


            // Yes ends the match. Networking is disposed, the GUI and camera return to the main
            // menu, the field is hidden, the state becomes Menu, players and AI are reset, sound
            // is unmuted, and voice chat muting goes back to the settings.
            if (questionYesButton.IsPressedAndReleased)
            {
                game.soundSystem.Play("Button");

                // reset game
                game.network.Dispose();
                game.guiManager.CurrentFrame = PEGUIManager.Frame.MainMenu;
                game.camera.Sight = PECamera.CameraSight.MainMenu;
                game.floeField.IsVisible = false;
                game.logic.State = PELogic.GameState.Menu;
                game.playerManager.Reset();
                game.soundSystem.IsMuted = false;
                // Voice chat is muted whenever it is turned off in the network settings.
                game.network.IsVoiceChatMuted = !game.settings.network.voiceChat;
                game.artificialIntelligence.Reset();

                // count players
                int playerCount = 0;
                // Counts the non-AI players in the slots as they stand at this point, local and
                // remote alike.
                foreach (PEPlayer activePlayer in game.playerManager.ActivePlayers) if (activePlayer != null && !(activePlayer is PEAIPlayer)) playerCount++;

                // increase statistics for every local player
                foreach (PEPlayer activePlayer in game.playerManager.ActivePlayers)
                    if (activePlayer != null)
                        if (activePlayer is PELocalPlayer)
                            game.statistics.AddAbortedGame((activePlayer as PELocalPlayer).Name, playerCount > 1);
                // Each local player is recorded with an aborted game, flagged as multiplayer when
                // more than one human took part. For example, one local and one remote player give
                // playerCount 2 and true, while one local player with AI opponents gives false.
                // The statistics are then saved.
                game.statistics.Save();
            }
            if (questionNoButton.IsPressedAndReleased)
            {
                game.soundSystem.Play("Button");

                // No closes the question: BlendOut hides the three floes, the logic resumes, and
                // the ice bar slides back. The camera returns to the settings' standard view
                // rather than the player's favorite.
                BlendOut();
                game.logic.IsPaused = false;
                iceBarVisible = true;
                switch (game.settings.general.standardView)
                {
                    case PESettings.General.StandardView.Perspective: default: game.camera.Sight = PECamera.CameraSight.Overview; break;
                    case PESettings.General.StandardView.Orthogonal: game.camera.Sight = PECamera.CameraSight.Orthogonal; break;
                }
            }
        }

        /// <summary>
        /// Draws textures of this frame.
        /// </summary>
        public override void DrawTextures()
        {
            // draw question YES/NO text into floe
            Point guiPanelCenter = new Point(questionTextFloe.GUIPanel.Size.X / 2, questionTextFloe.GUIPanel.Size.Y / 2);
            // BeginDrawTexture returns the drawing scale, or Vector2.Zero when nothing should be
            // drawn. A zero result skips the question text and both button panels.
            Vector2 guiPanelScale;
            if ((guiPanelScale = questionTextFloe.GUIPanel.BeginDrawTexture()) != Vector2.Zero)
            {
                // Centres the question text at scale 0.35: position = (panel centre - measured
                // size * 0.35 / 2) * panel scale. For example, a 256 by 128 panel and text
                // measuring 400 by 40 put the text at (58, 57) before the panel scale is applied.
                game.guiManager.spriteBatch.DrawString(standardFont, game.rm.GetString("Playing_ExitQuestion_Text"), (new Vector2(guiPanelCenter.X, guiPanelCenter.Y) - standardFont.MeasureString(game.rm.GetString("Playing_ExitQuestion_Text")) * 0.35f / 2.0f) * guiPanelScale, PEGame.FontColor_Caption, 0.0f, Vector2.Zero, guiPanelScale * 0.35f, SpriteEffects.None, 0.0f);

                // The text panel must be closed before the button panels draw, because each of
                // those handles its own texture pass.
                questionTextFloe.GUIPanel.EndDrawTexture();

                // draw button on touch panels
                questionYesButtonFloe.GUIPanel.DrawTextureWithControllable(questionYesButton);
                // Each button is rendered into its own floe's panel, which is why the constructor
                // sized the buttons to those panels.
                questionNoButtonFloe.GUIPanel.DrawTextureWithControllable(questionNoButton);
            }
        }

        /// <summary>
        /// Draws floes and floe textures of this frame.
        /// </summary>
        /// <param name="renderType">Render type.</param>
        /// <param name="viewProjectionMatrix">View-projection transform matrix.</param>
        /// <param name="cameraPosition">Position of camera in game world coordinates.</param>
        /// <param name="clipPlaneHeight">Height of clip plane.</param>
        public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            // The question floes and the arrow are drawn in every render type the caller requests.
            // The 2D HUD is drawn below only for the scene pass.
            base.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);

            questionTextFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            questionYesButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            questionNoButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);

            arrow.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);

            // if 3D sprites and actual game field should be drawn
            if (renderType == PEModel.RenderType.Scene)
            {
                // store current states of GPU pipeline for restore at the end
                BlendState backupBlendState = game.GraphicsDevice.BlendState;
                // SpriteBatch.Begin changes the device's blend, depth-stencil and rasterizer
                // states. They are saved here and restored after End, so 3D drawing after this
                // frame is not affected.
                DepthStencilState backupDepthStencilState = game.GraphicsDevice.DepthStencilState;
                RasterizerState backupRasterizerState = game.GraphicsDevice.RasterizerState;

                // draw icebar in 2D gui
                game.guiManager.spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
                // Deferred mode draws in call order: the ice bar first, then the controls, the
                // points windows, and the tooltips last so they sit on top. For the same reason
                // the layer depth values passed below have no effect.
                game.guiManager.spriteBatch.Draw(iceBar, iceBarRect, Color.White);
                menuButton.Draw();
                perspectiveButton.Draw();
                chatCheckBox.Draw();
                soundCheckBox.Draw();
                // draw points windows with gamer pictures
                for (int player = 0; player < game.playerManager.ActivePlayers.Length; player++)
                {
                    if (game.playerManager.ActivePlayers[player] != null)
                    {
                        // Window X starts 10 units right of the bar centre C and moves left by one
                        // or two window widths plus a gap; each slot then adds width + 20, and
                        // slots past the left group add 240 more. At UIScale 1 (width 170), four
                        // starting players sit at C-480, C-290, C+140 and C+330, and two sit at
                        // C-290 and C+140. The layout uses initialPlayerCount, so it stays fixed
                        // and leaves gaps when players leave.
                        pointsWindowRect.X = iceBarRect.X + iceBarRect.Width / 2 + (int)(10.0f * game.guiManager.UIScale);
                        if (initialPlayerCount <= 2) pointsWindowRect.X -= (pointsWindowRect.Width + (int)(130.0f * game.guiManager.UIScale));
                        else pointsWindowRect.X -= (2 * pointsWindowRect.Width + (int)(150.0f * game.guiManager.UIScale));
                        pointsWindowRect.X += player * (pointsWindowRect.Width + (int)(20.0f * game.guiManager.UIScale));
                        if (player > (initialPlayerCount > 2 ? 1 : 0)) pointsWindowRect.X += (int)(240.0f * game.guiManager.UIScale);

                        Color color;
                        // The turning player's window pulses with highlightColor: 0.769 times (1 +
                        // 0.15 * (1 + cos)), which ranges from 0.769 to about 1.0 and repeats
                        // about every 817 ms (2π * 130). Other windows use a steady light grey.
                        if (game.playerManager.ActivePlayers[player] == game.playerManager.TurningPlayer) color = highlightColor;
                        else color = new Color(235, 235, 235);

                        // try draw mouth (talk animation)
                        if (game.playerManager.ActivePlayers[player].Color == PEGame.PlayerColor_Red)
                        {
                            // Each color picks its three mouth textures from the talk timer's
                            // phase. A silent player always shows the closed mouth, and any color
                            // other than red, green or yellow uses the blue textures.
                            if (!game.playerManager.ActivePlayers[player].IsTalking || talkAnimationTimer < 80)
                            {
                                game.guiManager.spriteBatch.Draw(pointsWindowTextureRed_Mouth0, pointsWindowRect, color);
                            }
                            else if (game.playerManager.ActivePlayers[player].IsTalking && (talkAnimationTimer < 160 || talkAnimationTimer > 240))
                            {
                                game.guiManager.spriteBatch.Draw(pointsWindowTextureRed_Mouth1, pointsWindowRect, color);
                            }
                            else
                            {
                                game.guiManager.spriteBatch.Draw(pointsWindowTextureRed_Mouth2, pointsWindowRect, color);
                            }
                        }
                        else if (game.playerManager.ActivePlayers[player].Color == PEGame.PlayerColor_Green)
                        {
                            if (!game.playerManager.ActivePlayers[player].IsTalking || talkAnimationTimer < 80)
                            {
                                game.guiManager.spriteBatch.Draw(pointsWindowTextureGreen_Mouth0, pointsWindowRect, color);
                            }
                            else if (game.playerManager.ActivePlayers[player].IsTalking && (talkAnimationTimer < 160 || talkAnimationTimer > 240))
                            {
                                game.guiManager.spriteBatch.Draw(pointsWindowTextureGreen_Mouth1, pointsWindowRect, color);
                            }
                            else
                            {
                                game.guiManager.spriteBatch.Draw(pointsWindowTextureGreen_Mouth2, pointsWindowRect, color);
                            }
                        }
                        else if (game.playerManager.ActivePlayers[player].Color == PEGame.PlayerColor_Yellow)
                        {
                            if (!game.playerManager.ActivePlayers[player].IsTalking || talkAnimationTimer < 80)
                            {
                                game.guiManager.spriteBatch.Draw(pointsWindowTextureYellow_Mouth0, pointsWindowRect, color);
                            }
                            else if (game.playerManager.ActivePlayers[player].IsTalking && (talkAnimationTimer < 160 || talkAnimationTimer > 240))
                            {
                                game.guiManager.spriteBatch.Draw(pointsWindowTextureYellow_Mouth1, pointsWindowRect, color);
                            }
                            else
                            {
                                game.guiManager.spriteBatch.Draw(pointsWindowTextureYellow_Mouth2, pointsWindowRect, color);
                            }
                        }
                        else
                        {
                            if (!game.playerManager.ActivePlayers[player].IsTalking || talkAnimationTimer < 80)
                            {
                                game.guiManager.spriteBatch.Draw(pointsWindowTextureBlue_Mouth0, pointsWindowRect, color);
                            }
                            else if (game.playerManager.ActivePlayers[player].IsTalking && (talkAnimationTimer < 160 || talkAnimationTimer > 240))
                            {
                                game.guiManager.spriteBatch.Draw(pointsWindowTextureBlue_Mouth1, pointsWindowRect, color);
                            }
                            else
                            {
                                game.guiManager.spriteBatch.Draw(pointsWindowTextureBlue_Mouth2, pointsWindowRect, color);
                            }
                        }

                        // draw gamer picture
                        if (game.playerManager.ActivePlayers[player].GamerPicture != null)
                            game.guiManager.spriteBatch.Draw(game.playerManager.ActivePlayers[player].GamerPicture,
                                                new Rectangle(pointsWindowRect.Left + (int)(19.0f * game.guiManager.UIScale), pointsWindowRect.Top + (int)(37.0f * game.guiManager.UIScale),
                                                (int)(35.0f * game.guiManager.UIScale), (int)(35.0f * game.guiManager.UIScale)),
                                                new Color(color.ToVector4() * new Vector4(Vector3.One, 0.75f)));
                        // Centres the fish count on a point 83 units from the window's left edge:
                        // the measured width times the 0.7 text scale, halved, is subtracted
                        // before UIScale is applied. Its alpha is 0.8 of the window color.
                        game.guiManager.spriteBatch.DrawString(standardFont, eatenFishesStringBuilders[player], new Vector2(pointsWindowRect.Left + (83.0f - standardFont.MeasureString(eatenFishesStringBuilders[player]).X * 0.7f / 2.0f) * game.guiManager.UIScale, pointsWindowRect.Top + 22.0f * game.guiManager.UIScale),
                                                               new Color(PEGame.FontColor_Standard.ToVector4() * color.ToVector4() * new Vector4(Vector3.One, 0.8f)), 0.0f, Vector2.Zero, game.guiManager.UIScale * 0.7f, SpriteEffects.None, 0.1f);
                        // The player name is drawn at scale 0.3, narrowed to 0.8 horizontally, at
                        // half alpha, under the gamer picture.
                        game.guiManager.spriteBatch.DrawString(standardFont, game.playerManager.ActivePlayers[player].Name, new Vector2(pointsWindowRect.Left + 20.0f * game.guiManager.UIScale, pointsWindowRect.Top + 72.0f * game.guiManager.UIScale),
                                                               new Color(PEGame.FontColor_Standard.ToVector4() * color.ToVector4() * new Vector4(Vector3.One, 0.5f)), 0.0f, Vector2.Zero, game.guiManager.UIScale * 0.3f * new Vector2(0.8f, 1.0f), SpriteEffects.None, 0.0f);
                    }
                }
                // Tooltips are drawn after the points windows, so a tooltip can cover a window.
                menuToolTip.Draw();
                perspectiveToolTip.Draw();
                chatToolTip.Draw();
                soundToolTip.Draw();
                game.guiManager.spriteBatch.End();


                // restore old states of GPU pipeline
                game.GraphicsDevice.RasterizerState = backupRasterizerState;
                game.GraphicsDevice.DepthStencilState = backupDepthStencilState;
                game.GraphicsDevice.BlendState = backupBlendState;
            }
        }

        /// <summary>
        /// Activates blend in.
        /// </summary>
        public override void BlendIn()
        {
            // Base blend-in always runs; the question floes only join it when the skip flag is
            // clear.
            base.BlendIn();

            // The skip applies once: the flag is cleared even when it was set, so only the first
            // BlendIn after Initialize leaves the question hidden.
            if (!skipBlendIn)
            {
                questionTextFloe.BlendIn();
                questionYesButtonFloe.BlendIn();
                questionNoButtonFloe.BlendIn();
            }
            skipBlendIn = false;
        }

        /// <summary>
        /// Activates blend out.
        /// </summary>
        public override void BlendOut()
        {
            // Blending out always hides the three question floes along with the frame.
            base.BlendOut();

            questionTextFloe.BlendOut();
            questionYesButtonFloe.BlendOut();
            questionNoButtonFloe.BlendOut();

            // Once the game is over, the ice bar slides out together with the frame.
            if (game.logic.State == PELogic.GameState.Menu)
            {
                // Once the game state is Menu, the ice bar slides out together with the frame.
                // Resuming from pause leaves the state unchanged, so that bar stays up.
                iceBarVisible = false;
            }
        }

        /// <summary>
        /// Updates position of ice bar.
        /// </summary>
        private void UpdateIceBarPosition()
        {
            // The bar is 1028 by 170 scaled units, centred on the title-safe area. Y = top - 45s -
            // (150s + top) * SmoothStep(1 - status). For example, with scale 1 and a safe top of
            // 36, status 1 gives Y = -9 and status 0 gives Y = -195, which puts the 170-high bar
            // fully off screen. SmoothStep eases both ends of the slide.
            iceBarRect = new Rectangle(game.guiManager.TitleSafeArea.Center.X - (int)(1028.0f * game.guiManager.UIScale) / 2,
                                       (int)(game.guiManager.TitleSafeArea.Top - 45.0f * game.guiManager.UIScale - (150.0f * game.guiManager.UIScale + game.guiManager.TitleSafeArea.Top) * MathHelper.SmoothStep(0.0f, 1.0f, 1.0f - iceBarBlendStatus)),
                                       (int)(1028.0f * game.guiManager.UIScale),
                                       (int)(170.0f * game.guiManager.UIScale));

            // position buttons
            if (!game.IsMultiplayerActive)
            {
                // - ,- hidden
                menuButton.SetPosition(iceBarRect.X + iceBarRect.Width / 2 - (int)(65.0f * game.guiManager.UIScale),
                                       iceBarRect.Y+(int)(50.0f*game.guiManager.UIScale));
                // In single player the menu, perspective and sound controls sit around the bar
                // centre, and the perspective button is 25 units lower than the other two.
                perspectiveButton.SetPosition(iceBarRect.X + iceBarRect.Width / 2 - (int)(15.0f * game.guiManager.UIScale),
                                       iceBarRect.Y + (int)(75.0f * game.guiManager.UIScale));
                soundCheckBox.SetPosition(iceBarRect.X + iceBarRect.Width / 2 + (int)(30.0f * game.guiManager.UIScale),
                                       iceBarRect.Y + (int)(50.0f * game.guiManager.UIScale));
                // Hiding the chat box outside multiplayer also keeps its tooltip hidden, through
                // the IsVisible check in Update.
                chatCheckBox.IsVisible = false;
            }
            else
            {
                // In multiplayer the row moves 10 units lower and the chat box sits 50 units above
                // the perspective button at the same X.
                menuButton.SetPosition(iceBarRect.X + iceBarRect.Width / 2 - (int)(65.0f * game.guiManager.UIScale),
                                       iceBarRect.Y + (int)(60.0f * game.guiManager.UIScale));
                perspectiveButton.SetPosition(iceBarRect.X + iceBarRect.Width / 2 - (int)(15.0f * game.guiManager.UIScale),
                                       iceBarRect.Y + (int)(85.0f * game.guiManager.UIScale));
                soundCheckBox.SetPosition(iceBarRect.X + iceBarRect.Width / 2 + (int)(30.0f * game.guiManager.UIScale),
                                       iceBarRect.Y + (int)(60.0f * game.guiManager.UIScale));
                chatCheckBox.SetPosition(iceBarRect.X + iceBarRect.Width / 2 - (int)(15.0f * game.guiManager.UIScale),
                                       iceBarRect.Y + (int)(35.0f * game.guiManager.UIScale));
                chatCheckBox.IsVisible = true;
            }

            // position tool tips
            menuToolTip.SetPosition(menuButton.Position.X - menuToolTip.Size.X, menuButton.Position.Y + menuButton.Size.Y * 5 / 8 - menuToolTip.Size.Y / 2);
            // The menu tooltip sits to the left of its button and the chat and sound tooltips to
            // the right, each centred at 5/8 of the button height; the perspective tooltip is
            // centred below its button. These positions use each tooltip's current Size, so they
            // follow the bar as it slides.
            perspectiveToolTip.SetPosition(perspectiveButton.Position.X + perspectiveButton.Size.X / 2 - perspectiveToolTip.Size.X / 2, perspectiveButton.Position.Y + perspectiveButton.Size.Y);
            chatToolTip.SetPosition(chatCheckBox.Position.X + chatCheckBox.Size.X, chatCheckBox.Position.Y + chatCheckBox.Size.Y * 5 / 8 - chatToolTip.Size.Y / 2);
            soundToolTip.SetPosition(soundCheckBox.Position.X + soundCheckBox.Size.X, soundCheckBox.Position.Y + soundCheckBox.Size.Y * 5 / 8 - soundToolTip.Size.Y / 2);

            // position points window
            pointsWindowRect = new Rectangle((int)(0.0f * game.guiManager.UIScale), (int)(35.0f * game.guiManager.UIScale + iceBarRect.Y), (int)(170.0f * game.guiManager.UIScale), (int)(160.0f * game.guiManager.UIScale));
        }


        /// <summary>
        /// Global position of 2D scene (origin at 3D scene left off).
        /// </summary>
        public override Vector3 Position
        {
            get { return position; }
            // The setter moves the question floes together with the frame, keeping their layout
            // relative to it.
            set
            {
                position = value;

                // The text floe sits at (600, 900) in X and Z. The Yes and No floes sit 170 units
                // closer in X, at Z 750 and 1050, which is 150 either side of the text.
                questionTextFloe.Position = position + new Vector3(600.0f, 0.0f, 900.0f);
                questionYesButtonFloe.Position = position + new Vector3(430.0f, 0.0f, 750.0f);
                questionNoButtonFloe.Position = position + new Vector3(430.0f, 0.0f, 1050.0f);
            }
        }
        /// <summary>
        /// Whether this frame is visible.
        /// </summary>
        public override bool Visible { get { return iceBarBlendStatus > 0.0f || questionTextFloe.IsVisible; } }
        /// <summary>
        /// Whether this frame has the mouse focus.
        /// </summary>
        public override bool HasFocus { get { return questionTextFloe.IsVisible; } }
        /// <summary>
        /// Hovered floe.
        /// </summary>
        public virtual PEPlayableFloe HoveredFloe { get { return (!perspectiveToolTip.IsVisible) ? arrowTarget : null; } }
    }
}
