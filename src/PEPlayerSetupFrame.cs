/*
 * Drives the player setup screen, where each of four slots gets an occupant, a name or AI
 * difficulty, a color and, online, a ready state, and decides when play may begin. The constructor
 * builds every control and 3D model hidden, lays the 2D controls out around the centre of the
 * medium floe's GUI panel, and registers them in a navigation grid. It ends by reassigning
 * Position so that the setter places all child floes. Initialize resets the player manager and
 * picks the next button (offline) or the ready check box (online). Each Update feeds input to the
 * controls, acts on presses by changing game.playerManager or game.network, and calls
 * UpdatePlayers, which rebuilds every slot's controls and penguins from
 * game.playerManager.ActivePlayers using the same index i. DrawTextures paints the controls into
 * the medium floe's panel texture between BeginDrawTexture and EndDrawTexture.
 */
#region Using Statements
using System;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
#endregion

namespace Packeis
{
    /// <summary>
    /// The player setup frame.
    /// </summary>
    public class PEPlayerSetupFrame : PEFrame
    {
        /// <summary>
        /// Holds the visuals of one slot. Because this is a struct, a foreach over players yields
        /// copies. Calls on the referenced objects still reach the shared instances, but assigning
        /// a field such as avatar must go through players[i], as Update does.
        /// </summary>
        private struct Player
        {
            // Properties
            public PEAvatar avatar;
            /// <summary>
            /// Shows this slot's ready state. Update never reports it as hovered and the grid never
            /// registers it; UpdatePlayers sets its boxChecked from the gamer's IsReady.
            /// </summary>
            public PECheckBox playerReadyCheckBox;
            /// <summary>
            /// Its text names the occupant type, or None for an empty slot. A press lets the player
            /// manager replace the slot's occupant.
            /// </summary>
            public PEButton playerTypeButton;
            /// <summary>
            /// Holds a local player's name, or the difficulty label for an AI. For an AI slot, a
            /// press cycles the difficulty instead of editing text.
            /// </summary>
            public PEEditField playerNameEditField;
            /// <summary>
            /// Its text is tinted with the player's color. A press advances that color.
            /// </summary>
            public PEButton playerColorButton;
            /// <summary>
            /// Four floes per slot. Floe j carries penguin j, and the floes of all slots share one
            /// renderer.
            /// </summary>
            public PEPlayableFloe[] playableFloes;
            /// <summary>
            /// Index j matches playableFloes. UpdatePlayers blends in only the first usedPenguins
            /// of these, and only for occupied slots.
            /// </summary>
            public PEPenguin[] penguins;
            /// <summary>
            /// Each slot has its own penguin renderer, while the floes of all slots share
            /// playableFloesRenderer.
            /// </summary>
            public PEInstancedModelRenderer penguinsRenderer;
        };

        // Main resources
        private SpriteFont standardFont;
        /// <summary>
        /// Its GUI panel is the canvas for the caption, the gamer pictures and all per-slot
        /// controls; their coordinates are offsets from the panel centre.
        /// </summary>
        private PEGUIFloe mediumFloe;
        /// <summary>
        /// The Position setter places these 200 units left and right of the frame, 300 units along
        /// Z.
        /// </summary>
        private PEGUIFloe backButtonFloe, nextButtonFloe;
        private PEButton backButton, nextButton;
        /// <summary>
        /// Shares nextButtonFloe with nextButton. Initialize shows the check box online and the
        /// button offline, and puts the visible one into the grid.
        /// </summary>
        private PECheckBox readyCheckBox;

        // Playable floes
        private PEInstancedModelRenderer playableFloesRenderer;

        // Players
        private Player[] players;

        // Grid navigation
        private PEGridNavigation gridNavigation;

        /// <summary>
        /// Creates a new player setup frame.
        /// </summary>
        /// <param name="game">The game.</param>
        public PEPlayerSetupFrame(PEGame game)
            : base(game)
        {
            // Create players
            players = new Player[4];

            // Create medium floe
            mediumFloe = new PEGUIFloe(game, PEFloe.FloeShape.Medium);
            // Models start hidden; BlendIn and UpdatePlayers bring them in when the frame appears.
            mediumFloe.IsVisible = false;

            // Create playable floes
            playableFloesRenderer = new PEInstancedModelRenderer(game);
            // players.Length is 4. Later loops index game.playerManager.ActivePlayers with the
            // same i, so that array must hold at least four entries.
            for (ushort i = 0; i < players.Length; i++)
            {
                // Create playable floes
                players[i].playableFloes = new PEPlayableFloe[4];
                players[i].penguins = new PEPenguin[4];
                players[i].penguinsRenderer = new PEInstancedModelRenderer(game);
                for (ushort j = 0; j < players[i].playableFloes.Length; j++)
                {
                    players[i].playableFloes[j] = new PEPlayableFloe(game);
                    players[i].playableFloes[j].IsVisible = false;
                    // Next(6) yields 0 to 5, so each floe turns by one of six headings 60° apart,
                    // starting at 30°; for example, 2 gives 30 + 120 = 150°. The turn is added to
                    // the floe's existing rotation about the up axis.
                    players[i].playableFloes[j].Rotation += Vector3.Up * (MathHelper.ToRadians(30) + game.randomizer.Next(6) * MathHelper.ToRadians(60));
                    playableFloesRenderer.Models.Add(players[i].playableFloes[j]);

                    // Starts white; UpdatePlayers repaints it in the slot's player color before
                    // blending it in.
                    players[i].penguins[j] = new PEPenguin(game, null, Color.White);
                    players[i].penguins[j].IsVisible = false;
                    // Ties penguin j to floe j of the same slot.
                    players[i].penguins[j].StandingOnFloe = players[i].playableFloes[j];
                    // Vector3 * Vector3 multiplies per component, and Right + Backward is (1, 0,
                    // 1). This keeps the X and Z rotation and zeroes Y; for example, (0.2, 1.3,
                    // 0.1) becomes (0.2, 0, 0.1).
                    players[i].penguins[j].Rotation = players[i].penguins[j].Rotation * (Vector3.Right + Vector3.Backward);
                    players[i].penguinsRenderer.Models.Add(players[i].penguins[j]);
                }
            }

            // Create back and next buttons
            backButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Round2);
            backButtonFloe.IsVisible = false;
            nextButtonFloe = new PEGUIFloe(game, PEFloe.FloeShape.Button_Round1);
            nextButtonFloe.IsVisible = false;
            backButton = new PEButton(game, game.rm.GetString("PlayerSetup_Back"), "Fonts/Standard", PEGame.FontColor_Standard);
            // Sized to the floe's panel so that the button covers the whole face of the floe.
            backButton.Size = backButtonFloe.GUIPanel.Size;
            nextButton = new PEButton(game, game.rm.GetString("PlayerSetup_Next"), "Fonts/Standard", PEGame.FontColor_Standard);
            nextButton.Size = nextButtonFloe.GUIPanel.Size;
            readyCheckBox = new PECheckBox(game, game.rm.GetString("PlayerSetup_Ready"));
            // Gets the same size as nextButton, because both are drawn onto nextButtonFloe.
            readyCheckBox.Size = nextButtonFloe.GUIPanel.Size;
            readyCheckBox.SetPosition(0, 2);

