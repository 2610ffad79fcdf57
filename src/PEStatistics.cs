/*
 * Keeps per-player win, loss and play counts in memory and stores them as Statistics.xml in the
 * settings' storage container. Update loads the file once, as soon as settings and a storage
 * container exist. AddGame and AddAbortedGame look a player up by name, creating an entry when
 * needed, then raise the counters and re-sort the list with PlayerStatisticsComparer. Save writes
 * the whole list back and replaces the file; values pass through the settings' LoadProperty and
 * SaveProperty, and values that fail to load fall back to defaults.
 */
using System;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System.IO;

namespace Packeis
{
    /// <summary>
    /// Wraps all run-time statistics.
    /// </summary>
    public class PEStatistics : PEBase
    {
        /// <summary>
        /// Internal state whether or not the XML file is loaded.
        /// </summary>
        protected bool isStatisticsLoaded;

        /// <summary>
        /// Contains the list of player statistic in the local player database.
        /// </summary>
        protected List<PlayerStatistic> playerStatistics;

        /// <summary>
        /// The comparer for the player statistics.
        /// </summary>
        protected PlayerStatisticsComparer playerStatisticsComparer;

        public PEStatistics(PEGame game)
            : base(game)
        {
            // The list stays empty until Load fills it or a game is added.
            playerStatistics = new List<PlayerStatistic>();
            playerStatisticsComparer = new PlayerStatisticsComparer();
        }

        public void Update(GameTime gameTime)
        {
            // Loading waits until settings and their storage container exist; the flag is set
            // after Load even if no file was found, so this path calls Load at most once.
            if (!isStatisticsLoaded && game.settings != null && game.settings.StorageContainer != null)
            {
                Load();

                isStatisticsLoaded = true;
            }
        }

        /// <summary>
        /// Loads and initializes the statistics out of the local storage device (XML file Statistics.xml).
        /// </summary>
        public void Load()
        {
            // Without settings the method returns before clearing, so the current list is kept.
            if (game.settings == null) return;

            XDocument document;
            XElement statisticsRootElement = null;

            // clear the current list
            playerStatistics.Clear();

            // try to load the statistics
            if (game.settings.StorageContainer != null && game.settings.StorageContainer.FileExists("Statistics.xml"))
            {
                // A read error is only logged, which leaves statisticsRootElement null for the
                // property loads below.
                try
                {
                    using (Stream stream = game.settings.StorageContainer.OpenFile("Statistics.xml", FileMode.Open))
                        document = XDocument.Load(stream);
                    statisticsRootElement = document.Element("Statistics");
                }
                catch (Exception) { PEGame.Debug("Could not read Statistics.xml!"); }
            }

            int playerCount;
            // PlayerCount tells how many Player_i elements to read; if it can't be loaded, no
            // players are read and the list stays empty.
            if (!game.settings.LoadProperty(statisticsRootElement, "PlayerCount", out playerCount)) playerCount = 0;
            for (int i = 0; i < playerCount; i++)
            {
                // Each field that fails to load keeps a default: Unknown for the name and 0 for
                // every counter.
                PlayerStatistic playerStatistic = new PlayerStatistic("Unknown");

                // Players are stored as Player_0, Player_1 and so on, the same element names Save
                // writes.
                XElement currentElement = statisticsRootElement.Element("Player_" + i);

                if (!game.settings.LoadProperty(currentElement, "PlayerName", out playerStatistic.playerName)) playerStatistic.playerName = "Unknown";
                if (!game.settings.LoadProperty(currentElement, "WonGames", out playerStatistic.wonGames)) playerStatistic.wonGames = 0;
                if (!game.settings.LoadProperty(currentElement, "LostGames", out playerStatistic.lostGames)) playerStatistic.lostGames = 0;
                if (!game.settings.LoadProperty(currentElement, "AbortedGames", out playerStatistic.abortedGames)) playerStatistic.abortedGames = 0;
                if (!game.settings.LoadProperty(currentElement, "EatenFishes", out playerStatistic.eatenFishes)) playerStatistic.eatenFishes = 0;
                if (!game.settings.LoadProperty(currentElement, "VisitedFloes", out playerStatistic.visitedFloes)) playerStatistic.visitedFloes = 0;
                if (!game.settings.LoadProperty(currentElement, "PlayedAgainstAI", out playerStatistic.playedAgainstAI)) playerStatistic.playedAgainstAI = 0;
                if (!game.settings.LoadProperty(currentElement, "PlayedAgainstRealPlayer", out playerStatistic.playedAgainstRealPlayer)) playerStatistic.playedAgainstRealPlayer = 0;
                if (!game.settings.LoadProperty(currentElement, "PlayedWithBlueColor", out playerStatistic.playedWithBlueColor)) playerStatistic.playedWithBlueColor = 0;
                if (!game.settings.LoadProperty(currentElement, "PlayedWithYellowColor", out playerStatistic.playedWithYellowColor)) playerStatistic.playedWithYellowColor = 0;
                if (!game.settings.LoadProperty(currentElement, "PlayedWithGreenColor", out playerStatistic.playedWithGreenColor)) playerStatistic.playedWithGreenColor = 0;
                if (!game.settings.LoadProperty(currentElement, "PlayedWithRedColor", out playerStatistic.playedWithRedColor)) playerStatistic.playedWithRedColor = 0;

                playerStatistics.Add(playerStatistic);
            }

            // Sorting after the load puts the entries in comparer order, whatever order the file
            // stored them in.
            playerStatistics.Sort(playerStatisticsComparer);
        }

