/*
 * Tests here either run whole on the game thread through fixture.Run, calling the title screen,
 * statistics, settings, grid and scrollbar classes directly, or step from the test thread by
 * pressing keys frame by frame and reading the current frame. Every test that changes the player
 * list or settings keeps a copy and puts it back in finally, since all tests share one game and
 * one storage folder. Each key test checks that it ends on the main menu, where MenuEntry starts
 * the next one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Packeis;
using Xunit;

namespace Packeis.Tests
{
    /// <summary>
    /// The menu jobs: title screen, main menu, options, instructions, credits, and the
    /// settings and statistics files behind them. Keys go into MonoGame's own keyboard state, which
    /// PEGUIManager reads each frame.
    /// </summary>
    [Collection("Game")]
    public class MenuJobsTests
    {
        private readonly GameFixture fixture;
        private readonly PEGame game;

        public MenuJobsTests(GameFixture fixture)
        {
            this.fixture = fixture;
            game = fixture.Game;
        }

        /// <summary>
        /// Holds each key for two frames, then lets go; after a frame switch it waits until the
        /// old frame has blended out, since a frame that blends out still takes input.
        /// </summary>
        private void Press(params Keys[] sequence)
        {
            // If the window has no focus, the test fails here with this message rather than at a
            // later frame check.
            Assert.True(fixture.Run(() => game.IsActive), "the game window has no input focus");
            foreach (Keys key in sequence)
            {
                PEGUIManager.Frame before = Frame;
                // Each fixture.Run costs one game frame, because the pump runs only what was
                // queued before that frame. The key is added in one frame, an empty frame follows,
                // it is removed in the next, and a last empty frame lets the release be seen.
                fixture.Run(() => GameFixture.PressedKeys.Add(key));
                fixture.Run(() => { });
                fixture.Run(() => { GameFixture.PressedKeys.Remove(key); });
                fixture.Run(() => { });
                // A frame different from the one before the key means the key switched frames; the
                // wait for the old one to fade allows up to 60 seconds.
                if (Frame != before)
                    fixture.WaitUntil(() => !game.guiManager.GetFrame(before).Visible, 60);
            }
        }

        /// <summary>
        /// Read on the game thread at each use, so it reflects the latest frame.
        /// </summary>
        private PEGUIManager.Frame Frame => fixture.Run(() => game.guiManager.CurrentFrame);

        /// <summary>Main menu entry by row (0 Singleplayer .. 3 Exit, 4 Credits), from any entry.</summary>
        private void MenuEntry(int row)
        {
            // A frame that is still blending in after the last test takes no keys yet.
            System.Threading.Thread.Sleep(1500);
            // Four Ups come before the rows are counted down, so the count starts from the top
            // entry whatever entry the last test left selected.
            Press(Keys.Up, Keys.Up, Keys.Up, Keys.Up);
            for (int i = 0; i < row; i++)
                Press(Keys.Down);
            Press(Keys.Enter);
        }

        private class Title : PETitleScreen
        {
            public Title(PEGame game) : base(game) { }
            /// <summary>
            /// Null until the title screen fills in a page; otherwise the page's four texts joined
            /// by spaces, for example "Bob 50% 2 / 1 / 1" followed by the localized colour name.
            /// </summary>
            public string Page => textPlayerName == null ? null : textPlayerName + " " + textWinrate + " " + textGamesWonLostAborted + " " + textFavoriteColor;
            public void Run(double seconds)
            {
                // Steps Update in 100 ms frames, with total time running from 100 ms up to the
                // given seconds, so Run(5) gives 50 updates. Each call starts its game time again
                // at 100 ms.
                for (int ms = 100; ms <= seconds * 1000; ms += 100)
                    Update(new GameTime(TimeSpan.FromMilliseconds(ms), TimeSpan.FromMilliseconds(100)));
            }
        }

        [Fact]
        public void TheTitleScreenShowsOnePageAPlayerMostPlayedFirstOrNoStatistics() => fixture.Run(() =>
        {
            Assert.True(game.IsInitialized && game.statistics.IsStatisticsLoaded);
            List<PEStatistics.PlayerStatistic> saved = game.statistics.PlayerStatistics.ToList();
            try
            {
                // With no statistics at all, twelve seconds of title screen never fill in a page.
                game.statistics.PlayerStatistics.Clear();
                Title title = new Title(game);
                title.Run(12);
                Assert.Null(title.Page);

                // Bob has three finished games and an aborted one, so his page comes first. His
                // rate of 50% is two wins out of four games, the aborted one included, and green,
                // used twice, beats yellow. Ann, with one game won in red, comes next.
                game.statistics.AddGame("Ann", true, 5, 9, PEGame.PlayerColor_Red, false);
                game.statistics.AddGame("Bob", true, 5, 9, PEGame.PlayerColor_Yellow, true);
                game.statistics.AddGame("Bob", false, 5, 9, PEGame.PlayerColor_Green, true);
                game.statistics.AddGame("Bob", true, 5, 9, PEGame.PlayerColor_Green, true);
                game.statistics.AddAbortedGame("Bob", false);
                title = new Title(game);
                title.Run(5.2);
                // By 5.2 seconds the first page is up, and five seconds more bring the next one.
                Assert.Equal("Bob 50% 2 / 1 / 1 " + game.rm.GetString("TitleScreen_Green"), title.Page);
                title.Run(5);
                Assert.Equal("Ann 100% 1 / 0 / 0 " + game.rm.GetString("TitleScreen_Red"), title.Page);
            }
            finally
            {
                game.statistics.PlayerStatistics.Clear();
                game.statistics.PlayerStatistics.AddRange(saved);
            }
        });

        [Fact]
        public void StatisticsAreSavedToStatisticsXmlAndLoadedBackAtTheNextStart() => fixture.Run(() =>
        {
            // The fixture points the storage root at its temporary folder; the game's container
            // there is Pingvinas.
            string file = Path.Combine(GameFixture.Storage, "Pingvinas", "Statistics.xml");
            List<PEStatistics.PlayerStatistic> saved = game.statistics.PlayerStatistics.ToList();
            try
            {
                // For Kiwi the sums are 12 + 3 = 15 fish, 20 + 5 = 25 floes, and two blue games.
                // Only the game passed true counts against a real player; the other game and the
                // aborted one make playedAgainstAI 2. "kiwi" differs only in case and still
                // becomes a player of its own.
                game.statistics.AddGame("Kiwi", true, 12, 20, PEGame.PlayerColor_Blue, false);
                game.statistics.AddGame("Kiwi", false, 3, 5, PEGame.PlayerColor_Blue, true);
                game.statistics.AddAbortedGame("Kiwi", false);
                game.statistics.AddGame("kiwi", true, 1, 1, PEGame.PlayerColor_Red, false);
                game.statistics.Save();
                Assert.True(File.Exists(file));
                // Save and Load must each release the file before they return.
                Assert.False(IsOpen(file), "Save left Statistics.xml open");

                game.statistics.PlayerStatistics.Clear();
                game.statistics.Load();
                Assert.False(IsOpen(file), "Load left Statistics.xml open");
                PEStatistics.PlayerStatistic tux = game.statistics.PlayerStatistics.Single(p => p.playerName == "Kiwi");
                Assert.Equal(new[] { 1, 1, 1, 15, 25, 2, 1, 2 }, new[] { tux.wonGames, tux.lostGames, tux.abortedGames, tux.eatenFishes, tux.visitedFloes, tux.playedAgainstAI, tux.playedAgainstRealPlayer, tux.playedWithBlueColor });
                Assert.Equal(1, game.statistics.PlayerStatistics.Single(p => p.playerName == "kiwi").wonGames);
                // Both names were new, so the list grew by exactly two.
                Assert.Equal(saved.Count + 2, game.statistics.PlayerStatistics.Count);

                // An unreadable file loads as no statistics at all.
                File.WriteAllText(file, "<Statistics><PlayerCount");
                game.statistics.Load();
                Assert.Empty(game.statistics.PlayerStatistics);
            }
            finally
            {
                game.statistics.PlayerStatistics.Clear();
                game.statistics.PlayerStatistics.AddRange(saved);
                // Saving the restored list writes the file back with the statistics from before
                // this test, replacing the broken text.
                game.statistics.Save();
            }
        });

        /// <summary>
        /// Whether this process holds the file open (its descriptors are the links in /proc/self/fd).
        /// </summary>
        private static bool IsOpen(string file)
        {
            // Works only where /proc exists, as on Linux; elsewhere the folder is missing and the
            // call throws DirectoryNotFoundException.
            return new DirectoryInfo("/proc/self/fd").GetFileSystemInfos().Any(fd => fd.LinkTarget == file);
        }

        [Fact]
        public void ACellThePointerLeftIsTakenAgainThroughItsControlOrItsFloe() => fixture.Run(() =>
        {
            // The main menu's own first two cells, in a grid of their own.
            PEFrame menu = game.guiManager.GetFrame(PEGUIManager.Frame.MainMenu);
            // The menu's private grid, read by reflection, supplies real controls and their floes
            // for a grid of the test's own.
            PEGridNavigation cells = (PEGridNavigation)typeof(PEMainMenuFrame).GetField("gridNavigation", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu);
            PEGridNavigation grid = new PEGridNavigation(game, 1, 2);
            for (uint y = 0; y < 2; y++)
                grid.SetControllable(0, y, cells.GetControllable(0, y), cells.GetIntersectable(0, y));
            // The remembered cell is row 1, the second menu entry.
            grid.HoveredPosition = new Point(0, 1);

            // The pointer moves off (unknown position) and back onto the remembered cell.
            grid.HoveredControllable = null;
            // Setting back a control that the grid holds selects it again. The same holds for its
            // floe, and the position stays (0, 1) throughout.
            grid.HoveredControllable = cells.GetControllable(0, 1);
            Assert.Same(cells.GetControllable(0, 1), grid.HoveredControllable);
            grid.HoveredIntersectable = null;
            grid.HoveredIntersectable = cells.GetIntersectable(0, 1);
            Assert.Same(cells.GetIntersectable(0, 1), grid.HoveredIntersectable);
            Assert.Equal(new Point(0, 1), grid.HoveredPosition);
        });

        [Fact]
        public void DraggingTheLobbyScrollbarsBlockToItsEndsGivesTheFirstAndLastValue() => fixture.Run(() =>
        {
            // The lobby's list bar: 25 wide; with 100 positions its block is held at arrow length.
            PEScrollbar bar = new PEScrollbar(game, false);
            bar.LoadContent(game.Content);
            bar.Rectangle = new Rectangle(100, 100, 25, 300);
            // With 100 positions the values run from 0 to 99.
            bar.ScrollRange = 100;
            bar.ScrollValue = 50;
            PEControllable block = (PEControllable)typeof(PEScrollbar).GetField("dragButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bar);
            // A drag far below gives the last value, 99, and a drag far above gives the first, 0.
            foreach (var (y, value) in new[] { (5000, 99), (-5000, 0) })
            {
                Point grab = block.Rectangle.Center;
                // A released frame comes first, then a pressed one at the block's centre, so the
                // press starts on the block. The final released update ends the drag, so the next
                // drag starts fresh.
                bar.Update(new GameTime(), grab, ButtonState.Released);
                bar.Update(new GameTime(), grab, ButtonState.Pressed);
                bar.Update(new GameTime(), new Point(grab.X, y), ButtonState.Pressed);
                Assert.Equal(value, bar.ScrollValue);
                bar.Update(new GameTime(), new Point(grab.X, y), ButtonState.Released);
            }
        });

        [Fact]
        public void TheMainMenuReachesPlayerSetupOptionsAndCreditsByKeyboardAndEscapeComesBack()
        {
            // Rows 0 and 2 lead to player setup and options, and Escape returns from each to the
            // main menu.
            MenuEntry(0);
            Assert.Equal(PEGUIManager.Frame.PlayerSetup, Frame);
            Press(Keys.Escape);
            Assert.Equal(PEGUIManager.Frame.MainMenu, Frame);

            MenuEntry(2);
            Assert.Equal(PEGUIManager.Frame.Options, Frame);
            Press(Keys.Escape);
            Assert.Equal(PEGUIManager.Frame.MainMenu, Frame);

            // Credits sit apart, below and right of Exit: Down from Exit finds them.
            MenuEntry(4);
            Assert.Equal(PEGUIManager.Frame.Credits, Frame);
            // In the credits it is Enter, not Escape, that leads back to the main menu here.
            Press(Keys.Enter);
            Assert.Equal(PEGUIManager.Frame.MainMenu, Frame);
        }

        [Fact]
        public void InstructionsComeBeforeTheFirstGameAndBackLeadsToTheMenu()
        {
            // The user's setting is saved, switched to showing the instructions, and put back in
            // finally.
            bool show = fixture.Run(() => game.settings.instructions.show);
            fixture.Run(() => { game.settings.instructions.show = true; });
            try
            {
                // Singleplayer, Next (player setup), Play (field setup).
                MenuEntry(0);
                // Enter on player setup goes on to field setup, and Enter there opens the
                // instructions rather than a game.
                Press(Keys.Enter);
                Assert.Equal(PEGUIManager.Frame.FieldSetup, Frame);
                Press(Keys.Enter);
                Assert.Equal(PEGUIManager.Frame.Instructions, Frame);
                // Escape walks back one frame at a time: from the instructions to field setup,
                // then player setup, then the main menu.
                Press(Keys.Escape);
                Assert.Equal(PEGUIManager.Frame.FieldSetup, Frame);
                Press(Keys.Escape);
                Assert.Equal(PEGUIManager.Frame.PlayerSetup, Frame);
                Press(Keys.Escape);
                Assert.Equal(PEGUIManager.Frame.MainMenu, Frame);
            }
            finally
            {
                fixture.Run(() => { game.settings.instructions.show = show; });
            }
        }

        [Fact]
        public void SettingsAreSavedToSettingsXmlAndReadBackOrDefaulted() => fixture.Run(() =>
        {
            PESettings s = game.settings;
            string file = Path.Combine(GameFixture.Storage, "Pingvinas", "Settings.xml");
            PESettings.General general = s.general;
            PESettings.Audio audio = s.audio;
            PESettings.Player[] players = (PESettings.Player[])s.players.Clone();
            PESettings.Instructions instructions = s.instructions;
            try
            {
                s.general.cameraFlight = PESettings.General.CameraFlight.Distant;
                s.audio.musicVolume = 0.35f;
                s.players[2].name = "Tom";
                // A colour with four different channels, so a channel that is lost or swapped
                // would show.
                s.players[2].color = new Color(1, 2, 3, 4);
                s.instructions.show = false;
                s.Save();
                // These values change after saving, so the values read back can only come from the
                // file.
                s.general.cameraFlight = PESettings.General.CameraFlight.None;
                s.audio.musicVolume = 0;
                s.Load();
                Assert.Equal(PESettings.General.CameraFlight.Distant, s.general.cameraFlight);
                Assert.Equal(0.35f, s.audio.musicVolume);
                Assert.Equal("Tom", s.players[2].name);
                Assert.Equal(new Color(1, 2, 3, 4), s.players[2].color);
                Assert.False(s.instructions.show);

                // An element under another type tag falls back to its default alone.
                XDocument xml = XDocument.Load(file);
                // Only CameraFlight gets a wrong type tag. It falls back to Near, while the music
                // volume from the same file stays at 0.35.
                xml.Root.Element("General").Element("CameraFlight").Attribute("type").Value = "System.String";
                xml.Save(file);
                s.Load();
                Assert.Equal(PESettings.General.CameraFlight.Near, s.general.cameraFlight);
                Assert.Equal(0.35f, s.audio.musicVolume);

                // A broken or missing file gives the defaults.
                foreach (bool broken in new[] { true, false })
                {
                    // A truncated file and a missing file both end in the defaults: music volume
                    // 0.8, instructions shown, the third player named with the localized player
                    // name followed by 3, and the second player an AI.
                    if (broken) File.WriteAllText(file, "<Settings><Audio>"); else File.Delete(file);
                    s.audio.musicVolume = 0;
                    s.Load();
                    Assert.Equal(0.8f, s.audio.musicVolume);
                    Assert.True(s.instructions.show);
                    Assert.Equal(game.rm.GetString("PlayerSetup_PlayerName") + " 3", s.players[2].name);
                    Assert.Equal(PESettings.Player.Type.Artificial, s.players[1].type);
                }
            }
            finally
            {
                s.general = general;
                s.audio = audio;
                s.players = players;
                s.instructions = instructions;
            }
        });

        [Fact]
        public void OptionsAcceptAppliesTheEditsOfAllThreePagesAndBackDropsThem()
        {
            PESettings.General general = fixture.Run(() => game.settings.general);
            PESettings.Video video = fixture.Run(() => game.settings.video);
            PESettings.Audio audio = fixture.Run(() => game.settings.audio);
            try
            {
                // The interface volume starts at 100%, so one step down on the audio page lands on
                // 0.95. Apply passes the starting value on before the options open.
                fixture.Run(() => { game.settings.audio.userInterfaceVolume = 1f; game.settings.Apply(); });
                MenuEntry(2);
                Assert.Equal(PEGUIManager.Frame.Options, Frame);
                // General page: walk animation; Video page: blooming; Audio page: one step down
                // on the user interface volume, whose next arrow is hidden at 100 %.
                Press(Keys.Right, Keys.Enter, Keys.Left, Keys.Down, Keys.Enter);
                Press(Keys.Down, Keys.Right, Keys.Enter, Keys.Left, Keys.Enter);
                Press(Keys.Right, Keys.Enter, Keys.Down, Keys.Enter);
                // The last Enter, on Accept, closes the options and returns to the main menu.
                Assert.Equal(PEGUIManager.Frame.MainMenu, Frame);
                fixture.Run(() =>
                {
                    Assert.Equal(!general.walkAnimation, game.settings.general.walkAnimation);
                    Assert.Equal(!video.blooming, game.settings.video.blooming);
                    Assert.Equal(0.95f, game.settings.audio.userInterfaceVolume, 3);
                    // The sound system's own volume shows that Accept applied the settings and did
                    // not only store them.
                    Assert.Equal(0.95f, game.soundSystem.UserInterfaceVolume, 3);
                });

                // Back (Escape) drops an edit: the page opens on General, with the cursor on
                // Video where it was left, next to automatic clean-up.
                MenuEntry(2);
                // Escape leaves the options without Accept, so the setting next to the cursor must
                // still hold its old value.
                Press(Keys.Right, Keys.Enter, Keys.Escape);
                Assert.Equal(PEGUIManager.Frame.MainMenu, Frame);
                Assert.Equal(general.automaticCleanUp, fixture.Run(() => game.settings.general.automaticCleanUp));
            }
            finally
            {
                // The settings are restored and applied on the game thread, so later tests and the
                // sound system see the old values.
                fixture.Run(() => { game.settings.general = general; game.settings.video = video; game.settings.audio = audio; game.settings.Apply(); });
            }
        }
    }
}
