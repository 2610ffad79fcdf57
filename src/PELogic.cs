namespace Packeis {
    #region Using Directives
    using System;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Input;
    #endregion

    /// <summary>
    /// The delegation class that represents the game logic of Pingvinas.
    /// Note: It is NOT an XNA component!
    /// </summary>
    public class PELogic : PEBase {

        #region Type Definitions
        /// <summary>
        /// This enum represents the several states of game logic in Pingvinas.
        /// </summary>
        public enum GameState {
            Menu,
            PlacePenguins,
            Playing
        }
        #endregion

        #region Member Variables
        private PEPlayableFloe selectedFloe;
        private PEPlayableFloe hoveredFloe;
        private GameState gameState;
        private bool isPaused;
        private bool isWaiting;
        private TimeSpan waitTimer = new TimeSpan();
        /// <summary>A list of all floes that a to-be-walking penguin will walk across.</summary>
        public List<PEPlayableFloe> walkPath;
        #endregion

        #region Constructor
        /// <summary>
        /// This constructor initializes common member variables.
        /// </summary>
        /// <param name="game">A reference to the running Pingvinas instance.</param>
        public PELogic(PEGame game) : base(game) {

            // Create lists
            walkPath = new List<PEPlayableFloe>();
        }
        #endregion

        #region Game Loop
        /// <summary>
        /// Updates the game logic.
        /// </summary>
        /// <param name="gameTime">A reference to a snapshot of the timing values of a running game.</param>
        public void Update(GameTime gameTime) {

            // Check whether actions are currently allowed according to our timing plan
            isWaiting = gameTime.TotalGameTime <= waitTimer;

            // While paused, the end-of-game check below is skipped as well, so a paused game can
            // never end on its own.
            if (isPaused)
                return;

            switch (gameState) {
                case GameState.Menu:
                    // Stays in the Menu state until the GUI shows the playing frame. This branch
                    // then fades in the field, applies the default view and starts the placing
                    // phase exactly once.
                    if (game.guiManager.CurrentFrame == PEGUIManager.Frame.Playing) {
                        game.floeField.BlendIn();
                        switch (game.settings.general.standardView) {
                            case PESettings.General.StandardView.Orthogonal:
                                game.camera.Sight = PECamera.CameraSight.Orthogonal;
                                break;
                            case PESettings.General.StandardView.Perspective:
                            default:
                                game.camera.Sight = PECamera.CameraSight.Overview;
                                break;
                        }
                        game.guiManager.ShowToast(game.rm.GetString("Toast_PlacePenguins"));
                        gameState = GameState.PlacePenguins;
                    }
                    break;
                case GameState.PlacePenguins:

                    // Let logic do its work if the game is not waiting
                    if (!isWaiting) {
                        // Input is handled before asking for the next turn, so a placement set by
                        // the local player in this frame is picked up by MakeNextPlacingTurn in
                        // the same frame.
                        HandleLocalUserInput((game.guiManager.GetFrame(PEGUIManager.Frame.Playing) as PEPlayingFrame).HoveredFloe);
                        // MakeNextPlacingTurn returns true only when a turn was actually
                        // completed. The hover highlight, camera and timer are then reset for the
                        // next player.
                        if (game.playerManager.MakeNextPlacingTurn()) {

                            // Remove highlight
                            if (hoveredFloe != null) {
                                hoveredFloe.Highlight = PEModel.HighlightType.Off;
                                hoveredFloe = null;
                            }

                            // Turn camera
                            switch (game.playerManager.TurningPlayer.FavoriteView) {
                                case PESettings.General.StandardView.Orthogonal:
                                    game.camera.Sight = PECamera.CameraSight.Orthogonal;
                                    break;
                                case PESettings.General.StandardView.Perspective:
                                default:
                                    game.camera.Sight = PECamera.CameraSight.Overview;
                                    break;
                            }

                            // Change the phase if all penguins are placed
                            if (game.playerManager.IsAllPenguinsPlaced) {
                                game.guiManager.ShowToast(game.rm.GetString("Toast_MovePenguins"));
                                gameState = GameState.Playing;
                            }

                            // Wait for a moment, so everybody can change the turning player
                            waitTimer = gameTime.TotalGameTime + new TimeSpan(0, 0, 0, 1);
                        }
                    }
                    break;
                case GameState.Playing:

                    // Let logic do its work if the game is not waiting
                    if (!isWaiting) {
                        HandleLocalUserInput((game.guiManager.GetFrame(PEGUIManager.Frame.Playing) as PEPlayingFrame).HoveredFloe);
                        if (game.playerManager.MakeNextPlayingTurn()) {

                            // Remove highlight
                            if (hoveredFloe != null) {
                                hoveredFloe.Highlight = PEModel.HighlightType.Off;
                                hoveredFloe = null;
                            }

                            // Let the cameras chase the penguin that just moved!
                            game.camera.ChasePenguin = game.playerManager.PlayedPenguin;
                            game.camera.SetRandomCamera(game.playerManager.PlayedDistance);

                            // Wait for a moment, so everybody can change the turning player as well
                            // and let the camera chase the penguin that just moved
                            waitTimer = gameTime.TotalGameTime + new TimeSpan(0, 0, 0, 1);
                        }

                        else if(game.camera.ChasePenguin != null) {
                            game.camera.ChasePenguin = null;
                            switch (game.playerManager.TurningPlayer.FavoriteView) {
                                case PESettings.General.StandardView.Orthogonal:
                                    game.camera.Sight = PECamera.CameraSight.Orthogonal;
                                    break;
                                case PESettings.General.StandardView.Perspective:
                                default:
                                    game.camera.Sight = PECamera.CameraSight.Overview;
                                    break;
                            }
                        }
                    }

                    else if (game.camera.ChasePenguin != null &&game.camera.ChasePenguin.IsWalking)
                        waitTimer = gameTime.TotalGameTime + new TimeSpan(0, 0, 0, 1);
                    break;
            }

            // Check whether the game is finished
            if (gameState != GameState.Menu) {
                // The game ends when fewer than two players remain active or no active player has
                // a move left. EndGame is deferred while the last played penguin is still moving,
                // so the cheer and sad animations start only after it has come to rest.
                if (game.playerManager.ActivePlayerCount < 2 || !game.playerManager.IsActivePlayerLeft) {
                    if (game.playerManager.PlayedPenguin == null || game.playerManager.PlayedPenguin.IsIdle)
                        EndGame();
                }
            }
        }

        /// <summary>
        /// Ends the current game.
        /// </summary>
        public void EndGame() {

            // Make sure game has not been ended already
            if (gameState == GameState.Menu)
                return;

            ushort maxEatenFishCount = 0;
            int localPlayerCount = 0;

            // End logic module
            gameState = GameState.Menu;

            // Determine the number of eaten fish that the winner has eaten as well as the number of local players
            maxEatenFishCount = 0;
            // The first pass only gathers the winning fish count and the number of human players.
            // Winners can only be decided after every player has been seen, which is why this loop
            // runs separately from the next one.
            foreach (PEPlayer player in game.playerManager.ActivePlayers) {
                if (player != null) {
                    if (player.EatenFishesCount > maxEatenFishCount)
                        maxEatenFishCount = player.EatenFishesCount;

                    if (!(player is PEAIPlayer))
                        localPlayerCount++;
                }
            }

            foreach (PEPlayer player in game.playerManager.ActivePlayers) {
                if (player != null) {

                    foreach (PEPenguin penguin in player.Penguins) {
                        penguin.Highlight = PEModel.HighlightType.Off;
                        // Every player tied on the highest fish count counts as a winner, so
                        // several players can cheer at once. With zero fish all round, everyone
                        // cheers.
                        if (player.EatenFishesCount == maxEatenFishCount)
                            penguin.DoCheer();
                        else
                            penguin.DoBeSad();
                    }

                    // Statistics are recorded only for local players. The last argument marks
                    // whether more than one non-AI player took part.
                    if (player != null && player is PELocalPlayer)
                        game.statistics.AddGame(player.Name, player.EatenFishesCount >= maxEatenFishCount, player.EatenFishesCount, player.VisitedFloesCount, player.Color, localPlayerCount > 1);
                }
            }

            // Save statistics
            game.statistics.Save();

            // Play game ended sound
            foreach (PEPlayer player in game.playerManager.ActivePlayers) {
                // Every local player who finished with the top count triggers the won sound; on a
                // shared screen with several local players, both the won and lost sounds can play.
                if (player != null && player is PELocalPlayer) {
                    if (player.EatenFishesCount == maxEatenFishCount)
                        game.soundSystem.Play("Game_Won");
                    else
                        game.soundSystem.Play("Game_Lost");
                }
            }

            // Unset mute
            game.soundSystem.IsMuted = false;

            // If hearable voice chat is disabled in settings, mute it
            game.network.IsVoiceChatMuted = !game.settings.network.voiceChat;

            // Show a message on the GUI
            game.floeField.BlendOut();
            game.guiManager.CurrentFrame = PEGUIManager.Frame.Score;

            // For multiplayer games, tell all other game instances that the game has ended
            if (game.IsMultiplayerActive  && game.network.Session != null && game.network.Session.IsHost)
                game.network.Session.EndGame();

            // Reset the artificial intelligence
            game.artificialIntelligence.Reset();
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Calculates the floes that a penguin walks across.
        /// </summary>
        /// <param name="sourceFloe">A reference to the top level floe the penguin starts at.</param>
        /// <param name="destinationFloe">A reference to the floe that the penguin walks to.</param>
        /// <returns>Returns whether a path on the given floe field could be calculated.</returns>
        private bool CalculateWalkPath(PEPlayableFloe sourceFloe, PEPlayableFloe destinationFloe) {
            // A null floe or a move onto the penguin's own floe has no path, so the method reports
            // failure without touching walkPath.
            if (sourceFloe == null || destinationFloe == null || sourceFloe == destinationFloe)
                return false;

            PEPlayableFloe currentFloe;
            PEPlayableFloe.Direction direction;

            // Check whether direction is straight
            direction = sourceFloe.GetDirectionTo(destinationFloe);
            // The first neighbour in this direction is the start of the scan; the source floe itself
            // is never part of the path.
            currentFloe = sourceFloe.NeighbourFloes[(int)direction];
            // The scan stops at the field edge, at any floe holding a penguin, at a sunken floe,
            // or on reaching the destination. A move is legal only if the destination is reached
            // before any of the other stop conditions.
            while (currentFloe != null && currentFloe.PenguinOnFloe == null && currentFloe != destinationFloe && !currentFloe.IsSunken) {
                currentFloe = currentFloe.NeighbourFloes[(int)direction];
            }

            // Check whether the path could be calculated
            if (currentFloe != null && currentFloe == destinationFloe) {
                // Rebuilding only after a successful scan means a failed attempt leaves the
                // previous walkPath untouched. The second walk cannot run off the field because
                // the first walk already reached the destination along the same direction.
                walkPath.Clear();
                currentFloe = sourceFloe.NeighbourFloes[(int)direction];
                // The path includes every intermediate floe and ends with the destination itself,
                // so for a destination three steps away walkPath holds three floes.
                walkPath.Add(currentFloe);
                while (currentFloe != destinationFloe) {
                    currentFloe = currentFloe.NeighbourFloes[(int)direction];
                    walkPath.Add(currentFloe);
                }
                return true;
            }
            else {
                return false;
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Handles the real-time logic for the local user input, such as selecting floes, highlighting, etc.
        /// </summary>
        /// <param name="pointedFloe">A reference to the floe that is pointed at.</param>
        private void HandleLocalUserInput(PEPlayableFloe pointedFloe) {
            bool isPointActionPerformed = false;

            // Only for local users
            if (game.playerManager.TurningPlayer == null || !(game.playerManager.TurningPlayer is PELocalPlayer) || game.playerManager.TurningPlayer.PlayerIndex == null || game.guiManager.HasFocus || !game.IsActive) {
                if (hoveredFloe != null) {
                    hoveredFloe.Highlight = PEModel.HighlightType.Off;
                    hoveredFloe = null;
                }
                return;
            }

            // Track whether the select button is released over the same floe
            if (pointedFloe != null && pointedFloe == hoveredFloe && game.guiManager.PreviousUIButtonStates.select == ButtonState.Pressed && game.guiManager.CurrentUIButtonStates.select == ButtonState.Released) {
                // Only the turning player's own controller can act; input from other local
                // controllers is discarded.
                if (game.guiManager.LastActingPlayerIndex == (PlayerIndex)game.playerManager.TurningPlayer.PlayerIndex)
                    isPointActionPerformed = true;
            }

            // Track whether the cancel button is pressed
            if (selectedFloe != null && game.guiManager.PreviousUIButtonStates.cancel == ButtonState.Released && game.guiManager.CurrentUIButtonStates.cancel == ButtonState.Pressed) {
                if (game.guiManager.LastActingPlayerIndex == (PlayerIndex)game.playerManager.TurningPlayer.PlayerIndex) {

                    // Remove path highlighting
                    foreach (PEPlayableFloe floe in walkPath) {
                        floe.Highlight = PEModel.HighlightType.Off;
                    }
                    walkPath.Clear();

                    // Undo selection
                    selectedFloe.Highlight = PEModel.HighlightType.Off;
                    selectedFloe = null;
                    hoveredFloe = null;
                }
            }

            // Do action on pointed floe
            switch (gameState) {
                case GameState.PlacePenguins:

                    // Mark the currently pointed floe
                    if (hoveredFloe != pointedFloe) {
                        if (hoveredFloe != null)
                            hoveredFloe.Highlight = PEModel.HighlightType.Off;
                        hoveredFloe = pointedFloe;
                        if (hoveredFloe != null) {
                            // A penguin can be placed only on an empty floe with fewer than two
                            // living fish. The same rule is checked again before the placement,
                            // because the hover marking runs only when the pointed floe changes.
                            if (hoveredFloe.PenguinOnFloe == null && hoveredFloe.LivingFishesCount < 2)
                                hoveredFloe.Highlight = PEModel.HighlightType.EnlightedGreen;
                            else
                                hoveredFloe.Highlight = PEModel.HighlightType.EnlightedRed;
                        }
                    }

                    // Place penguin
                    if (isPointActionPerformed && hoveredFloe != null && hoveredFloe.PenguinOnFloe == null && hoveredFloe.LivingFishesCount < 2) {
                        // In a network game the turn is only requested here, and the network side
                        // applies it. Offline, the turn is set directly on the player.
                        if (game.IsMultiplayerActive) { // multiplayer game
                            if (game.playerManager.TurningPlayer is PESignedInPlayer)
                                game.network.RequestPlacingTurn(game.playerManager.TurningPlayer as PESignedInPlayer, hoveredFloe);
                            else
                                throw new Exception("Local players that are not signed in can't play in network sessions yet!");
                        }
                        else { // singleplayer game
                            game.playerManager.TurningPlayer.SetPlacingTurn(hoveredFloe);
                        }
                        hoveredFloe.Highlight = PEModel.HighlightType.Off;
                        hoveredFloe = null;
                    }
                    break;
                case GameState.Playing:

                    // Allow players to change their "selected" penguin
                    if ((game.guiManager.PreviousUIButtonStates.previous == ButtonState.Released && game.guiManager.CurrentUIButtonStates.previous == ButtonState.Pressed) ||
                        (game.guiManager.PreviousUIButtonStates.next == ButtonState.Released && game.guiManager.CurrentUIButtonStates.next == ButtonState.Pressed)) {

                        // Cycling is blocked while the AI is still cleaning up for the turning
                        // player.
                        if (game.guiManager.LastActingPlayerIndex == (PlayerIndex)game.playerManager.TurningPlayer.PlayerIndex && !game.artificialIntelligence.IsCleaningUp((ushort)game.playerManager.GetPlayerIndex(game.playerManager.TurningPlayer))) {
                            if (selectedFloe == null) {
                                // The first cycle press selects the player's first penguin,
                                // without stepping through the list.
                                selectedFloe = game.playerManager.TurningPlayer.Penguins[0].StandingOnFloe;
                            }
                            else {
                                selectedFloe.Highlight = PEModel.HighlightType.Off;
                                ushort p;
                                // Cycling wraps at both ends over the placed penguins only. With
                                // three penguins, next on index 2 goes to index 0, and previous on
                                // index 0 goes to index 2.
                                for (p = 0; p < game.playerManager.TurningPlayer.PlacedPenguinCount; p++) {
                                    if (game.playerManager.TurningPlayer.Penguins[p].StandingOnFloe == selectedFloe) {
                                        if (game.guiManager.CurrentUIButtonStates.previous == ButtonState.Pressed) {
                                            if (p == 0)
                                                selectedFloe = game.playerManager.TurningPlayer.Penguins[game.playerManager.TurningPlayer.PlacedPenguinCount - 1].StandingOnFloe;
                                            else
                                                selectedFloe = game.playerManager.TurningPlayer.Penguins[p - 1].StandingOnFloe;
                                        }
                                        if (game.guiManager.CurrentUIButtonStates.next == ButtonState.Pressed) {
                                            if (p == game.playerManager.TurningPlayer.PlacedPenguinCount - 1)
                                                selectedFloe = game.playerManager.TurningPlayer.Penguins[0].StandingOnFloe;
                                            else
                                                selectedFloe = game.playerManager.TurningPlayer.Penguins[p + 1].StandingOnFloe;
                                        }
                                        break;
                                    }
                                }
                            }

                            if (selectedFloe != null) {
                                selectedFloe.Highlight = PEModel.HighlightType.Blink;
                                game.soundSystem.Play("Penguin_Selected", selectedFloe.PenguinOnFloe);
                                // Clearing the hover makes the block below treat the pointed floe
                                // as new, so the walk path is recalculated from the newly selected
                                // penguin.
                                hoveredFloe = null;
                            }
                        }
                    }

                    // Mark the currently pointed floe
                    if (hoveredFloe != pointedFloe) {
                        // The selected floe keeps its blink highlight when the pointer leaves it.
                        if (hoveredFloe != null && hoveredFloe != selectedFloe)
                            hoveredFloe.Highlight = PEModel.HighlightType.Off;
                        if (selectedFloe != null) {
                            foreach (PEPlayableFloe floe in walkPath) {
                                floe.Highlight = PEModel.HighlightType.Off;
                            }
                            walkPath.Clear();
                        }
                        hoveredFloe = pointedFloe;
                        if (hoveredFloe != null && !hoveredFloe.IsSunken) {
                            if (selectedFloe != null) {
                                if (hoveredFloe != selectedFloe) {
                                    // An occupied destination is rejected before the path search,
                                    // so the destination can never hold a penguin.
                                    if (hoveredFloe.PenguinOnFloe == null && CalculateWalkPath(selectedFloe, hoveredFloe)) {
                                        foreach (PEPlayableFloe floe in walkPath) {
                                            floe.Highlight = PEModel.HighlightType.Enlighted;
                                        }
                                        hoveredFloe.Highlight = PEModel.HighlightType.EnlightedGreen;
                                    }
                                    else {
                                        hoveredFloe.Highlight = PEModel.HighlightType.EnlightedRed;
                                    }
                                }
                            }
                            else {
                                if (hoveredFloe.PenguinOnFloe != null && hoveredFloe.PenguinOnFloe.Owner == game.playerManager.TurningPlayer)
                                    hoveredFloe.Highlight = PEModel.HighlightType.EnlightedGreen;
                                else
                                    hoveredFloe.Highlight = PEModel.HighlightType.EnlightedRed;
                            }
                        }
                    }

                    // Move selected penguin to pointed floe
                    if (isPointActionPerformed && hoveredFloe != null && !hoveredFloe.IsSunken) {
                        if (selectedFloe == null) {
                            if (hoveredFloe.PenguinOnFloe != null && hoveredFloe.PenguinOnFloe.Owner == game.playerManager.TurningPlayer) {
                                selectedFloe = hoveredFloe;
                                selectedFloe.Highlight = PEModel.HighlightType.Blink;
                                game.soundSystem.Play("Penguin_Selected", selectedFloe.PenguinOnFloe);
                            }
                        }
                        else {
                            if (selectedFloe == hoveredFloe) { // cancel selection
                                // Deselecting leaves the floe green, because the pointer is still
                                // on the player's own penguin.
                                selectedFloe.Highlight = PEModel.HighlightType.EnlightedGreen;
                                selectedFloe = null;
                            }
                            else if (selectedFloe.PenguinOnFloe != null && hoveredFloe.PenguinOnFloe == null && walkPath.Count > 0) {
                                foreach (PEPlayableFloe floe in walkPath) {
                                    floe.Highlight = PEModel.HighlightType.Off;
                                }
                                walkPath.Clear();
                                selectedFloe.Highlight = PEModel.HighlightType.Off;
                                if (game.IsMultiplayerActive) {
                                    if (game.playerManager.TurningPlayer is PESignedInPlayer)
                                        game.network.RequestPlayingTurn(game.playerManager.TurningPlayer as PESignedInPlayer, selectedFloe.PenguinOnFloe, hoveredFloe);
                                    else
                                        throw new Exception("Local players that are not signed in can't play in network sessions yet!");
                                }
                                else {
                                    game.playerManager.TurningPlayer.SetPlayingTurn(selectedFloe.PenguinOnFloe, hoveredFloe);
                                }
                                selectedFloe = null;
                                hoveredFloe = null;
                            }
                        }
                    }
                    break;
            }
        }
        #endregion

        #region Accessors
        /// <summary>
        /// Gets or sets the game state.
        /// </summary>
        public GameState State {
            get { return gameState; }
            set {
                gameState = value;
                // Returning to the menu always clears the pause flag, since IsPaused cannot be
                // changed while in the Menu state.
                if (gameState == GameState.Menu)
                    isPaused = false;
            }
        }

        /// <summary>
        /// Gets or sets whether the game is paused currently.
        /// </summary>
        public bool IsPaused {
            get { return isPaused; }
            set { if (gameState != GameState.Menu) isPaused = value; }
        }

        /// <summary>
        /// Gets whether the game is paused currently caused by the timing.
        /// </summary>
        public bool IsWaiting {
            get { return isWaiting; }
        }
        #endregion
    }
}
