using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Packeis;
using Xunit;

namespace Packeis.Tests
{
    /// <summary>
    /// Turn order of PEPlayerManager, driven through PELogic with local players on small boards
    /// (one fish per floe, walk animation off so moves end at once, no automatic clean-up).
    /// </summary>
    [Collection("Game")]
    public class PlayerManagerTests : IDisposable
    {
        private static TimeSpan time = TimeSpan.FromHours(1);
        private readonly GameFixture fixture;
        private readonly PEGame game;
        private readonly PESettings.Player[] savedPlayers;
        private readonly PESettings.General savedGeneral;

        public PlayerManagerTests(GameFixture fixture)
        {
            this.fixture = fixture;
            game = fixture.Game;
            savedPlayers = (PESettings.Player[])game.settings.players.Clone();
            savedGeneral = game.settings.general;
        }

        public void Dispose() => fixture.Run(() =>
        {
            WaitForAI();
            game.logic.State = PELogic.GameState.Menu;
            if (game.guiManager.CurrentFrame != PEGUIManager.Frame.MainMenu)
            {
                game.guiManager.CurrentFrame = PEGUIManager.Frame.MainMenu;
                game.camera.Sight = PECamera.CameraSight.MainMenu;
                game.floeField.IsVisible = false;
            }
            game.artificialIntelligence.Reset();
            game.playerManager.Reset();
            game.playerManager.RearrangePlayers();
            game.settings.players = savedPlayers;
            game.settings.general = savedGeneral;
        });

        [Fact]
        public void PlacingGoesRoundTheSeatsInSlotOrderThenPlayingStartsAtSlotZero() => fixture.Run(() =>
        {
            PEPlayer[] seats = Begin(3, 6, Rows(6, 0, 6));
            Assert.Equal(3, game.playerManager.PenguinsPerPlayer);

            // No placement set: the turn stays.
            Step();
            Assert.Same(seats[0], game.playerManager.TurningPlayer);

            for (int i = 0; i < 9; i++)
            {
                Assert.Same(seats[i % 3], game.playerManager.TurningPlayer);
                Assert.Equal(PELogic.GameState.PlacePenguins, game.logic.State);
                Place(new Point(i % 6, i / 6 * 2));
            }

            Assert.True(game.playerManager.IsAllPenguinsPlaced);
            Assert.Equal(PELogic.GameState.Playing, game.logic.State);
            Assert.Same(seats[0], game.playerManager.TurningPlayer);
        });

        [Fact]
        public void APlayerWhoCannotMoveIsSkipped() => fixture.Run(() =>
        {
            // Slot 1's penguins stand on the three floes of row 0, which have no neighbours.
            Point[] floes = Rows(6, 2, 6);
            Array.Resize(ref floes, floes.Length + 3);
            floes[floes.Length - 3] = new Point(0, 0);
            floes[floes.Length - 2] = new Point(2, 0);
            floes[floes.Length - 1] = new Point(4, 0);
            PEPlayer[] seats = Begin(3, 6, floes);
            foreach (Point p in new Point[] { new Point(0, 2), new Point(0, 0), new Point(0, 4), new Point(5, 3), new Point(2, 0), new Point(5, 5), new Point(3, 5), new Point(4, 0), new Point(1, 5) })
                Place(p);
            Assert.Same(seats[0], game.playerManager.TurningPlayer);
            Assert.False(seats[1].IsAbleToMakeATurn);

            PEPenguin penguin = Move(new Point(0, 2), new Point(3, 2));
            Assert.Same(penguin, game.playerManager.PlayedPenguin);
            Assert.Equal(3, game.playerManager.PlayedDistance);
            Assert.Same(seats[2], game.playerManager.TurningPlayer);

            Move(new Point(0, 4), new Point(1, 4));
            Assert.Equal(1, game.playerManager.PlayedDistance);
            Assert.Same(seats[0], game.playerManager.TurningPlayer);
        });