        /// <summary>
        /// Saves the statistics to the local storage device (XML file Statistics.xml).
        /// </summary>
        public void Save()
        {
            // Nothing is written without a storage container; the in-memory statistics are kept.
            if (game.settings == null || game.settings.StorageContainer == null) return;

            // The whole document is rebuilt from the list on each call, so a successful save
            // mirrors the list exactly.
            XDocument document = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
            XElement statisticsRootElement = new XElement("Statistics");
            document.Add(statisticsRootElement);

            // PlayerCount is saved because Load reads it to know how many player elements to read.
            game.settings.SaveProperty(statisticsRootElement, "PlayerCount", playerStatistics.Count);
            for (int i = 0; i < playerStatistics.Count; i++)
            {
                XElement currentElement = new XElement("Player_" + i);
                statisticsRootElement.Add(currentElement);

                game.settings.SaveProperty(currentElement, "PlayerName", playerStatistics[i].playerName);
                game.settings.SaveProperty(currentElement, "WonGames", playerStatistics[i].wonGames);
                game.settings.SaveProperty(currentElement, "LostGames", playerStatistics[i].lostGames);
                game.settings.SaveProperty(currentElement, "AbortedGames", playerStatistics[i].abortedGames);
                game.settings.SaveProperty(currentElement, "EatenFishes", playerStatistics[i].eatenFishes);
                game.settings.SaveProperty(currentElement, "VisitedFloes", playerStatistics[i].visitedFloes);
                game.settings.SaveProperty(currentElement, "PlayedAgainstAI", playerStatistics[i].playedAgainstAI);
                game.settings.SaveProperty(currentElement, "PlayedAgainstRealPlayer", playerStatistics[i].playedAgainstRealPlayer);
                game.settings.SaveProperty(currentElement, "PlayedWithBlueColor", playerStatistics[i].playedWithBlueColor);
                game.settings.SaveProperty(currentElement, "PlayedWithYellowColor", playerStatistics[i].playedWithYellowColor);
                game.settings.SaveProperty(currentElement, "PlayedWithGreenColor", playerStatistics[i].playedWithGreenColor);
                game.settings.SaveProperty(currentElement, "PlayedWithRedColor", playerStatistics[i].playedWithRedColor);
            }

            try
            {
                // FileMode.Create replaces any existing file; a write error is only logged, and
                // the in-memory list is kept.
                using (Stream stream = game.settings.StorageContainer.OpenFile("Statistics.xml", FileMode.Create))
                    document.Save(stream);
            }
            catch (Exception) { PEGame.Debug("Could not write Statistics.xml!"); }
        }

