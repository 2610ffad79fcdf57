/*
 * Drives the local game through its menus and board as a player would. It sets a frame's grid
 * cursor on a cell and holds a key in GameFixture.PressedKeys for a few frames, types into the
 * window's text input, and sets private fields through reflection where input cannot reach. Game
 * state is read and written inside fixture.Run, while fixture.WaitUntil polls conditions as frames
 * pass. Start builds a square board from a per-cell fish function and jumps to the playing frame;
 * WaitForTurn and Act then take one player's turns, and Toasts, Statistic and Get read results
 * back. The constructor snapshots settings and the keyboard player's name, and Dispose restores
 * them, clears held keys and returns to the main menu, so the next test in the collection starts
 * there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Packeis;
using Xunit;
using Frame = Packeis.PEGUIManager.Frame;

namespace Packeis.Tests
{
    /// <summary>
    /// The jobs player setup, field setup, playing and the score screen, driven through the
    /// frames with keys (the platform's key list that Keyboard.GetState reads), the frames'
    /// cursors and typed text, while real frames pass.
    /// </summary>
    [Collection("Game")]
    public class PlayJobsTests : IDisposable
    {
        /// <summary>
        /// Public as well as non-public, so the same flags reach private fields such as
        /// turningPlayer and pressedAndReleased and the window's OnTextInput.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
        private readonly GameFixture fixture;
        private readonly PEGame game;
        private readonly PESettings.Player[] savedPlayers;
        private readonly PESettings.General savedGeneral;
        private readonly bool savedInstructions;
        private readonly PEFloeField.FieldShape savedShape;
        private readonly string savedName;
        /// <summary>
        /// Toast texts gathered during waits, since a toast can be gone again by the time a test
        /// checks for it.
        /// </summary>
        private readonly List<string> seen = new List<string>();

        public PlayJobsTests(GameFixture fixture)
        {
            this.fixture = fixture;
            game = fixture.Game;
            // Clone makes a new array holding the same elements; Dispose assigns it back to
            // settings.players.
            savedPlayers = (PESettings.Player[])game.settings.players.Clone();
            savedGeneral = game.settings.general;
            savedInstructions = game.settings.instructions.show;
            savedShape = game.settings.field.shape;
            savedName = fixture.Run(() => game.playerManager.GetPlayer(PlayerIndex.One).Name);
        }

        public void Dispose() => fixture.Run(() =>
        {
            // Cleared first, so a key left held by a failed test is not read on the main menu.
            GameFixture.PressedKeys.Clear();
            game.logic.IsPaused = false;
            game.logic.State = PELogic.GameState.Menu;
            // Frame, camera and board are only reset when a test did not end on the main menu.
            if (game.guiManager.CurrentFrame != Frame.MainMenu)
            {
                game.guiManager.CurrentFrame = Frame.MainMenu;
                game.camera.Sight = PECamera.CameraSight.MainMenu;
                game.floeField.IsVisible = false;
            }
            game.artificialIntelligence.Reset();
            game.settings.players = savedPlayers;
            game.settings.general = savedGeneral;
            game.settings.instructions.show = savedInstructions;
            game.settings.field.shape = savedShape;
            game.playerManager.GetPlayer(PlayerIndex.One).Name = savedName;
            // Seats 1 to 3 are emptied before RearrangePlayers, so the AI seat or second local
            // player a test added does not carry over.
            game.playerManager.Reset();
            for (ushort i = 1; i < 4; i++)
                game.playerManager.ActivePlayers[i] = null;
            game.playerManager.RearrangePlayers();
            // Keys and clicks count for the turning player: give them back to the keyboard's one.
            typeof(PEPlayerManager).GetField("turningPlayer", Flags).SetValue(game.playerManager, game.playerManager.GetPlayer(PlayerIndex.One));
        });

        [Fact]
        public void SeatsNameAndColoursThenAShapeStartTheGameWhichThePauseMenuQuits()
        {
            // Fails at once, with a readable message, when the window lacks focus, before any key
            // is held.
            Assert.True(fixture.Run(() => game.IsActive), "the game window has no focus");
            fixture.Run(() => game.settings.instructions.show = false);
            Press(Frame.MainMenu, 0, 0, Keys.Enter);
            fixture.WaitUntil(() => game.guiManager.CurrentFrame == Frame.PlayerSetup, 30);
            // Clone keeps the seat objects of this moment, whose names and colours later asserts
            // read.
            PEPlayer[] seats = fixture.Run(() => (PEPlayer[])game.playerManager.ActivePlayers.Clone());
            Assert.IsType<PELocalPlayer>(seats[0]);
            Assert.IsType<PEAIPlayer>(seats[1]);
            Assert.Null(seats[2]);

            // Seat 2: None → AI, whose name field cycles the difficulty, then back to None.
            Press(Frame.PlayerSetup, 0, 2, Keys.Enter);
            // Cell (0,2) is seat 2's type cell, (1,2) its name field; from Medium one Enter gives
            // Hard and two more give SemiEasy, so the difficulty cycle wraps around.
            PEAIPlayer ai = Assert.IsType<PEAIPlayer>(fixture.Run(() => game.playerManager.ActivePlayers[2]));
            Assert.Equal(PEAIPlayer.DifficultyType.Medium, ai.Difficulty);
            Press(Frame.PlayerSetup, 1, 2, Keys.Enter);
            Assert.Equal(PEAIPlayer.DifficultyType.Hard, ai.Difficulty);
            // For an AI seat the name field shows the difficulty's resource string instead of a
            // name.
            Assert.Equal(game.rm.GetString("PlayerSetup_PlayerDifficulty_Hard"), fixture.Run(() => SlotControl(2, "playerNameEditField").Text));
            Press(Frame.PlayerSetup, 1, 2, Keys.Enter);
            Press(Frame.PlayerSetup, 1, 2, Keys.Enter);
            Assert.Equal(PEAIPlayer.DifficultyType.SemiEasy, ai.Difficulty);
            Press(Frame.PlayerSetup, 0, 2, Keys.Enter);
            Assert.Null(fixture.Run(() => game.playerManager.ActivePlayers[2]));

            // The name through the keyboard input box; an empty name is not taken.
            Type(0, new string('\b', 20) + "Tux\r");
            // Twenty backspaces empty any earlier name of up to twenty characters before Tux is
            // typed and accepted; the name lands frames later, hence the wait.
            fixture.WaitUntil(() => seats[0].Name == "Tux", 10);
            // Three backspaces erase exactly the three letters of Tux before Enter.
            Type(0, "\b\b\b\r");
            Assert.Equal("Tux", fixture.Run(() => seats[0].Name));

            // Two seats with one colour: Next shows a toast and stays.
            while (fixture.Run(() => seats[1].Color != seats[0].Color))
                Press(Frame.PlayerSetup, 2, 1, Keys.Enter);
            // Cell (3,6) is Next; the loop above pressed seat 1's colour cell (2,1) until its
            // colour matched seat 0's.
            Press(Frame.PlayerSetup, 3, 6, Keys.Enter);
            Assert.Equal(Frame.PlayerSetup, fixture.Run(() => game.guiManager.CurrentFrame));
            Assert.Contains(game.rm.GetString("Toast_PlayerColorsNotDifferent"), Toasts());
            // One more colour press moves seat 1 off the shared colour, so the second Next goes
            // through.
            Press(Frame.PlayerSetup, 2, 1, Keys.Enter);
            Press(Frame.PlayerSetup, 3, 6, Keys.Enter);
            fixture.WaitUntil(() => game.guiManager.CurrentFrame == Frame.FieldSetup, 10);
            // The accepted name is written to the settings when the setup is left.
            Assert.Equal("Tux", game.settings.players[0].name);

            // The shape starts from the settings; PageDown shows the next one in the preview.
            PEFloeField.FieldShape shape = fixture.Run(() => game.floeField.Shape);
            Assert.Equal(game.settings.field.shape, shape);
            // FloeCount counts the shape map's non-zero cells, which must equal the preview's
            // visible mini floes.
            Assert.Equal(FloeCount(shape), fixture.Run(() => MiniFloeCount()));
            Press(Frame.FieldSetup, 1, 1, Keys.PageDown);
            shape = fixture.Run(() => game.floeField.Shape);
            // The previewed shape differs from the saved one; only after Enter does the choice
            // land in the settings.
            Assert.NotEqual(game.settings.field.shape, shape);
            Assert.Equal(FloeCount(shape), fixture.Run(() => MiniFloeCount()));

            Press(Frame.FieldSetup, 1, 1, Keys.Enter);
            fixture.WaitUntil(() => game.logic.State == PELogic.GameState.PlacePenguins, 30);
            Assert.Equal(shape, game.settings.field.shape);
            // The built board has one floe per non-zero map cell.
            Assert.Equal(FloeCount(shape), fixture.Run(() => game.floeField.Array.Count(f => f != null)));
            Assert.Contains(game.rm.GetString("Toast_PlacePenguins"), Toasts());

            // The Menu button opens the question, Escape answers No, Yes quits.
            Pause();
            // The question has its own grid, so the cell is set on questionGridNavigation: (1,0)
            // for No here, (0,0) for Yes below.
            Press(Frame.Playing, 1, 0, Keys.Escape, "questionGridNavigation");
            Assert.False(fixture.Run(() => game.logic.IsPaused));
            Pause();
            Press(Frame.Playing, 0, 0, Keys.Enter, "questionGridNavigation");
            fixture.WaitUntil(() => game.guiManager.CurrentFrame == Frame.MainMenu, 10);
            Assert.Equal(PELogic.GameState.Menu, fixture.Run(() => game.logic.State));
            // Quitting through the question records the game as aborted under the seat's name.
            Assert.Equal(1, Statistic("Tux", "AbortedGames"));
        }

        [Fact]
        public void AGameAgainstTheAIEndsOnTheScoreScreenAndInTheStatistics()
        {
            // Three rows of four one-fish floes and three fish in the corner below.
            fixture.Run(() => game.settings.general.automaticCleanUp = false);
            // On the 4×4 board cells 0 to 11 get one fish, cells 12 to 14 none, and cell 15, the
            // corner fetched next at Point(3,3), three.
            PEPlayer[] seats = Start("Tom", 4, cell => cell == 15 ? 3 : cell < 12 ? 1 : 0);
            PEPlayer me = seats[0];
            Assert.IsType<PEAIPlayer>(seats[1]);
            PEPlayableFloe three = fixture.Run(() => game.floeField.GetFloe(new Point(3, 3)));
            // Get returns a boxed float, so Equals compares the value where == on object would
            // compare references; this waits for the ice bar's blend to finish.
            fixture.WaitUntil(() => Get(game.guiManager.GetFrame(Frame.Playing), "iceBarBlendStatus").Equals(1f), 30);

            // Placing on three fish is refused.
            WaitForTurn(me);
            Act(three);
            // A refused placement only lights the floe red; no penguin is placed.
            Assert.Equal(PEModel.HighlightType.EnlightedRed, three.Highlight);
            Assert.Equal(0, me.PlacedPenguinCount);

            bool mistake = false;
            // Each round is one placement or one move by the human; the loop ends when WaitForTurn
            // reports the game over.
            while (WaitForTurn(me))
            {
                // Fish count before the move, to check the gain below.
                ushort eaten = me.EatenFishesCount;
                if (fixture.Run(() => game.logic.State) == PELogic.GameState.PlacePenguins)
                {
                    PEPlayableFloe floe = fixture.Run(() => game.floeField.Array.First(f => f != null && f.PenguinOnFloe == null && f.LivingFishesCount == 1));
                    Act(floe);
                    // The newest penguin sits at index PlacedPenguinCount − 1.
                    Assert.Same(floe, me.Penguins[me.PlacedPenguinCount - 1].StandingOnFloe);
                }
                else
                {
                    PEPenguin penguin = fixture.Run(() => me.Penguins.First(p => Free(p.StandingOnFloe).Any()));
                    // A free neighbour lies one step along one of the six directions that Line
                    // walks.
                    PEPlayableFloe from = penguin.StandingOnFloe, to = fixture.Run(() => Free(from).First());
                    Act(from);
                    if (!mistake)
                    {
                        // A floe off the six straight lines (or else one with a penguin) is
                        // refused; the penguin stays selected.
                        PEPlayableFloe wrong = fixture.Run(() => game.floeField.Array.Where(f => f != null && f != from && !f.IsSunken)
                            .OrderBy(f => f.PenguinOnFloe == null && !Line(from, f) ? 0 : f.PenguinOnFloe != null ? 1 : 2).First());
                        // Ranks are 0 for an empty floe off every line, 1 for a floe holding a
                        // penguin, 2 otherwise; OrderBy is stable, so the first floe in array
                        // order with the lowest rank is taken, and the mistake is tried once per
                        // game.
                        Act(wrong);
                        Assert.Same(from, penguin.StandingOnFloe);
                        Assert.Equal(PEModel.HighlightType.Blink, from.Highlight);
                        mistake = true;
                    }
                    // Read before the move: these fish are what the move should add to the eaten
                    // count.
                    ushort fish = to.LivingFishesCount;
                    Act(to);
                    // The last move may end the game, so reaching the Menu state also ends the
                    // wait; 60 s covers the penguin's walk.
                    fixture.WaitUntil(() => penguin.StandingOnFloe == to && (penguin.IsIdle || game.logic.State == PELogic.GameState.Menu), 60);
                    // The floe left behind sinks.
                    Assert.True(from.IsSunken);
                    Assert.Equal(eaten + fish, me.EatenFishesCount);
                }
                // Two frames let the playing frame refresh its counts; index 0 is seat 0's.
                Frames(2);
                Assert.Equal(me.EatenFishesCount, fixture.Run(() => ((ushort[])Get(game.guiManager.GetFrame(Frame.Playing), "eatenFishesCounts"))[0]));
            }
            Assert.True(mistake);
            // The move toast may have expired before this check, so texts gathered in seen during
            // the waits count too.
            Assert.Contains(game.rm.GetString("Toast_MovePenguins"), Toasts().Concat(seen));

            // The score table: more fish first; the statistics count the game for the human.
            fixture.WaitUntil(() => game.guiManager.CurrentFrame == Frame.Score, 30);
            PEPlayer[] table = fixture.Run(() => (PEPlayer[])Get(game.guiManager.GetFrame(Frame.Score), "winnersList"));
            Assert.True(table[0].EatenFishesCount >= table[1].EatenFishesCount);
            // A tie counts as won here.
            bool won = me.EatenFishesCount >= seats[1].EatenFishesCount;
            Assert.Equal(won ? 1 : 0, Statistic("Tom", "WonGames"));
            Assert.Equal(won ? 0 : 1, Statistic("Tom", "LostGames"));
            Assert.Equal(me.EatenFishesCount, Statistic("Tom", "EatenFishes"));
            Assert.Equal(me.VisitedFloesCount, Statistic("Tom", "VisitedFloes"));
            Assert.Equal(1, Statistic("Tom", "PlayedAgainstAI"));
            // Enter on the score screen's cell (0,0) leaves it before Dispose runs.
            Press(Frame.Score, 0, 0, Keys.Enter);
        }

        [Fact]
        public void TwoLocalPlayersOnTheirOwnIslandsAreCleanedUpByTheAI()
        {
            // Two islands of one-fish floes: rows 0-1 and rows 3-4.
            PEPlayer[] seats = Start("Tom", 5, cell => cell / 5 == 2 ? 0 : 1, true);
            // On the 5×5 board cells 10 to 14, row 2, hold no fish, leaving ten one-fish floes
            // above and ten below; the second seat is a local player.
            fixture.WaitUntil(() => Get(game.guiManager.GetFrame(Frame.Playing), "iceBarBlendStatus").Equals(1f), 30);
            // Eight placements alternate seats by i % 2, and i / 2 is the index of the penguin
            // just placed, four per player; seat 0 takes rows 0–1, seat 1 rows 3–4.
            for (int i = 0; i < 8; i++)
            {
                PEPlayer player = seats[i % 2];
                WaitForTurn(player);
                PEPlayableFloe floe = fixture.Run(() => game.floeField.Array.First(f => f != null && f.PenguinOnFloe == null && (game.floeField.GetCoordinate(f).Y < 2) == (player == seats[0])));
                Act(floe);
                Assert.Same(floe, player.Penguins[i / 2].StandingOnFloe);
            }
            // With each player cut off on an island, the game reaches the score screen with no
            // further input; toasts are gathered on every poll since they may vanish during the
            // long wait.
            fixture.WaitUntil(() => { seen.AddRange(Toasts(false)); return game.guiManager.CurrentFrame == Frame.Score; }, 240);
            Assert.Contains(game.rm.GetString("Toast_ClearingUp"), seen);
            Press(Frame.Score, 0, 0, Keys.Enter);
        }

        [Fact]
        public void ThePlayingFrameRunsWhileNobodyHasTheTurnAndTheScoreScreenTakesASeatWithoutPenguins()
        {
            // Every cell gets one fish.
            PEPlayer[] seats = Start("Tom", 5, cell => 1);
            fixture.Run(() =>
            {
                // turningPlayer is nulled for one Update of the playing frame, which must pass
                // without a turning player; the GameTime has an hour of total time and 16 ms
                // elapsed.
                FieldInfo turning = typeof(PEPlayerManager).GetField("turningPlayer", Flags);
                turning.SetValue(game.playerManager, null);
                try
                {
                    game.guiManager.GetFrame(Frame.Playing).Update(new GameTime(TimeSpan.FromHours(1), TimeSpan.FromMilliseconds(16)));
                }
                finally
                {
                    // The finally block hands the turn back to seat 0 even when Update throws.
                    turning.SetValue(game.playerManager, seats[0]);
                }
            });

            // A seat taken after the penguins were handed out has none.
            fixture.Run(() =>
            {
                // Filled after InitializePlayers, so this seat has no penguins when the score
                // screen shows.
                game.playerManager.ActivePlayers[1] = new PELocalPlayer(game, "Two", PlayerIndex.Two);
                game.guiManager.CurrentFrame = Frame.Score;
            });
            Press(Frame.Score, 0, 0, Keys.Enter);
            fixture.WaitUntil(() => game.guiManager.CurrentFrame == Frame.MainMenu, 30);
        }

        /// <summary>
        /// Seats the keyboard player, builds a square board with the given
        /// fish and goes to the playing frame as the field setup's Play does.
        /// </summary>
        private PEPlayer[] Start(string name, ushort size, Func<int, int> fish, bool twoLocal = false)
        {
            // Waits up to 60 s for the AI's memory allocation before board and players are
            // rebuilt.
            fixture.WaitUntil(() => game.artificialIntelligence.IsMemoryAllocationDone, 60);
            return fixture.Run(() =>
            {
                // Reset and RearrangePlayers give the standard seats; the second local player is
                // put in before InitializePlayers, so it gets penguins too.
                game.playerManager.Reset();
                game.playerManager.RearrangePlayers();
                game.playerManager.GetPlayer(PlayerIndex.One).Name = name;
                if (twoLocal)
                    game.playerManager.ActivePlayers[1] = new PELocalPlayer(game, "Two", PlayerIndex.Two);
                game.playerManager.InitializePlayers();
                // fish is called with each cell index from 0 to size² − 1, so 16 calls for size 4.
                sbyte[] counts = new sbyte[size * size];
                for (int i = 0; i < counts.Length; i++)
                    counts[i] = (sbyte)fish(i);
                game.floeField.Initialize(size, size, counts);
                game.floeField.LoadContent(game.Content);
                // Board and penguins are new after this frame's updates; its draw would use the
                // renderers' old model counts.
                game.SuppressDraw();
                game.guiManager.CurrentFrame = Frame.Playing;
                return (PEPlayer[])game.playerManager.ActivePlayers.Clone();
            });
        }

        /// <summary>
        /// Waits until the player may act on the board; false once the game is over.
        /// </summary>
        private bool WaitForTurn(PEPlayer player)
        {
            PEFrame playing = game.guiManager.GetFrame(Frame.Playing);
            // Ready means the player has the turn, the logic is not waiting, the frame blends
            // neither in nor out and no penguin is still moving; the Menu state ends the wait as
            // game over.
            fixture.WaitUntil(() =>
            {
                seen.AddRange(Toasts(false));
                return game.logic.State == PELogic.GameState.Menu || game.playerManager.TurningPlayer == player && !game.logic.IsWaiting
                    && !(bool)Get(playing, "blendIn") && !(bool)Get(playing, "blendOut") && (game.playerManager.PlayedPenguin == null || game.playerManager.PlayedPenguin.IsIdle);
            }, 120);
            // False once the game is back in the Menu state.
            return fixture.Run(() => game.logic.State != PELogic.GameState.Menu);
        }

        /// <summary>
        /// Points the board's cursor at a floe and selects it with Enter.
        /// </summary>
        private void Act(PEPlayableFloe floe)
        {
            // The hovered floe is set directly instead of walking the cursor there with keys.
            fixture.Run(() => ((PEGridNavigation)Get(game.guiManager.GetFrame(Frame.Playing), "fieldGridNavigation")).HoveredIntersectable = floe);
            Hold(Keys.Enter);
        }

        private static IEnumerable<PEPlayableFloe> Free(PEPlayableFloe floe)
        {
            // Null neighbour entries are skipped, as are sunken and occupied floes.
            return floe.NeighbourFloes.Where(f => f != null && !f.IsSunken && f.PenguinOnFloe == null);
        }

        private static bool Line(PEPlayableFloe from, PEPlayableFloe to)
        {
            // Follows each of the six directions through NeighbourFloes[d] until a null entry;
            // sunken or occupied floes on the way do not stop it, so this only tells whether both
            // floes share a straight line.
            for (int d = 0; d < 6; d++)
                for (PEPlayableFloe f = from.NeighbourFloes[d]; f != null; f = f.NeighbourFloes[d])
                    if (f == to)
                        return true;
            return false;
        }

        /// <summary>
        /// Puts a frame's cursor on a cell and holds a key for a few frames.
        /// </summary>
        private void Press(Frame frame, int x, int y, Keys key, string grid = "gridNavigation")
        {
            // Sets the cursor cell directly; the frame's grid is gridNavigation unless another is
            // named.
            fixture.Run(() => ((PEGridNavigation)Get(game.guiManager.GetFrame(frame), grid)).HoveredPosition = new Point(x, y));
            Hold(key);
        }

        private void Hold(Keys key)
        {
            // Three frames held and three released, so the frame reads the press and then the
            // release before the next key.
            fixture.Run(() => GameFixture.PressedKeys.Add(key));
            Frames(3);
            fixture.Run(() => GameFixture.PressedKeys.Remove(key));
            Frames(3);
        }

        /// <summary>
        /// Lets n frames pass (each Run lands in a later frame than the one before).
        /// </summary>
        private void Frames(int n)
        {
            // i grows once per evaluation of the condition; with n = 3 it turns true on the
            // fourth.
            int i = 0;
            fixture.WaitUntil(() => ++i > n, 60);
        }

        /// <summary>
        /// Opens a slot's keyboard input box with Enter on its name field and types into the game
        /// window's text input (\b deletes, \r accepts).
        /// </summary>
        private void Type(int slot, string text)
        {
            // Enter on cell (1, slot), the name field, opens the input box; Guide.IsVisible tells
            // when it is up.
            Press(Frame.PlayerSetup, 1, slot, Keys.Enter);
            fixture.WaitUntil(() => Guide.IsVisible, 10);
            // The window's non-public text handler, called as typing would call it.
            MethodInfo onTextInput = typeof(GameWindow).GetMethod("OnTextInput", Flags);
            fixture.Run(() =>
            {
                foreach (char c in text)
                {
                    // Backspace and carriage return carry Keys.Back and Keys.Enter; every other
                    // character has Keys.None.
                    TextInputEventArgs e = new TextInputEventArgs(c, c == '\b' ? Keys.Back : c == '\r' ? Keys.Enter : Keys.None);
                    // The handler gets one argument or sender and arguments, whichever its
                    // parameter count asks for.
                    onTextInput.Invoke(game.Window, onTextInput.GetParameters().Length == 1 ? new object[] { e } : new object[] { game.Window, e });
                }
            });
            // Done once the box has closed and the name field lost focus.
            fixture.WaitUntil(() => !Guide.IsVisible && !((PEEditField)SlotControl(slot, "playerNameEditField")).HasFocus, 10);
            Frames(2);
        }

        /// <summary>
        /// Clicks the in-game Menu button through its own state: it reacts to the mouse only, and
        /// under xvfb-run (no window manager) the pointer is off by the window's position.
        /// </summary>
        private void Pause()
        {
            PEFrame playing = game.guiManager.GetFrame(Frame.Playing);
            // The button is only pressed after the ice bar's blend has finished.
            fixture.WaitUntil(() => Get(playing, "iceBarBlendStatus").Equals(1f), 30);
            // pressedAndReleased is what a click leaves on the control; the frame reads it in its
            // next update.
            fixture.Run(() => typeof(PEControllable).GetField("pressedAndReleased", Flags).SetValue(Get(playing, "menuButton"), true));
            // A pause turns the camera to the question.
            fixture.WaitUntil(() => game.logic.IsPaused && game.camera.Sight == PECamera.CameraSight.Question, 10);
        }

        private PEControllable SlotControl(int slot, string name)
        {
            // The setup frame's players array holds one object per slot; the named control is read
            // from that object's public field.
            return (PEControllable)((Array)Get(game.guiManager.GetFrame(Frame.PlayerSetup), "players")).GetValue(slot).GetType().GetField(name).GetValue(((Array)Get(game.guiManager.GetFrame(Frame.PlayerSetup), "players")).GetValue(slot));
        }

        private int MiniFloeCount()
        {
            // Only visible mini floes are counted, those the current shape shows.
            return ((PEFloe[])Get(game.guiManager.GetFrame(Frame.FieldSetup), "miniFloes")).Count(f => f.IsVisible);
        }

        private static int FloeCount(PEFloeField.FieldShape shape)
        {
            int[,] map;
            ushort h, w;
            PEFloeField.GetFieldMap(shape, out map, out h, out w);
            // The shape map's non-zero cells are its floes.
            return map.Cast<int>().Count(c => c != 0);
        }

        private string[] Toasts(bool run = true)
        {
            // run false is for callers already inside a WaitUntil condition, which read game state
            // directly.
            Func<string[]> texts = () => ((List<PEToast>)Get(game.guiManager, "toasts")).Select(t => t.Text).ToArray();
            return run ? fixture.Run(texts) : texts();
        }

        /// <summary>
        /// A value of a player's record in Statistics.xml, 0 if there is none.
        /// </summary>
        private static int Statistic(string name, string value)
        {
            // Single fails if the storage holds no Statistics.xml or more than one.
            string file = Directory.GetFiles(GameFixture.Storage, "Statistics.xml", SearchOption.AllDirectories).Single();
            XElement player = XDocument.Load(file).Root.Elements().FirstOrDefault(e => (string)e.Element("PlayerName") == name);
            // The record is the first root child whose PlayerName matches; the explicit int
            // conversion throws for a record lacking the element.
            return player == null ? 0 : (int)player.Element(value);
        }

        private static object Get(object o, string name)
        {
            // Reads any field, public or not, through GameFixture.Field.
            return GameFixture.Field(o, name).GetValue(o);
        }
    }
}
