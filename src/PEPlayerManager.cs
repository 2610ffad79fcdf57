using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace Packeis
{
    /// <summary>
    /// Manages the seats of a game (the slot index is the player's identity for the AI and the
    /// network), the local players of the controllers and the turn order.
    /// </summary>
    public class PEPlayerManager : PEBase
    {
        #region FIELDS
        private PEPlayer[] activePlayers;           //the seats, always 4, filled contiguously from slot 0
        private PEPlayer[] localPlayers;            //one per controller, the keyboard and mouse count as PlayerIndex.One
        private PEPlayer turningPlayer;
        private ushort penguinsPerPlayer;
        private PEPenguin playedPenguin;
        private ushort playedDistance;              //hex steps of the last move
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// Constructs a PEPlayerManager. No player exists before Initialize.
        /// </summary>
        /// <param name="game">The current instance of the PEGame class.</param>
        public PEPlayerManager(PEGame game)
            : base(game)
        {
            activePlayers = new PEPlayer[4];
            localPlayers = new PEPlayer[PEGame.GetEnumValues(typeof(PlayerIndex)).Length];
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Creates the local players and the offline line-up from the settings.
        /// </summary>
        public void Initialize()
        {
            UpdateLocalPlayers();
            RearrangePlayers();
        }

        /// <summary>
        /// Keeps the local players in step with the profiles and pads and updates every seat.
        /// </summary>
        /// <param name="gameTime">Information about the elapsed game time.</param>
        public void Update(GameTime gameTime)
        {
            UpdateLocalPlayers();

            // By index, because a local player whose pad is gone replaces itself here.
            for (int i = 0; i < activePlayers.Length; i++)
                if (activePlayers[i] != null)
                    activePlayers[i].Update(gameTime);
        }

        /// <summary>
        /// Polls the turning player for a placement and passes the turn on once it is made.
        /// </summary>
        /// <returns>True if a penguin was placed (or the placing phase ended without one).</returns>
        public bool MakeNextPlacingTurn()
        {
            if (turningPlayer == null)
                return false;

            // A seat that can't place any more (a network gamer left) is skipped.
            if (!IsPlacing(turningPlayer))
            {
                turningPlayer = GetNextPlayer(true);
                return IsAllPenguinsPlaced;
            }

            PEPenguin penguin = turningPlayer.MakePlacingTurn();
            if (penguin == null)
                return false;

            playedPenguin = penguin;
            playedDistance = 0;
            turningPlayer = GetNextPlayer(true);

            // Only the destination changes on a placement, so it is passed as both points.
            Point position = game.floeField.GetCoordinate(penguin.StandingOnFloe);
            game.artificialIntelligence.NotifyTurn(position, position);
            return true;
        }

        /// <summary>
        /// Polls the turning player for a move and passes the turn on once it is made.
        /// </summary>
        /// <returns>True if a penguin was moved.</returns>
        public bool MakeNextPlayingTurn()
        {
            if (turningPlayer == null)
                return false;

            if (!turningPlayer.IsAbleToMakeATurn)
            {
                turningPlayer = GetNextPlayer(false);
                return false;
            }

            PEPenguin penguin = turningPlayer.MakePlayingTurn();
            if (penguin == null)
                return false;

            // With the walk animation the penguin still stands on its origin, without it has
            // already arrived.
            PEPlayableFloe from = penguin.WalkingToFloe != null ? penguin.StandingOnFloe : penguin.LastStandingOnFloe;
            PEPlayableFloe to = penguin.WalkingToFloe ?? penguin.StandingOnFloe;
            PEPlayableFloe.Direction direction = from.GetDirectionTo(to);

            playedPenguin = penguin;
            playedDistance = 0;
            for (PEPlayableFloe floe = from; floe != null && floe != to; floe = floe.NeighbourFloes[(int)direction])
                playedDistance++;
            turningPlayer = GetNextPlayer(false);

            game.artificialIntelligence.NotifyTurn(game.floeField.GetCoordinate(from), game.floeField.GetCoordinate(to));
            return true;
        }

        /// <summary>
        /// Gets the slot index of a seated player.
        /// </summary>
        /// <param name="player">The player to look for.</param>
        /// <returns>The slot index, or -1 for null or a player without a seat.</returns>
        public int GetPlayerIndex(PEPlayer player)
        {
            if (player == null)
                return -1;
            return Array.IndexOf(activePlayers, player);
        }

        /// <summary>
        /// Gets the local player of a controller.
        /// </summary>
        /// <param name="playerIndex">The controller.</param>
        /// <returns>The local player, or null.</returns>
        public PEPlayer GetPlayer(PlayerIndex playerIndex)
        {
            return localPlayers[(int)playerIndex];
        }

        /// <summary>
        /// Prepares the seats for a new game: penguins, the first turn for slot 0 and, offline,
        /// the line-up stored in the settings.
        /// </summary>
        public void InitializePlayers()
        {
            penguinsPerPlayer = (ushort)(4 - Math.Max(0, ActivePlayerCount - 2));

            foreach (PEPlayer player in activePlayers)
                if (player != null)
                    player.CreatePenguins(penguinsPerPlayer);

            turningPlayer = activePlayers[0];
            playedPenguin = null;
            playedDistance = 0;

            if (game.network.Session == null)
            {
                for (int i = 0; i < activePlayers.Length; i++)
                {
                    PEPlayer player = activePlayers[i];
                    game.settings.players[i].type = player is PELocalPlayer ? PESettings.Player.Type.Local :
                        player is PEAIPlayer ? PESettings.Player.Type.Artificial : PESettings.Player.Type.None;
                    if (player == null)
                        continue;
                    if (!(player is PESignedInPlayer))
                        game.settings.players[i].name = player.Name;
                    game.settings.players[i].color = player.Color;
                    if (player is PEAIPlayer)
                        game.settings.players[i].difficulty = (PESettings.Player.Difficulty)Math.Max(0, Math.Min(3, (player as PEAIPlayer).Difficulty - 1));
                }
            }
        }

        /// <summary>
        /// Rebuilds the seats. Online: one seat per gamer, in the same order on every machine, and
        /// free network seats up to the session's size. Offline: the current line-up (or the one
        /// in the settings) with the first local player in slot 0 and at least two seats.
        /// </summary>
        public void RearrangePlayers()
        {
            NetworkSession session = game.network.Session;
            if (session != null)
            {
                // AllGamers is in join order, the same on every machine.
                for (int i = 0; i < activePlayers.Length; i++)
                    activePlayers[i] = i < session.AllGamers.Count ? session.AllGamers[i].Tag as PEPlayer : i < session.MaxGamers ? new PENetworkPlayer(game, null) : null;
            }
            else
            {
                List<PEPlayer> seats = new List<PEPlayer>();
                if (Array.Exists(activePlayers, delegate(PEPlayer p) { return p is PENetworkPlayer; }) || Array.TrueForAll(activePlayers, delegate(PEPlayer p) { return p == null; }))
                {
                    // No offline line-up yet (start-up or a session ended): take the settings.
                    int local = 0;
                    foreach (PESettings.Player setting in game.settings.players)
                    {
                        if (setting.type == PESettings.Player.Type.Artificial)
                            seats.Add(CreateAIPlayer(setting));
                        else if (setting.type == PESettings.Player.Type.Local)
                        {
                            while (local < localPlayers.Length && localPlayers[local] == null)
                                local++;
                            if (local < localPlayers.Length)
                            {
                                PEPlayer player = localPlayers[local++];
                                if (player.GetType() == typeof(PELocalPlayer))
                                    player.Name = setting.name;
                                player.Color = setting.color;
                                seats.Add(player);
                            }
                        }
                    }
                }
                else
                    seats.AddRange(activePlayers);

                seats.Remove(localPlayers[0]);
                seats.Insert(0, localPlayers[0]);
                seats.RemoveAll(delegate(PEPlayer p) { return p == null || p is PENetworkPlayer || p is PELocalPlayer && Array.IndexOf(localPlayers, p) < 0; });
                if (seats.Count < 2)
                    seats.Add(CreateAIPlayer(game.settings.players[1]));

                for (int i = 0; i < activePlayers.Length; i++)
                    activePlayers[i] = i < seats.Count ? seats[i] : null;
            }

            // Clients get the colours from the host.
            if (session == null || session.IsHost)
                for (int i = 0; i < activePlayers.Length; i++)
                    if (activePlayers[i] != null)
                        activePlayers[i].Color = GetFreeColor(i, activePlayers[i].Color == Color.Black ? game.settings.players[i].color : activePlayers[i].Color);
        }

        /// <summary>
        /// Resets every seat and the turn state. The penguins and the turning player are kept.
        /// </summary>
        public void Reset()
        {
            foreach (PEPlayer player in activePlayers)
                if (player != null)
                    player.Reset();

            playedPenguin = null;
            playedDistance = 0;
        }

        /// <summary>
        /// Seats a local player in a free slot.
        /// </summary>
        /// <param name="index">The slot.</param>
        /// <param name="player">The local player.</param>
        /// <returns>False if the player already has a seat.</returns>
        public bool ReplacePlayer(ushort index, PEPlayer player)
        {
            if (GetPlayerIndex(player) >= 0)
                return false;

            Color color = activePlayers[index] != null ? activePlayers[index].Color : game.settings.players[index].color;
            activePlayers[index] = player;
            player.Color = GetFreeColor(index, color);
            return true;
        }

        /// <summary>
        /// Cycles the type of a slot: online (host) an empty slot and a free network seat,
        /// offline an empty slot and an AI. A local player (whose pad is gone) becomes an AI,
        /// except in slot 0. Seats don't change during a game.
        /// </summary>
        /// <param name="index">The slot.</param>
        public void ReplacePlayer(ushort index)
        {
            PEPlayer player = activePlayers[index];

            if (game.network.Session != null)
            {
                game.network.Session.MaxGamers += player == null ? 1 : -1;
                RearrangePlayers();
            }
            else if (game.logic.State == PELogic.GameState.Menu)
            {
                if (player is PEAIPlayer)
                    activePlayers[index] = null;
                else if (index > 0)
                {
                    activePlayers[index] = CreateAIPlayer(game.settings.players[index]);
                    activePlayers[index].Color = GetFreeColor(index, player != null ? player.Color : game.settings.players[index].color);
                }
            }
        }

        /// <summary>
        /// Gets the next seat after the turning player in ascending slot order that can act.
        /// </summary>
        /// <param name="placing">Prefer seats that still have penguins to place.</param>
        /// <returns>The next player, or the turning player if nobody else can act.</returns>
        private PEPlayer GetNextPlayer(bool placing)
        {
            int current = GetPlayerIndex(turningPlayer);
            for (int i = 1; i <= activePlayers.Length; i++)
            {
                PEPlayer player = activePlayers[(current + i) % activePlayers.Length];
                if (placing ? IsPlacing(player) : player != null && player.IsAbleToMakeATurn)
                    return player;
            }
            return placing ? GetNextPlayer(false) : turningPlayer;
        }

        /// <summary>
        /// If a seat still takes part and has penguins to place.
        /// </summary>
        private bool IsPlacing(PEPlayer player)
        {
            return player != null && player.IsAbleToMakeATurn && player.PlacedPenguinCount < player.Penguins.Length;
        }

        /// <summary>
        /// Gets a player colour no other seat has, the preferred one if possible.
        /// </summary>
        private Color GetFreeColor(int index, Color preferred)
        {
            foreach (Color color in new Color[] { preferred, PEGame.PlayerColor_Red, PEGame.PlayerColor_Blue, PEGame.PlayerColor_Green, PEGame.PlayerColor_Yellow })
            {
                bool isUsed = color == Color.Black;
                for (int i = 0; i < activePlayers.Length; i++)
                    if (i != index && activePlayers[i] != null && activePlayers[i].Color == color)
                        isUsed = true;
                if (!isUsed)
                    return color;
            }
            return preferred;
        }

        /// <summary>
        /// Creates an AI player from a slot's settings.
        /// </summary>
        private PEAIPlayer CreateAIPlayer(PESettings.Player setting)
        {
            PEAIPlayer player = new PEAIPlayer(game, setting.name);
            player.Difficulty = (ushort)(setting.difficulty + 1);
            player.Color = setting.color;
            return player;
        }

        /// <summary>
        /// Gives every controller its local player: a signed-in player where a profile is signed
        /// in, else a local player for the keyboard and mouse (PlayerIndex.One) and every
        /// connected pad.
        /// </summary>
        private void UpdateLocalPlayers()
        {
            for (int i = 0; i < localPlayers.Length; i++)
            {
                SignedInGamer gamer = Gamer.SignedInGamers[(PlayerIndex)i];
                if (gamer != null)
                {
                    if (!(localPlayers[i] is PESignedInPlayer) || (localPlayers[i] as PESignedInPlayer).SignedInGamer != gamer)
                        localPlayers[i] = new PESignedInPlayer(game, gamer);
                }
                else if (i == 0 || game.guiManager.CurrentGamePadStates[i].IsConnected)
                {
                    if (localPlayers[i] == null || localPlayers[i] is PESignedInPlayer)
                        localPlayers[i] = new PELocalPlayer(game, game.settings.players[i].name, (PlayerIndex)i);
                }
                else
                    localPlayers[i] = null;
            }
        }
        #endregion

        #region PROPERTIES
        /// <summary>
        /// The seats (always 4, null = empty slot).
        /// </summary>
        public PEPlayer[] ActivePlayers
        {
            get { return activePlayers; }
        }

        /// <summary>
        /// The number of seats; during a game without network seats whose gamer has left.
        /// </summary>
        public ushort ActivePlayerCount
        {
            get
            {
                ushort count = 0;
                foreach (PEPlayer player in activePlayers)
                    if (player != null && (game.logic.State == PELogic.GameState.Menu || !(player is PENetworkPlayer) || (player as PENetworkPlayer).NetworkGamer != null))
                        count++;
                return count;
            }
        }

        /// <summary>
        /// The local players, indexed by PlayerIndex (null = no player at that controller).
        /// </summary>
        public PEPlayer[] LocalPlayers
        {
            get { return localPlayers; }
        }

        /// <summary>
        /// The player whose turn it is.
        /// </summary>
        public PEPlayer TurningPlayer
        {
            get { return turningPlayer; }
        }

        /// <summary>
        /// The penguins of every player in the current game.
        /// </summary>
        public ushort PenguinsPerPlayer
        {
            get { return penguinsPerPlayer; }
        }

        /// <summary>
        /// If no seat that takes part has a penguin left to place.
        /// </summary>
        public bool IsAllPenguinsPlaced
        {
            get { return !Array.Exists(activePlayers, IsPlacing); }
        }

        /// <summary>
        /// If any seat can still make a turn.
        /// </summary>
        public bool IsActivePlayerLeft
        {
            get { return Array.Exists(activePlayers, delegate(PEPlayer p) { return p != null && p.IsAbleToMakeATurn; }); }
        }

        /// <summary>
        /// The penguin of the last turn.
        /// </summary>
        public PEPenguin PlayedPenguin
        {
            get { return playedPenguin; }
        }

        /// <summary>
        /// The hex steps of the last move.
        /// </summary>
        public ushort PlayedDistance
        {
            get { return playedDistance; }
        }
        #endregion
    }
}