            // Player info buttons
            for (ushort i = 0; i < players.Length; i++)
            {
                players[i].playerReadyCheckBox = new PECheckBox(game, null);
                // The ready boxes form one row, 75 pixels apart, at centre − 65 vertically: slot 0
                // sits at centre − 107 and slot 3 at centre + 118.
                players[i].playerReadyCheckBox.Position = new Point(
                    mediumFloe.GUIPanel.Size.X / 2 - 107 + i * 75,
                    mediumFloe.GUIPanel.Size.Y / 2 - 65);
                players[i].playerReadyCheckBox.Size = new Point(30, 30);
                players[i].playerReadyCheckBox.IsVisible = false;

                players[i].playerTypeButton = new PEButton(game, "", "Fonts/Standard", 0.35f);
                // Slot rows sit at centre − 37 + 44·i vertically, giving −37, 7, 51 and 95. The
                // type button spans x from centre − 192 to centre − 73.
                players[i].playerTypeButton.Position = new Point(
                    mediumFloe.GUIPanel.Size.X / 2 - 192,
                    mediumFloe.GUIPanel.Size.Y / 2 - 37 + i * 44);
                players[i].playerTypeButton.Size = new Point(119, 35);
                players[i].playerTypeButton.IsVisible = false;

                players[i].playerNameEditField = new PEEditField(game, "", 0.35f,
                    game.rm.GetString("PlayerSetup_PlayerName_KeyboardTitle"), game.rm.GetString("PlayerSetup_PlayerName_KeyboardDescription"));
                // The name field starts at centre − 73, exactly where the 119-wide type button
                // ends, and its width of 190 ends at centre + 117.
                players[i].playerNameEditField.Position = new Point(
                    mediumFloe.GUIPanel.Size.X / 2 - 73,
                    mediumFloe.GUIPanel.Size.Y / 2 - 37 + i * 44);
                players[i].playerNameEditField.Size = new Point(190, 35);
                players[i].playerNameEditField.IsVisible = false;

                players[i].playerColorButton = new PEButton(game, "", "Fonts/Standard", 0.35f);
                // The color button follows at centre + 118, one pixel after the name field, and
                // ends at centre + 193.
                players[i].playerColorButton.Position = new Point(
                    mediumFloe.GUIPanel.Size.X / 2 + 118,
                    mediumFloe.GUIPanel.Size.Y / 2 - 37 + i * 44);
                players[i].playerColorButton.Size = new Point(75, 35);
                players[i].playerColorButton.IsVisible = false;
            }

            // Create grid navigation
            gridNavigation = new PEGridNavigation(game, 4, (ushort)(3 + players.Length));
            for (ushort i = 0; i < players.Length; i++)
            {
                // Grid row i is slot i; each control is tied to the medium floe's panel, which it
                // is drawn on.
                gridNavigation.SetControllable(0, i, players[i].playerTypeButton, mediumFloe.GUIPanel);
                gridNavigation.SetControllable(1, i, players[i].playerNameEditField, mediumFloe.GUIPanel);
                gridNavigation.SetControllable(2, i, players[i].playerColorButton, mediumFloe.GUIPanel);
            }
            // Column 3 of this row is left for Initialize, which fills it with the next button or
            // the ready check box depending on the mode.
            gridNavigation.SetControllable(0, (ushort)(players.Length + 2), backButton, backButtonFloe);

            // Position
            Position = Position; // Positions the children as well.
        }

        /// <summary>
        /// Loads the frame's content.
        /// </summary>
        /// <param name="contentManager">The content manager to use.</param>
        public override void LoadContent(ContentManager contentManager)
        {
            // Base method
            base.LoadContent(contentManager);

            // Load main resources
            standardFont = contentManager.Load<SpriteFont>("Fonts/Standard");
            mediumFloe.LoadContent(contentManager);

            // Load playable floes
            playableFloesRenderer.LoadContent(contentManager);

            // Load players
            foreach (Player player in players)
            {
                // The foreach copy of the struct is enough here, because only methods of the
                // referenced renderer are called.
                player.penguinsRenderer.LoadContent(contentManager);
            }

            // Load back and next buttons
            backButtonFloe.LoadContent(contentManager);
            nextButtonFloe.LoadContent(contentManager);
            backButton.LoadContent(contentManager);
            nextButton.LoadContent(contentManager);
            readyCheckBox.LoadContent(contentManager);

            // Load player info buttons
            foreach (Player player in players)
            {
                player.playerReadyCheckBox.LoadContent(contentManager);
                player.playerTypeButton.LoadContent(contentManager);
                player.playerNameEditField.LoadContent(contentManager);
                player.playerColorButton.LoadContent(contentManager);
            }
        }

        /// <summary>
        /// Initializes the frame.
        /// </summary>
        public override void Initialize()
        {
            // Base method
            base.Initialize();

            // Initialize and rearrange players
            game.playerManager.Reset();
            // Reset and RearrangePlayers must run before the UpdatePlayers call that follows,
            // since that call rebuilds every slot from ActivePlayers.
            game.playerManager.RearrangePlayers();

            // Update players' GUI elements
            UpdatePlayers();

            // Uncheck "ready" check box
            readyCheckBox.boxChecked = false;

            // Setup navigation and button settings
            if (game.IsMultiplayerActive)
            {
                nextButton.IsVisible = false;
                readyCheckBox.IsVisible = true;
                // The cell is reassigned on every Initialize, so the grid targets whichever
                // control is visible in the current mode.
                gridNavigation.SetControllable(3, (ushort)(players.Length + 2), readyCheckBox, nextButtonFloe);
            }
            else
            {
                nextButton.IsVisible = true;
                readyCheckBox.IsVisible = false;
                gridNavigation.SetControllable(3, (ushort)(players.Length + 2), nextButton, nextButtonFloe);
            }
            // Focus starts on cell (3, 6), the next button or the ready check box.
            gridNavigation.HoveredPosition = new Point(3, players.Length + 2);
        }