        /// <summary>
        /// Adds a finished game to the statistics. The winner must be marked.
        /// </summary>
        public void AddGame(string playerName, bool isWinner, ushort eatenFishesCount, ushort visitedFloesCount, Color color, bool hasPlayedAgainstRealPlayer)
        {
            // The player is found by name, or appended as a new entry with all counters at zero.
            PlayerStatistic playerStatistic = GetPlayerStatistic(playerName);

            if (isWinner) playerStatistic.wonGames++;
            else playerStatistic.lostGames++;

            playerStatistic.eatenFishes += eatenFishesCount;
            playerStatistic.visitedFloes += visitedFloesCount;

            // Only the four player colors are counted; any other color leaves every color counter
            // unchanged.
            if (color == PEGame.PlayerColor_Blue) playerStatistic.playedWithBlueColor++;
            else if (color == PEGame.PlayerColor_Yellow) playerStatistic.playedWithYellowColor++;
            else if (color == PEGame.PlayerColor_Green) playerStatistic.playedWithGreenColor++;
            else if (color == PEGame.PlayerColor_Red) playerStatistic.playedWithRedColor++;

            if (hasPlayedAgainstRealPlayer) playerStatistic.playedAgainstRealPlayer++;
            else playerStatistic.playedAgainstAI++;

            // Re-sorting keeps the list ordered after the totals change; changes stay in memory
            // until Save is called.
            playerStatistics.Sort(playerStatisticsComparer);
        }

        /// <summary>
        /// Adds an aborted game to the statistics.
        /// </summary>
        public void AddAbortedGame(string playerName, bool hasPlayedAgainstRealPlayer)
        {
            PlayerStatistic playerStatistic = GetPlayerStatistic(playerName);

            // An aborted game is counted as neither won nor lost, so it doesn't change the sort
            // key; the re-sort below still places a newly created entry.
            playerStatistic.abortedGames++;

            if (hasPlayedAgainstRealPlayer) playerStatistic.playedAgainstRealPlayer++;
            else playerStatistic.playedAgainstAI++;

            playerStatistics.Sort(playerStatisticsComparer);
        }

        #region Helpers
        protected PlayerStatistic GetPlayerStatistic(string playerName)
        {
            foreach (PlayerStatistic playerStatistic in playerStatistics)
            {
                // Names must match exactly, since string == compares ordinally and is
                // case-sensitive; the first match is returned.
                if (playerStatistic.playerName == playerName) return playerStatistic;
            }

            // not found - create one
            PlayerStatistic newPlayerStatistic = new PlayerStatistic(playerName);
            // New entries are appended unsorted; both callers re-sort the list afterwards.
            playerStatistics.Add(newPlayerStatistic);
            return newPlayerStatistic;
        }
        #endregion

        #region Properties
        public bool IsStatisticsLoaded
        {
            get { return isStatisticsLoaded; }
        }

        public List<PlayerStatistic> PlayerStatistics
        {
            // Returns the live list, so callers see later sorts and additions, and any change they
            // make affects what Save writes.
            get { return playerStatistics; }
        }
        #endregion

        /// <summary>
        /// A datastructure containing all important player statistics.
        /// </summary>
        public class PlayerStatistic
        {
            /// <summary>
            /// The counters are public fields so that LoadProperty can fill them through out
            /// parameters.
            /// </summary>
            public string playerName;
            public int wonGames;
            public int lostGames;
            public int abortedGames;

            public int eatenFishes;
            public int visitedFloes;

            public int playedAgainstAI;
            public int playedAgainstRealPlayer;

            public int playedWithRedColor;
            public int playedWithGreenColor;
            public int playedWithBlueColor;
            public int playedWithYellowColor;

            public PlayerStatistic(string playerName)
            {
                this.playerName = playerName;

                wonGames = lostGames = abortedGames = eatenFishes = visitedFloes = playedAgainstAI = playedAgainstRealPlayer = playedWithRedColor = playedWithGreenColor = playedWithBlueColor = playedWithYellowColor = 0;
            }
        }

        /// <summary>
        /// Comparer to sort player statistics in playerStatistics by some criterions.
        /// </summary>
        protected class PlayerStatisticsComparer : Comparer<PlayerStatistic>
        {
            public override int Compare(PlayerStatistic statisticA, PlayerStatistic statisticB)
            {
                // Orders players by finished games, won plus lost, in descending order; aborted
                // games don't count. With A at 3 + 2 = 5 and B at 4 + 4 = 8, the result is -5 + 8
                // = 3, which is positive, so A sorts after B.
                return -statisticA.wonGames - statisticA.lostGames + statisticB.wonGames + statisticB.lostGames;
            }
        }
    }
}