        [Fact]
        public void TheGameEndsOnceNobodyCanMove() => fixture.Run(() =>
        {
            // Rows 0 and 1 are full of penguins; only (0,1) of slot 1 can step on to (0,2).
            Point[] floes = Rows(4, 0, 2);
            Array.Resize(ref floes, floes.Length + 1);
            floes[floes.Length - 1] = new Point(0, 2);
            PEPlayer[] seats = Begin(2, 4, floes);
            for (int i = 0; i < 8; i++)
                Place(new Point(i / 2, i % 2));

            Assert.Equal(PELogic.GameState.Playing, game.logic.State);
            Assert.Same(seats[1], game.playerManager.TurningPlayer);

            Move(new Point(0, 1), new Point(0, 2));
            Assert.False(game.playerManager.IsActivePlayerLeft);
            Assert.Same(seats[1], game.playerManager.TurningPlayer);

            // The game ends as soon as the moved penguin has eaten and stands idle.
            for (int i = 0; i < 600 && game.logic.State != PELogic.GameState.Menu; i++)
            {
                GameTime gameTime = new GameTime(time += TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
                game.floeField.Update(gameTime);
                game.logic.Update(gameTime);
            }
            Assert.Equal(PELogic.GameState.Menu, game.logic.State);
            Assert.Equal(PEGUIManager.Frame.Score, game.guiManager.CurrentFrame);
        });

        [Fact]
        public void TheAIRebuiltOnceAllArePlacedHasNobodyStillPlacing() => fixture.Run(() =>
        {
            Begin(2, 4, Rows(4, 0, 4));
            for (int i = 0; i < 8; i++)
                Place(new Point(i % 4, i / 4));
            WaitForAI();

            // The states Initialize may reuse (the free ones and the root it frees) still hold
            // what earlier trees left there, here a placing state (3 + 4).
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo rootField = typeof(PEArtificialIntelligence).GetField("treePlacingAndPlayingRoot", flags);
            byte[,] states = (byte[,])typeof(PEArtificialIntelligence).GetField("gsPlayerStates", flags).GetValue(game.artificialIntelligence);
            List<int> free = (List<int>)typeof(PEArtificialIntelligence).GetField("recyclerGameState", flags).GetValue(game.artificialIntelligence);
            lock (free)
                foreach (int state in free.Append((int)rootField.GetValue(game.artificialIntelligence)))
                    states[state, 0] = states[state, 1] = 7;
            game.artificialIntelligence.Initialize();

            int root = (int)rootField.GetValue(game.artificialIntelligence);
            Assert.InRange(states[root, 0], 0, 3);
            Assert.InRange(states[root, 1], 0, 3);
        });

        /// <summary>
        /// Seats the keyboard player and playerCount - 1 further local players, builds a square
        /// board with the given floes and starts the placing phase.
        /// </summary>
        private PEPlayer[] Begin(int playerCount, ushort size, Point[] floes)
        {
            game.settings.general.walkAnimation = false;
            // The turns are set by hand here; the AI's clean-up would take over a player left alone.
            game.settings.general.automaticCleanUp = false;
            game.logic.State = PELogic.GameState.Menu;
            game.playerManager.Reset();
            game.playerManager.RearrangePlayers();
            for (ushort i = 3; i >= playerCount; i--)
                if (game.playerManager.ActivePlayers[i] is PEAIPlayer)
                    game.playerManager.ReplacePlayer(i);
            for (ushort i = 1; i < playerCount; i++)
                Assert.True(game.playerManager.ReplacePlayer(i, new PELocalPlayer(game, "Player " + i, (PlayerIndex)i)));

            sbyte[] fishCounts = new sbyte[size * size];
            foreach (Point floe in floes)
                fishCounts[floe.Y * size + floe.X] = 1;
            game.floeField.Initialize(size, size, fishCounts);
            game.floeField.LoadContent(game.Content);
            game.floeField.BlendIn();

            game.playerManager.InitializePlayers();
            // Board and penguins are new after this frame's updates; its draw would use the
            // renderers' old model counts.
            game.SuppressDraw();
            game.logic.State = PELogic.GameState.PlacePenguins;
            Assert.Equal(playerCount, game.playerManager.ActivePlayerCount);
            return (PEPlayer[])game.playerManager.ActivePlayers.Clone();
        }

        private void Place(Point position)
        {
            PEPlayer player = game.playerManager.TurningPlayer;
            Assert.True(player.SetPlacingTurn(game.floeField.GetFloe(position)));
            Step();
            Assert.Same(game.floeField.GetFloe(position), player.Penguins[player.PlacedPenguinCount - 1].StandingOnFloe);
        }

        private PEPenguin Move(Point from, Point to)
        {
            PEPenguin penguin = game.floeField.GetFloe(from).PenguinOnFloe;
            Assert.True(game.playerManager.TurningPlayer.SetPlayingTurn(penguin, game.floeField.GetFloe(to)));
            Step();
            Assert.Same(game.floeField.GetFloe(to), penguin.StandingOnFloe);
            return penguin;
        }

        /// <summary>
        /// One logic frame, past the second PELogic waits after a turn.
        /// </summary>
        private void Step()
        {
            WaitForAI();
            game.logic.Update(new GameTime(time += TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2)));
        }

        /// <summary>
        /// The AI prepares its next turn on a thread after each notification and must not be
        /// notified while it thinks (in the game the second's wait after a turn covers this).
        /// </summary>
        private void WaitForAI()
        {
            FieldInfo thread = typeof(PEArtificialIntelligence).GetField("thread", BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < 400 && thread.GetValue(game.artificialIntelligence) != null; i++)
                Thread.Sleep(50);
        }

        /// <summary>
        /// Every cell of rows first..last-1.
        /// </summary>
        private static Point[] Rows(int width, int first, int last)
        {
            Point[] cells = new Point[width * (last - first)];
            for (int i = 0; i < cells.Length; i++)
                cells[i] = new Point(i % width, first + i / width);
            return cells;
        }
    }
}