        /// <summary>
        /// Allows the frame to update itself.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // Base method
            base.Update(gameTime);

            // Update grid navigation
            gridNavigation.Update(gameTime);

            // Update main resources
            mediumFloe.Update(gameTime);

            // Update playable floes
            playableFloesRenderer.Update(gameTime);

            // Update players
            foreach (Player player in players)
            {
                player.penguinsRenderer.Update(gameTime);
            }

            // Update back and next buttons
            backButtonFloe.Update(gameTime);
            nextButtonFloe.Update(gameTime);

            // Update players' avatars
            for (ushort i = 0; i < players.Length; i++)
            {
                // An avatar is created lazily once a slot gains a player. It is loaded through
                // game.Content rather than the frame's content manager.
                if (players[i].avatar == null && game.playerManager.ActivePlayers[i] != null)
                {
                    players[i].avatar = new PEAvatar(game, game.playerManager.ActivePlayers[i]);
                    // Each slot's avatar gets a different extra turn of 45° / (2 + i): 22.5° for
                    // slot 0, then 15° and 11.25°, and 9° for slot 3.
                    players[i].avatar.Rotation += Vector3.Up * MathHelper.ToRadians(45) / (2 + i);
                    players[i].avatar.LoadContent(game.Content);
                }
                // Comparing with Owner catches both an emptied slot and a replaced player. The
                // avatar is disposed now, and because the creation check ran first, the new
                // player's avatar appears on the next Update.
                if (players[i].avatar != null && game.playerManager.ActivePlayers[i] != players[i].avatar.Owner)
                {
                    players[i].avatar.Dispose();
                    players[i].avatar = null;
                }
                if (players[i].avatar != null)
                {
                    // Avatars sit 75 units apart along X, starting at X − 129 for slot 0, and 75
                    // units behind the medium floe in Z.
                    players[i].avatar.Position = mediumFloe.Position + new Vector3(-129 + i * 75, 0, -75);
                    players[i].avatar.Update(gameTime);
                }
            }

            // Update back button
            backButton.Update(gameTime,
                gridNavigation.HoveredControllable == backButton || game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed || game.guiManager.PreviousUIButtonStates.cancel == ButtonState.Pressed,
                game.guiManager.CurrentUIButtonStates.select == ButtonState.Pressed || game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed ? ButtonState.Pressed : ButtonState.Released);
            // Dimmed marks back as blocked: while the network is busy, or once an online session is
            // full and everyone is ready. This is the same condition that gates the back action
            // below.
            backButtonFloe.Highlight = !backButton.IsHovered ? PEModel.HighlightType.Off :
                (!game.network.IsBusy && (!game.IsMultiplayerActive || game.network.Session == null || !game.network.Session.IsEveryoneReady || game.network.Session.AllGamers.Count != game.network.Session.MaxGamers) ?
                PEModel.HighlightType.Enlighted : PEModel.HighlightType.Dimmed);

            // Update next button
            nextButton.Update(gameTime, gridNavigation.HoveredControllable == nextButton, game.guiManager.CurrentUIButtonStates.select);
            // backButton above treats a current or previous cancel press as hover and a cancel
            // press as a press, so cancel works as back. The next button and the ready check box,
            // by contrast, respond to select only while the grid hovers them.
            readyCheckBox.Update(gameTime, gridNavigation.HoveredControllable == readyCheckBox, game.guiManager.CurrentUIButtonStates.select);
            // Dimmed on the right-hand floe means pressing does nothing useful: the network is busy,
            // ReadyToPlay fails, or the full session is already all ready.
            nextButtonFloe.Highlight = (!game.IsMultiplayerActive && nextButton.IsHovered) || (game.IsMultiplayerActive && readyCheckBox.IsHovered) ?
                (game.network.IsBusy || !ReadyToPlay() || (game.IsMultiplayerActive && game.network.Session != null && game.network.Session.IsEveryoneReady && game.network.Session.AllGamers.Count == game.network.Session.MaxGamers) ? PEModel.HighlightType.Dimmed : PEModel.HighlightType.Enlighted) : PEModel.HighlightType.Off;

            // Update player GUI elements
            for (ushort i = 0; i < players.Length; i++)
            {
                // These boxes are never reported as hovered. UpdatePlayers writes their boxChecked
                // from the gamers' IsReady flags.
                players[i].playerReadyCheckBox.Update(gameTime, false, game.guiManager.CurrentUIButtonStates.select);
                players[i].playerTypeButton.Update(gameTime, gridNavigation.HoveredControllable == players[i].playerTypeButton, game.guiManager.CurrentUIButtonStates.select);
                // The field receives the owning player's controller, falling back to
                // PlayerIndex.One for an empty slot or a player without an index. Select is passed
                // on only when the slot's player has no controller or is the last acting one. For
                // example, if PlayerIndex.Three presses select while slot 1 belongs to
                // PlayerIndex.Two, that field sees Released.
                players[i].playerNameEditField.Update(gameTime, game.playerManager.ActivePlayers[i] != null && game.playerManager.ActivePlayers[i].PlayerIndex.HasValue ? game.playerManager.ActivePlayers[i].PlayerIndex.Value : PlayerIndex.One,
                    gridNavigation.HoveredControllable == players[i].playerNameEditField,
                    game.playerManager.ActivePlayers[i] != null && (!game.playerManager.ActivePlayers[i].PlayerIndex.HasValue || game.playerManager.ActivePlayers[i].PlayerIndex.Value == game.guiManager.LastActingPlayerIndex) ? game.guiManager.CurrentUIButtonStates.select : ButtonState.Released);
                players[i].playerColorButton.Update(gameTime, gridNavigation.HoveredControllable == players[i].playerColorButton, game.guiManager.CurrentUIButtonStates.select);
            }

            // Adjust user names
            for (ushort i = 0; i < players.Length; i++)
            {
                // Exact type test, so subclasses of PELocalPlayer are excluded. A plain local
                // player's name is copied from the field on every Update, so edits take effect at
                // once.
                if (game.playerManager.ActivePlayers[i] != null && game.playerManager.ActivePlayers[i].GetType() == typeof(PELocalPlayer))
                {
                    game.playerManager.ActivePlayers[i].Name = players[i].playerNameEditField.Text;
                }
            }

            // Check unused controllers for a press on START
            foreach (PEPlayer player in game.playerManager.LocalPlayers)
            {
                // A join is detected on release: START was pressed in the previous state and is
                // released in the current one, for each controller that has a local player.
                if (player != null && player.PlayerIndex.HasValue && game.guiManager.PreviousGamePadStates[(int)player.PlayerIndex].Buttons.Start == ButtonState.Pressed)
                {
                    if (game.guiManager.CurrentGamePadStates[(int)player.PlayerIndex.Value].Buttons.Start == ButtonState.Released)
                    {
                        // Online, only signed-in players may join.
                        if (!game.IsMultiplayerActive || player is PESignedInPlayer)
                        {
                            // Takes the first usable slot in order. A slot is usable when it is
                            // empty or holds a player that is neither local nor a network player
                            // with a live gamer: an AI, or a network player whose gamer is null,
                            // disposed or has left. For slots [local, AI, empty, empty] this picks
                            // slot 1.
                            for (ushort index = 0; index < game.playerManager.ActivePlayers.Length; index++)
                            {
                                if (game.playerManager.ActivePlayers[index] == null || (game.playerManager.ActivePlayers[index] != null
                                    && !(game.playerManager.ActivePlayers[index] is PELocalPlayer)
                                    && (!(game.playerManager.ActivePlayers[index] is PENetworkPlayer)
                                        || (game.playerManager.ActivePlayers[index] as PENetworkPlayer).NetworkGamer == null
                                        || (game.playerManager.ActivePlayers[index] as PENetworkPlayer).NetworkGamer.IsDisposed
                                        || (game.playerManager.ActivePlayers[index] as PENetworkPlayer).NetworkGamer.HasLeftSession)))
                                {
                                    // && binds tighter than ||, so the session test reads (host
                                    // and fewer than 4 gamers) or (fewer gamers than MaxGamers).
                                    // The joining player must also be signed in to Live with
                                    // online sessions allowed. If this test fails, the search
                                    // moves on to the next slot.
                                    if (!game.IsMultiplayerActive || (game.network.Session != null &&
                                        (game.network.Session.IsHost && game.network.Session.AllGamers.Count < 4 || game.network.Session.AllGamers.Count < game.network.Session.MaxGamers)
                                        && player is PESignedInPlayer
                                        && (player as PESignedInPlayer).SignedInGamer.IsSignedInToLive && (player as PESignedInPlayer).SignedInGamer.Privileges.AllowOnlineSessions))
                                    {
                                        // Network registration follows only when ReplacePlayer
                                        // reports success and the slot now holds a signed-in
                                        // player.
                                        if (game.playerManager.ReplacePlayer(index, player))
                                        {
                                            if (game.network.Session != null && game.playerManager.ActivePlayers[index] != null && game.playerManager.ActivePlayers[index] is PESignedInPlayer)
                                            {
                                                // A host whose session is full grows MaxGamers by
                                                // one, up to 4, so that the add below can succeed.
                                                // For example, MaxGamers 2 with 2 gamers becomes 3,
                                                // and 2 < 3 lets AddLocalGamer run.
                                                if (game.network.Session.IsHost && game.network.Session.AllGamers.Count >= game.network.Session.MaxGamers && game.network.Session.MaxGamers < 4)
                                                {
                                                    game.network.Session.MaxGamers++;
                                                }
                                                if (game.network.Session.AllGamers.Count < game.network.Session.MaxGamers)
                                                {
                                                    game.network.Session.AddLocalGamer((game.playerManager.ActivePlayers[index] as PESignedInPlayer).SignedInGamer);
                                                }
                                            }
                                        }
                                        // Refreshes and stops after the first slot that passes the
                                        // session test, whether or not ReplacePlayer succeeded, so
                                        // one START release claims at most one slot.
                                        UpdatePlayers();
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Verify
            if (game.IsMultiplayerActive)
            {
                // When the session's MaxGamers differs from the number of active players, for
                // example 3 against 2, the slots are rearranged and redrawn.
                if (game.network.Session != null && game.network.Session.MaxGamers != game.playerManager.ActivePlayerCount)
                {
                    game.playerManager.RearrangePlayers();
                    UpdatePlayers();
                }
                // Any mismatch between a slot's ready box and its gamer's IsReady triggers a
                // refresh. One refresh covers all slots, hence the break.
                for (ushort i = 0; i < players.Length; i++)
                {
                    if (game.playerManager.ActivePlayers[i] != null)
                    {
                        if (game.playerManager.ActivePlayers[i] is PESignedInPlayer && (game.playerManager.ActivePlayers[i] as PESignedInPlayer).LocalNetworkGamer != null
                            && (game.playerManager.ActivePlayers[i] as PESignedInPlayer).LocalNetworkGamer.IsReady != players[i].playerReadyCheckBox.boxChecked
                            || game.playerManager.ActivePlayers[i] is PENetworkPlayer && (game.playerManager.ActivePlayers[i] as PENetworkPlayer).NetworkGamer != null
                            && (game.playerManager.ActivePlayers[i] as PENetworkPlayer).NetworkGamer.IsReady != players[i].playerReadyCheckBox.boxChecked)
                        {
                            UpdatePlayers();
                            break;
                        }
                    }
                }
            }

            // Select button
            if (backButton.IsPressedAndReleased && !game.network.IsBusy && (!game.IsMultiplayerActive || game.network.Session == null || (!game.network.Session.IsEveryoneReady || game.network.Session.AllGamers.Count != game.network.Session.MaxGamers)))
            {
                // Back proceeds only while the network is idle and, online, not while the session
                // is full with everyone ready. Online, a host returns to FieldSetup and a client
                // to Multiplayer, and the network is disposed afterwards; offline, back goes to
                // the main menu.
                game.soundSystem.Play("Button");
                if (game.IsMultiplayerActive)
                {
                    // Redirect depending on whether the user wants to host or join
                    if (game.network.Session != null && game.network.Session.IsHost)
                    {
                        game.guiManager.CurrentFrame = PEGUIManager.Frame.FieldSetup;
                    }
                    else
                    {
                        game.guiManager.CurrentFrame = PEGUIManager.Frame.Multiplayer;
                    }

                    // End session
                    game.network.Dispose();
                }
                else
                {
                    // Return to main menu
                    game.guiManager.CurrentFrame = PEGUIManager.Frame.MainMenu;
                }
            }
            // Both controls lead to the same handling, since only one of them is visible in a
            // given mode.
            if (readyCheckBox.IsPressedAndReleased || nextButton.IsPressedAndReleased)
            {
                if (ReadyToPlay())
                {
                    if (game.IsMultiplayerActive)
                    {
                        if (!game.network.IsBusy && (game.network.Session == null || (!game.network.Session.IsEveryoneReady || game.network.Session.AllGamers.Count != game.network.Session.MaxGamers)))
                        {
                            game.soundSystem.Play("Button");
                            // Online, the press toggles the shared local ready flag, but only
                            // while the network is idle and the session is not both full and all
                            // ready.
                            game.network.IsLocalPlayersReady = !game.network.IsLocalPlayersReady;
                        }
                    }
                    else
                    {
                        game.soundSystem.Play("Button");
                        // Offline, players are initialized before the switch to FieldSetup.
                        game.playerManager.InitializePlayers();
                        game.guiManager.CurrentFrame = PEGUIManager.Frame.FieldSetup;
                    }
                }
                else if ((game.IsMultiplayerActive || (game.playerManager.ActivePlayers[0] != null && game.playerManager.ActivePlayers[0] is PELocalPlayer)))
                {
                    // Online, the toast is shown for any failed check. Offline, it is shown only
                    // when slot 0 holds a local player, so an offline failure caused by slot 0
                    // lacking a local player shows no toast.
                    game.guiManager.ShowToast(game.rm.GetString("Toast_PlayerColorsNotDifferent"));
                }
                if (game.IsMultiplayerActive)
                {
                    // Whatever the check box's own update did, it ends up showing
                    // IsLocalPlayersReady, so a refused press leaves it matching the network flag.
                    readyCheckBox.boxChecked = game.network.IsLocalPlayersReady;
                }
            }
            for (ushort i = 0; i < players.Length; i++)
            {
                // Player type and difficulty
                if (players[i].playerTypeButton.IsPressedAndReleased && !game.network.IsBusy
                    && (!game.IsMultiplayerActive || game.network.Session == null || (!game.network.Session.IsEveryoneReady || game.network.Session.AllGamers.Count != game.network.Session.MaxGamers)))
                {
                    // The player manager decides the new occupant of slot i. This edit uses the
                    // same network and session guard as the name and color edits below.
                    game.playerManager.ReplacePlayer(i);
                    UpdatePlayers();
                }
                if (players[i].playerNameEditField.IsPressedAndReleased && !game.network.IsBusy
                    && game.playerManager.ActivePlayers[i] != null
                    && (!game.IsMultiplayerActive || game.network.Session == null || (!game.network.Session.IsEveryoneReady || game.network.Session.AllGamers.Count != game.network.Session.MaxGamers)))
                {
                    // For an AI, a press steps the difficulty, and past Extra it wraps to SemiEasy
                    // rather than Easy. For other occupants the press only triggers a refresh.
                    if (game.playerManager.ActivePlayers[i] is PEAIPlayer)
                    {
                        (game.playerManager.ActivePlayers[i] as PEAIPlayer).Difficulty++;
                        if ((game.playerManager.ActivePlayers[i] as PEAIPlayer).Difficulty > PEAIPlayer.DifficultyType.Extra)
                        {
                            (game.playerManager.ActivePlayers[i] as PEAIPlayer).Difficulty = PEAIPlayer.DifficultyType.SemiEasy;
                        }
                    }
                    UpdatePlayers();
                }

                // Player color
                if (players[i].playerColorButton.IsPressedAndReleased && !game.network.IsBusy && game.playerManager.ActivePlayers[i] != null
                    && (!game.IsMultiplayerActive || game.network.Session == null || (!game.network.Session.IsEveryoneReady || game.network.Session.AllGamers.Count != game.network.Session.MaxGamers)))
                {
                    // Colors cycle Red → Green → Blue → Yellow → Red; any color outside those four
                    // restarts at Red.
                    Color newColor;
                    if (game.playerManager.ActivePlayers[i].Color == PEGame.PlayerColor_Red)
                    {
                        newColor = PEGame.PlayerColor_Green;
                    }
                    else if (game.playerManager.ActivePlayers[i].Color == PEGame.PlayerColor_Green)
                    {
                        newColor = PEGame.PlayerColor_Blue;
                    }
                    else if (game.playerManager.ActivePlayers[i].Color == PEGame.PlayerColor_Blue)
                    {
                        newColor = PEGame.PlayerColor_Yellow;
                    }
                    else
                    {
                        newColor = PEGame.PlayerColor_Red;
                    }

                    // Offline, the color is set directly. Online, only a signed-in player can
                    // change color: the change is requested through the network and that gamer's
                    // ready flag is cleared. For any other occupant, nothing changes apart from
                    // the refresh.
                    if (!game.IsMultiplayerActive)
                    {
                        game.playerManager.ActivePlayers[i].Color = newColor;
                    }
                    else if (game.playerManager.ActivePlayers[i] is PESignedInPlayer)
                    {
                        game.network.RequestColor(game.playerManager.ActivePlayers[i] as PESignedInPlayer, newColor);
                        if ((game.playerManager.ActivePlayers[i] as PESignedInPlayer).LocalNetworkGamer != null)
                        {
                            (game.playerManager.ActivePlayers[i] as PESignedInPlayer).LocalNetworkGamer.IsReady = false;
                            // Re-read because the gamer's ready flag was just cleared.
                            readyCheckBox.boxChecked = game.network.IsLocalPlayersReady;
                        }
                    }
                    UpdatePlayers();
                }
            }
        }

        /// <summary>
        /// Updates the frame's player models.
        /// </summary>
        public void UpdatePlayers()
        {
            // Penguins per occupied slot: 4 for up to two players, and 4 − (count − 2) above that.
            // So 3 players get 3 each and 4 players get 2 each.
            ushort usedPenguins = 4;
            for (ushort i = 0; i < players.Length; i++)
            {
                // Player models
                if (game.playerManager.ActivePlayers[i] == null)
                {
                    // Player does not exist
                    players[i].playerReadyCheckBox.IsVisible = false;
                    // && binds tighter than ||, so an empty slot's type button is hidden when it
                    // lies more than one place past the player count, or on a non-host client.
                    // With 2 active players, slot 3 is hidden (3 − 1 ≥ 2) while slot 2 shows None,
                    // offering one more slot to fill.
                    if (i >= 1 && i - 1 >= game.playerManager.ActivePlayerCount || (game.IsMultiplayerActive && game.network.Session != null && !game.network.Session.IsHost))
                    {
                        players[i].playerTypeButton.Text = "";
                        players[i].playerTypeButton.IsVisible = false;
                    }
                    else
                    {
                        players[i].playerTypeButton.Text = game.rm.GetString("PlayerSetup_PlayerType_None");
                        players[i].playerTypeButton.IsVisible = true;
                    }
                    // An empty slot keeps its type button enabled, while its name and color
                    // controls are cleared, hidden and disabled.
                    players[i].playerTypeButton.IsEnabled = true;
                    players[i].playerNameEditField.Text = "";
                    players[i].playerNameEditField.IsVisible = false;
                    players[i].playerNameEditField.IsEnabled = false;
                    players[i].playerColorButton.Text = "";
                    players[i].playerColorButton.IsVisible = false;
                    players[i].playerColorButton.IsEnabled = false;
                }
                else
                {
                    // Player exists
                    if (game.IsMultiplayerActive)
                    {
                        // The ready box reflects IsReady from either the slot's local signed-in
                        // gamer or its remote network gamer.
                        if (game.playerManager.ActivePlayers[i] is PESignedInPlayer && (game.playerManager.ActivePlayers[i] as PESignedInPlayer).LocalNetworkGamer != null && (game.playerManager.ActivePlayers[i] as PESignedInPlayer).LocalNetworkGamer.IsReady
                            || game.playerManager.ActivePlayers[i] is PENetworkPlayer && (game.playerManager.ActivePlayers[i] as PENetworkPlayer).NetworkGamer != null && (game.playerManager.ActivePlayers[i] as PENetworkPlayer).NetworkGamer.IsReady)
                        {
                            players[i].playerReadyCheckBox.boxChecked = true;
                        }
                        else
                        {
                            players[i].playerReadyCheckBox.boxChecked = false;
                        }
                        players[i].playerReadyCheckBox.IsVisible = true;
                    }
                    else
                    {
                        players[i].playerReadyCheckBox.IsVisible = false;
                    }
                    if (game.playerManager.ActivePlayers[i] is PELocalPlayer)
                    {
                        players[i].playerTypeButton.Text = game.rm.GetString("PlayerSetup_PlayerType_Local");
                        players[i].playerTypeButton.IsVisible = true;
                    }
                    else if (game.playerManager.ActivePlayers[i] is PEAIPlayer)
                    {
                        players[i].playerTypeButton.Text = game.rm.GetString("PlayerSetup_PlayerType_AI");
                        players[i].playerTypeButton.IsVisible = true;
                    }
                    else if (game.playerManager.ActivePlayers[i] is PENetworkPlayer)
                    {
                        players[i].playerTypeButton.Text = game.rm.GetString("PlayerSetup_PlayerType_Network");
                        players[i].playerTypeButton.IsVisible = true;
                    }
                    else
                    {
                        // A literal, unlocalized label for an occupant that matches none of the
                        // three tested types.
                        players[i].playerTypeButton.Text = "Unknown";
                        players[i].playerTypeButton.IsVisible = true;
                    }
                    // The type button is disabled for slots 0 and 1, when the next slot is
                    // occupied, for local, signed-in and connected network players, and for every
                    // slot on a non-host client. Offline with [local, AI, AI, empty], only slot 2
                    // stays enabled, so only the last occupied AI from slot 2 onward can be
                    // swapped.
                    if ((game.IsMultiplayerActive && (game.network.Session != null && !game.network.Session.IsHost || i < 2 || i + 1 < players.Length && game.playerManager.ActivePlayers[i + 1] != null)) ||
                        i < 2 || (i + 1 < players.Length && game.playerManager.ActivePlayers[i + 1] != null) || game.playerManager.ActivePlayers[i] is PELocalPlayer || game.playerManager.ActivePlayers[i] is PESignedInPlayer || (game.playerManager.ActivePlayers[i] is PENetworkPlayer) && (game.playerManager.ActivePlayers[i] as PENetworkPlayer).NetworkGamer != null)
                    {
                        players[i].playerTypeButton.IsEnabled = false;
                    }
                    else
                    {
                        players[i].playerTypeButton.IsEnabled = true;
                    }
                    if (game.playerManager.ActivePlayers[i] is PEAIPlayer)
                    {
                        // Easy and SemiEasy share the Easy label; Extra, or any other value, shows
                        // Extreme.
                        switch ((game.playerManager.ActivePlayers[i] as PEAIPlayer).Difficulty)
                        {
                            case PEAIPlayer.DifficultyType.Easy:
                            case PEAIPlayer.DifficultyType.SemiEasy:
                                players[i].playerNameEditField.Text = game.rm.GetString("PlayerSetup_PlayerDifficulty_Easy");
                                break;
                            case PEAIPlayer.DifficultyType.Medium:
                                players[i].playerNameEditField.Text = game.rm.GetString("PlayerSetup_PlayerDifficulty_Medium");
                                break;
                            case PEAIPlayer.DifficultyType.Hard:
                                players[i].playerNameEditField.Text = game.rm.GetString("PlayerSetup_PlayerDifficulty_Hard");
                                break;
                            case PEAIPlayer.DifficultyType.Extra:
                            default:
                                players[i].playerNameEditField.Text = game.rm.GetString("PlayerSetup_PlayerDifficulty_Extreme");
                                break;
                        }
                        players[i].playerNameEditField.IsVisible = true;
                    }
                    else
                    {
                        // Other occupants show their own name, which for plain local players
                        // Update copies from this field.
                        players[i].playerNameEditField.Text = game.playerManager.ActivePlayers[i].Name;
                        players[i].playerNameEditField.IsVisible = true;
                    }
                    // Only an exact PELocalPlayer may type a name; every other occupant's name is
                    // read-only.
                    if (game.playerManager.ActivePlayers[i].GetType() == typeof(PELocalPlayer))
                    {
                        players[i].playerNameEditField.IsEditable = true;
                    }
                    else
                    {
                        players[i].playerNameEditField.IsEditable = false;
                    }
                    // On a non-host client every name field is disabled. Otherwise the field stays
                    // enabled for AI players, whose press cycles difficulty, and for exact local
                    // players.
                    if (game.IsMultiplayerActive && game.network.Session != null && !game.network.Session.IsHost)
                    {
                        players[i].playerNameEditField.IsEnabled = false;
                    }
                    else if ((game.playerManager.ActivePlayers[i] is PEAIPlayer) || (game.playerManager.ActivePlayers[i].GetType() == typeof(PELocalPlayer)))
                    {
                        players[i].playerNameEditField.IsEnabled = true;
                    }
                    else
                    {
                        players[i].playerNameEditField.IsEnabled = false;
                    }
                    players[i].playerColorButton.Text = game.rm.GetString("PlayerSetup_PlayerColor");
                    players[i].playerColorButton.TextColor = game.playerManager.ActivePlayers[i].Color;
                    players[i].playerColorButton.IsVisible = true;
                    // Online, only local players (PELocalPlayer or a subclass) get an enabled
                    // color button; offline, every occupied slot does.
                    if (game.IsMultiplayerActive)
                    {
                        if (game.playerManager.ActivePlayers[i] is PELocalPlayer)
                        {
                            players[i].playerColorButton.IsEnabled = true;
                        }
                        else
                        {
                            players[i].playerColorButton.IsEnabled = false;
                        }
                    }
                    else
                    {
                        players[i].playerColorButton.IsEnabled = true;
                    }
                }
            }

            // Hide penguins
            if (game.playerManager.ActivePlayerCount > 2)
            {
                // The ushort subtraction cannot go below zero, because this branch runs only when
                // the count is above 2.
                usedPenguins -= (ushort)(game.playerManager.ActivePlayerCount - 2);
            }
            for (ushort i = 0; i < players.Length; i++)
            {
                // Player penguins
                for (ushort j = 0; j < players[i].penguins.Length; j++)
                {
                    // Penguin j of an occupied slot takes the player's color and blends in while j
                    // < usedPenguins. The rest, and all penguins of empty slots, blend out.
                    if (game.playerManager.ActivePlayers[i] != null && j < usedPenguins)
                    {
                        players[i].penguins[j].Color = game.playerManager.ActivePlayers[i].Color;
                        players[i].penguins[j].BlendIn();
                    }
                    else
                    {
                        players[i].penguins[j].BlendOut();
                    }
                }
            }
        }

        /// <summary>
        /// Draws the frame.
        /// </summary>
        /// <param name="viewProjectionMatrix">The view-projection matrix.</param>
        /// <param name="cameraPosition">The camera position.</param>
        public override void Draw(PEModel.RenderType renderType, ref Matrix viewProjectionMatrix, ref Vector3 cameraPosition, float clipPlaneHeight)
        {
            // Base method
            base.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);

            // Draw main resources
            mediumFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);

            // Draw playable floes
            playableFloesRenderer.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);

            // Draw players
            foreach (Player player in players)
            {
                if (player.avatar != null)
                {
                    player.avatar.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
                }
                player.penguinsRenderer.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            }

            // Draw back and next buttons
            backButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
            nextButtonFloe.Draw(renderType, ref viewProjectionMatrix, ref cameraPosition, clipPlaneHeight);
        }

        /// <summary>
        /// Draws textures of the floes the frame uses.
        /// </summary>
        public override void DrawTextures()
        {
            // Retrieve positions and scale
            Point center = new Point(
                mediumFloe.GUIPanel.Size.X / 2,
                mediumFloe.GUIPanel.Size.Y / 2);

            // Medium floe
            Vector2 scale;
            // BeginDrawTexture returns the drawing scale. A zero scale ends the method at once, so
            // neither the panel contents nor the back and next floes are painted in that call.
            if ((scale = mediumFloe.GUIPanel.BeginDrawTexture()) == Vector2.Zero)
            {
                return;
            }

            // Caption text
            string text = game.rm.GetString("PlayerSetup");
            // The caption's width is measured unscaled, multiplied by 0.55 and halved to centre
            // it, then the whole position is multiplied by scale. For example, centre 200 and a
            // 200-wide string give x = 200 − 55 = 145 before scaling.
            game.guiManager.spriteBatch.DrawString(standardFont, text,
                new Vector2(center.X - standardFont.MeasureString(text).X * 0.55f / 2, center.Y - 150) * scale,
                PEGame.FontColor_Caption, 0.0f, Vector2.Zero, scale * 0.55f, SpriteEffects.None, 0.0f);

            // Player profile pictures
            for (ushort i = 0; i < game.playerManager.ActivePlayers.Length; i++)
            {
                // Gamer pictures are 40 × 40 and placed 75 apart, starting at centre − 132, at
                // centre − 90 vertically. Every coordinate is multiplied by the panel scale.
                if (game.playerManager.ActivePlayers[i] != null && game.playerManager.ActivePlayers[i].GamerPicture != null)
                {
                    game.guiManager.spriteBatch.Draw(game.playerManager.ActivePlayers[i].GamerPicture,
                        new Rectangle((int)((mediumFloe.GUIPanel.Size.X / 2 - 132 + i * 75) * scale.X), (int)((mediumFloe.GUIPanel.Size.Y / 2 - 90) * scale.Y), (int)(40 * scale.X), (int)(40 * scale.Y)),
                        Color.White);
                }
            }

            // Player GUI elements
            foreach (Player player in players)
            {
                player.playerReadyCheckBox.Draw(scale);
                player.playerTypeButton.Draw(scale);
                player.playerNameEditField.Draw(scale);
                player.playerColorButton.Draw(scale);
            }

            // End draw texture
            mediumFloe.GUIPanel.EndDrawTexture();

            // Back and next buttons
            backButtonFloe.GUIPanel.DrawTextureWithControllable(backButton);
            // Both controls are handed to the same floe; Initialize makes only one of them
            // visible.
            nextButtonFloe.GUIPanel.DrawTextureWithControllable(readyCheckBox);
            nextButtonFloe.GUIPanel.DrawTextureWithControllable(nextButton);
        }

        /// <summary>
        /// Blends the frame in.
        /// </summary>
        public override void BlendIn()
        {
            // Base method
            base.BlendIn();

            // Main resources
            mediumFloe.BlendIn();

            // Back and next buttons
            backButtonFloe.BlendIn();
            nextButtonFloe.BlendIn();

            // Players
            foreach (Player player in players)
            {
                // Playable floes and avatars blend in here, but penguins do not. The UpdatePlayers
                // call at the end blends in just the penguins each occupied slot needs.
                foreach (PEPlayableFloe floe in player.playableFloes)
                {
                    floe.BlendIn();
                }
                if (player.avatar != null)
                {
                    player.avatar.BlendIn();
                }
            }

            // Update players
            UpdatePlayers();
        }

        /// <summary>
        /// Blends the frame out.
        /// </summary>
        public override void BlendOut()
        {
            // Base method
            base.BlendOut();

            // Main resources
            mediumFloe.BlendOut();

            // Back and next buttons
            backButtonFloe.BlendOut();
            nextButtonFloe.BlendOut();

            // Players
            foreach (Player player in players)
            {
                foreach (PEPlayableFloe floe in player.playableFloes)
                {
                    floe.BlendOut();
                }
                // Unlike BlendIn, this blends out every penguin explicitly.
                foreach (PEPenguin penguin in player.penguins)
                {
                    penguin.BlendOut();
                }
                if (player.avatar != null)
                {
                    player.avatar.BlendOut();
                }
            }
        }

        /// <summary>
        /// Resets the blend time.
        /// </summary>
        public override void BlendReset()
        {
            // Shows the join hint only when the frame is blending in and has finished (blendStatus
            // 1.0); the base reset runs afterwards.
            if (blendIn && blendStatus == 1.0f)
            {
                // Show a toast to allow more controllers for joining if necessary
                ushort connectedControllersCount = 0;
                for (ushort i = 0; i < game.guiManager.CurrentGamePadStates.Length; i++)
                {
                    // LocalPlayers is indexed by controller. A pad counts when it is connected and
                    // has a local player, which online must be signed in.
                    if (game.guiManager.CurrentGamePadStates[i].IsConnected && game.playerManager.LocalPlayers[i] != null && (!game.IsMultiplayerActive || (game.playerManager.LocalPlayers[i] is PESignedInPlayer)))
                    {
                        connectedControllersCount++;
                    }
                }
                // Offline, the hint appears when more than one such pad exists. Online, it appears
                // when there are more such pads than local gamers in the session, for example 2
                // pads against 1 local gamer.
                if ((!game.IsMultiplayerActive && connectedControllersCount > 1) || (game.IsMultiplayerActive && game.network.Session != null && connectedControllersCount > game.network.Session.LocalGamers.Count))
                {
                    game.guiManager.ShowToast(game.rm.GetString("Toast_PressStartToJoin"));
                }
            }

            // Base method
            base.BlendReset();
        }

        /// <summary>
        /// Returns true if the player colors are different and other conditions are met.
        /// </summary>
        /// <returns>True if the conditions are met.</returns>
        private bool ReadyToPlay()
        {
            if (game.IsMultiplayerActive)
            {
                // Online distributed
                if (game.network.Session == null)
                {
                    return false;
                }
                // Online, each local gamer's tagged player is compared with every other active
                // player, and one shared color fails the check. Colors of remote players are not
                // compared with each other here.
                foreach (LocalNetworkGamer localGamer in game.network.Session.LocalGamers)
                {
                    if (localGamer.Tag != null)
                    {
                        for (ushort i = 0; i < players.Length; i++)
                        {
                            // The tagged player itself is skipped by reference, so only other
                            // slots can clash with it.
                            if (game.playerManager.ActivePlayers[i] != null && game.playerManager.ActivePlayers[i] != (PEPlayer)localGamer.Tag && game.playerManager.ActivePlayers[i].Color == (localGamer.Tag as PEPlayer).Color)
                            {
                                return false;
                            }
                        }
                    }
                }
                // Online, any exact PELocalPlayer among the active players fails the check.
                foreach (PEPlayer player in game.playerManager.ActivePlayers)
                {
                    if (player != null && player.GetType() == typeof(PELocalPlayer))
                    {
                        return false;
                    }
                }
            }
            else
            {
                // Local
                for (ushort i = 0; i < players.Length; i++)
                {
                    // Offline, each pair i < j is compared once, six pairs for four slots, and
                    // empty slots are skipped.
                    for (ushort j = (ushort)(i + 1); j < players.Length; j++)
                    {
                        if (game.playerManager.ActivePlayers[i] != null
                            && game.playerManager.ActivePlayers[j] != null
                            && game.playerManager.ActivePlayers[i].Color == game.playerManager.ActivePlayers[j].Color)
                        {
                            return false;
                        }
                    }
                }
                // Offline, slot 0 must also hold a local player (PELocalPlayer or a subclass).
                if (game.playerManager.ActivePlayers[0] == null || !(game.playerManager.ActivePlayers[0] is PELocalPlayer))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Position of the frame.
        /// </summary>
        public override Vector3 Position
        {
            get { return position; }
            set
            {
                // Moves the medium floe, every playable floe and both button floes relative to the
                // new position. GUI controls use panel coordinates and are not touched here.
                position = value;
                mediumFloe.Position = position + new Vector3(-140, 0, 0);
                for (ushort i = 0; i < players.Length; i++)
                {
                    for (ushort j = 0; j < players[i].playableFloes.Length; j++)
                    {
                        // Rows step 70 in Z from −75 and columns step 70 in X from 120, with even
                        // rows shifted by 35 to stagger them. Slot 0, floe 0 lands at (155, 0,
                        // −75) and slot 1, floe 0 at (120, 0, −5).
                        players[i].playableFloes[j].Position = position + Vector3.Backward * (-75 + i * 70) + Vector3.Right * (120 + j * 70 + (i % 2 == 0 ? 35 : 0));
                    }
                }
                backButtonFloe.Position = position + new Vector3(-200, 0, 300);
                nextButtonFloe.Position = position + new Vector3(200, 0, 300);
            }
        }

        /// <summary>
        /// True if the frame is visible.
        /// </summary>
        public override bool Visible { get { return mediumFloe.IsVisible; } }
    }
}
