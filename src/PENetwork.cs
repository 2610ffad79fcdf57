/*
 * Runs the game's online multiplayer on an XNA NetworkSession. It finds, joins or creates a
 * two-gamer match, relays lobby choices, and keeps each machine's floe field and turns in step.
 * The host decides: clients send Request messages to the host, which applies them through the
 * player objects and broadcasts the matching Set message for every machine to apply. Find, join
 * and create run asynchronously; isBusy is raised before each Begin call and cleared by the
 * callback on its worker thread, and Update does nothing while it is set. Session events raised
 * inside session.Update feed the player manager and GUI, and SendData and ReceiveData share one
 * packet writer and one reader with a fixed field order per message.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using SkinnedModel;

namespace Packeis
{
    /// <summary>
    /// Apart from the two async callbacks, the methods here read session without locking, so isBusy
    /// is what keeps Update away from a session a callback is still setting up.
    /// </summary>
    public class PENetwork : PEBase
    {
        /// <summary>
        /// Each packet starts with one of these codes written as a ushort, so both ends must agree
        /// on the numbers. SendData lets only clients send Request codes and only the host send Set
        /// codes and InitializeFloeField.
        /// </summary>
        private enum Message : int
        {
            //0000
            Unknown = 0,

            //InitializeFloeField: FieldShape, FloeWidth, FloeHeight, Count of Fishes, Fishcount-array
            InitializeFloeField = 1,

            //RequestAvatarDescription: Data
            RequestAvatarDescription = 2,

            //SetAvatarDescriptions
            SetAvatarDescriptions = 3,

            //RequestPlayerColor: Color
            RequestPlayerColor = 4,

            //SetPlayerColors
            SetPlayerColors = 5,

            //RequestPlacingTurn: Position coordinate
            RequestPlacingTurn = 6,

            //SetPlacingTurn: Player index, Position coordinate
            SetPlacingTurn = 7,

            //RequestPlayingTurn: Penguin index, Position coordinate
            RequestPlayingTurn = 8,

            //SetPlayingTurn: Player index, Penguin index, Position coordinate
            SetPlayingTurn = 9
        }

        /// <summary>
        /// Passed as the state object of BeginFind, BeginJoin and BeginCreate; it is boxed there,
        /// and SessionJoinedOrCreated unboxes it to choose between EndJoin and EndCreate.
        /// </summary>
        private struct AsyncState
        {
            /// <summary>
            /// True only for BeginJoin; false for both find and create.
            /// </summary>
            public bool joinSession;
            public Thread parentThread;
        }

        /// <summary>
        /// Set on the calling thread before each Begin call and cleared on the callback thread;
        /// volatile so the game thread sees the flag cleared only together with the session or list
        /// the callback assigned before clearing it.
        /// </summary>
        private volatile bool isBusy;
        /// <summary>
        /// Stored mute choice, applied to every local and remote gamer pair whenever the property
        /// is set, including the reassignment in GamerJoined.
        /// </summary>
        private bool isVoiceChatMuted;
        /// <summary>
        /// Set when a floe field has been built for the coming match, by the host before its
        /// countdown or by a client on InitializeFloeField. Update clears it the first time it sees
        /// the session Playing, so the GUI switches to the Playing frame once.
        /// </summary>
        private bool floeFieldIsInitialized;

        /// <summary>
        /// Zero means no countdown is running; otherwise it holds the TotalGameTime after which the
        /// host calls StartGame.
        /// </summary>
        private TimeSpan startGameTimer;

        /// <summary>
        /// Null when not in a session. Dispose nulls it, and SessionEnded calls Dispose from inside
        /// session.Update, which is why Update checks for null again after that call.
        /// </summary>
        private NetworkSession session;
        /// <summary>
        /// Raw search results from EndFind, kept until Dispose or a successful BeginJoin disposes
        /// them together with the filtered list built from their entries.
        /// </summary>
        private AvailableNetworkSessionCollection internalAvailableSessions;
        /// <summary>
        /// Only the found sessions in the lobby phase whose floe field shape is in range; exposed
        /// through AvailableSessions.
        /// </summary>
        private List<AvailableNetworkSession> availableSessions;

        /// <summary>
        /// One reader and one writer are reused for every packet; 256 is only their starting
        /// capacity.
        /// </summary>
        private PacketReader packetReader;
        private PacketWriter packetWriter;

        public PENetwork(PEGame game)
            : base(game)
        {
            availableSessions = new List<AvailableNetworkSession>();
            packetReader = new PacketReader(256);
            packetWriter = new PacketWriter(256);
        }

        /// <summary>
        /// Called before finding or creating a session and from SessionEnded. Each part is skipped
        /// when its field is already null, so a second call does nothing more. Players are
        /// rearranged after the session is gone so the player manager rebuilds its slots without
        /// it.
        /// </summary>
        public void Dispose()
        {
            if (session != null)
            {
                session.Dispose();
                session = null;
                game.playerManager.RearrangePlayers();
            }

            if (internalAvailableSessions != null)
            {
                internalAvailableSessions.Dispose();
                internalAvailableSessions = null;
                availableSessions.Clear();
            }
        }

        /// <summary>
        /// Called each frame. It updates the session, which raises the hooked events, then drains
        /// incoming packets for each local gamer and runs the host's start countdown.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            //Make sure session exists and is not still being joined or created
            if (session == null || isBusy) { return; }

            //Update network session
            session.Update();

            //Invalid session
            if (session == null) { return; }

            //Receive network data and decode messages
            foreach (LocalNetworkGamer cGamer in session.LocalGamers)
            {
                // Each local gamer has its own incoming queue, so ReceiveData decides per gamer
                // which packets to act on.
                if (cGamer.IsDataAvailable)
                {
                    ReceiveData(cGamer);
                }
            }

            //Host Control (Start game countdown timer)
            if (session.IsHost &&
                session.SessionState == NetworkSessionState.Lobby &&
                session.IsEveryoneReady &&
                session.AllGamers.Count == session.MaxGamers)
            {
                // Countdown for a full, all-ready lobby (MaxGamers is the 2 set in CreateSession).
                // With TotalGameTime at 10 s, the first qualifying frame builds and broadcasts the
                // floe field and sets the deadline to 12 s; the first qualifying frame after 12 s
                // starts the game. The field goes out before StartGame so clients have it when the
                // session reaches Playing.
                if (startGameTimer == TimeSpan.Zero)
                {
                    game.floeField.Initialize();
                    game.floeField.LoadContent(game.Content);
                    floeFieldIsInitialized = true;

                    // A null recipient broadcasts. session.Host is a local gamer here because
                    // session.IsHost was checked above.
                    SendData(session.Host as LocalNetworkGamer, null, Message.InitializeFloeField, game.floeField);

                    startGameTimer = gameTime.TotalGameTime + new TimeSpan(0,0,2);
                }
                else if (gameTime.TotalGameTime > startGameTimer)
                {
                    // Reset before StartGame so a later return to the lobby starts a fresh
                    // countdown.
                    startGameTimer = TimeSpan.Zero;
                    session.StartGame();
                }
            }

            //Remembering network session state to avoid calling the PEFloeField.BlendIn method twice
            if (floeFieldIsInitialized && session.SessionState == NetworkSessionState.Playing)
            {
                // Clearing the flag right after switching the frame keeps the frame from being set
                // again on every Playing frame.
                game.guiManager.CurrentFrame = PEGUIManager.Frame.Playing;
                floeFieldIsInitialized = false;
            }
        }

        /// <summary>
        /// Starts an async search for player matches that allow up to 4 local gamers, after leaving
        /// any current session. Returns false if another operation is running or BeginFind throws,
        /// and true once the search has started; results arrive in SessionsFound.
        /// </summary>
        public bool FindSessions()
        {
            if (isBusy)
            {
                return false;
            }

            Dispose();

            try
            {
                //Find sessions (Async)
                AsyncState astate = new AsyncState();
                astate.joinSession = false;
                astate.parentThread = Thread.CurrentThread;
                // Raised before BeginFind because the callback can clear it on another thread
                // before BeginFind returns; raising it afterwards could leave it set for good.
                isBusy = true;
                NetworkSession.BeginFind(NetworkSessionType.PlayerMatch, 4, null, new AsyncCallback(SessionsFound), astate);
            }
            catch (Exception)
            {
                // Cleared again because a Begin call that throws starts no operation and so no
                // callback.
                isBusy = false;
                PEGame.Debug("FindSessions failed!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Joins one of the found sessions asynchronously, with joinSession true for the callback.
        /// Unlike find and create it does not call Dispose first, and it releases the search
        /// results only after BeginJoin has started, so a refused call leaves the list for another
        /// attempt.
        /// </summary>
        public bool JoinSession(AvailableNetworkSession availableSession)
        {
            //Check if network is busy or no session has been passed by the method arguments
            if (isBusy || availableSession == null)
            {
                return false;
            }

            try
            {
                //Join existing session (Async)
                AsyncState astate = new AsyncState();
                astate.joinSession = true;
                astate.parentThread = Thread.CurrentThread;
                isBusy = true;
                NetworkSession.BeginJoin(availableSession, new AsyncCallback(SessionJoinedOrCreated), astate);
            }
            catch (Exception)
            {
                isBusy = false;
                PEGame.Debug("JoinSession failed!");
                return false;
            }
            
            //Cleanup
            if (internalAvailableSessions != null)
            {
                internalAvailableSessions.Dispose();
                internalAvailableSessions = null;
                availableSessions.Clear();
            }

            return true;
        }

        /// <summary>
        /// Hosts a new player match asynchronously after leaving any current session; returns false
        /// if busy or if BeginCreate throws.
        /// </summary>
        public bool CreateSession()
        {
            if (isBusy)
            {
                return false;
            }

            Dispose();

            try
            {
                //Create new session (Async)
                AsyncState astate;
                // Property 0 is the phase flag (1 lobby, 0 playing) and property 1 the floe field
                // shape. SessionsFound lists only sessions whose property 0 is 1 and whose
                // property 1 is a valid FieldShape index; GameStarted and GameEnded toggle
                // property 0.
                NetworkSessionProperties sessionProperties = new NetworkSessionProperties();
                sessionProperties[0] = 1; //Lobby phase
                sessionProperties[1] = (int)game.floeField.Shape;
                astate.joinSession = false;
                astate.parentThread = Thread.CurrentThread;
                isBusy = true;
                // Up to 4 local gamers, 2 gamers in all and 0 private slots; Update's countdown
                // waits until AllGamers.Count reaches that 2.
                NetworkSession.BeginCreate(NetworkSessionType.PlayerMatch, 4, 2, 0, sessionProperties, new AsyncCallback(SessionJoinedOrCreated), astate);
            }
            catch (Exception)
            {
                isBusy = false;
                PEGame.Debug("CreateSession failed!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Without a session, or before the player has a network gamer, the color is set locally.
        /// The host sets its own color and broadcasts every slot's color. A client only asks the
        /// host, and its color changes when the host's SetPlayerColors broadcast arrives.
        /// </summary>
        public void RequestColor(PESignedInPlayer signedInPlayer, Color color)
        {
            if (signedInPlayer == null) { return; }
            
            //Workaround
            if (session == null || session.IsDisposed || signedInPlayer.LocalNetworkGamer == null)
            {
                signedInPlayer.Color = color;
                return;
            }

            if (signedInPlayer.LocalNetworkGamer.IsHost)
            {
                signedInPlayer.Color = color;

                SendData(signedInPlayer.LocalNetworkGamer, null, Message.SetPlayerColors);
            }
            else
            {
                SendData(signedInPlayer.LocalNetworkGamer, session.Host, Message.RequestPlayerColor, color);
            }
        }

        /// <summary>
        /// Same routing for placing a penguin. Offline it is applied locally; the host broadcasts
        /// only when SetPlacingTurn accepts the floe; a client sends just the coordinate to the
        /// host. Nothing is sent when the player has no slot index or the floe has no coordinate.
        /// </summary>
        public void RequestPlacingTurn(PESignedInPlayer signedInPlayer, PEPlayableFloe floe)
        {
            if (signedInPlayer == null || floe == null) { return; }

            //Workaround
            if (session == null || session.IsDisposed || signedInPlayer.LocalNetworkGamer == null)
            {
                signedInPlayer.SetPlacingTurn(floe);
                return;
            }

            short playerIndex = (short)game.playerManager.GetPlayerIndex(signedInPlayer);
            Point coordinate = game.floeField.GetCoordinate(floe);

            // A coordinate of (-1, -1) is treated as a floe that is not in the field.
            if (playerIndex >= 0 && coordinate != new Point(-1, -1))
            {
                if (signedInPlayer.LocalNetworkGamer.IsHost)
                {
                    if (signedInPlayer.SetPlacingTurn(floe))
                    {
                        // The broadcast carries the player index so every machine applies the turn
                        // to the same slot.
                        SendData(signedInPlayer.LocalNetworkGamer, null, Message.SetPlacingTurn, playerIndex, coordinate);
                    }
                }
                else
                {
                    // No player index is sent; the host takes it from the sender's slot in
                    // ReceiveData.
                    SendData(signedInPlayer.LocalNetworkGamer, session.Host, Message.RequestPlacingTurn, coordinate);
                }
            }
        }

        /// <summary>
        /// Same routing for moving a penguin, which is identified on the wire by its position in
        /// the player's Penguins array.
        /// </summary>
        public void RequestPlayingTurn(PESignedInPlayer signedInPlayer, PEPenguin penguin, PEPlayableFloe floe)
        {
            if (signedInPlayer == null || penguin == null || floe == null) { return; }

            //Workaround
            if (session == null || session.IsDisposed || signedInPlayer.LocalNetworkGamer == null)
            {
                signedInPlayer.SetPlayingTurn(penguin, floe);
                return;
            }

            short playerIndex = (short)game.playerManager.GetPlayerIndex(signedInPlayer);
            short penguinIndex = -1;
            Point coordinate = game.floeField.GetCoordinate(floe);

            // Search by reference: with Penguins {a, b, c} and penguin b the index is 1. It stays
            // -1 for a penguin of another player, and then nothing is sent.
            for (short i = 0; i < signedInPlayer.Penguins.Length; ++i)
            {
                if (signedInPlayer.Penguins[i] == penguin)
                {
                    penguinIndex = i;
                    break;
                }
            }
            
            if (playerIndex >= 0 && penguinIndex >= 0 && coordinate != new Point(-1, -1))
            {
                if (signedInPlayer.LocalNetworkGamer.IsHost)
                {
                    if (signedInPlayer.SetPlayingTurn(penguin, floe))
                    {
                        SendData(signedInPlayer.LocalNetworkGamer, null, Message.SetPlayingTurn, playerIndex, penguinIndex, coordinate);
                    }
                }
                else
                {
                    SendData(signedInPlayer.LocalNetworkGamer, session.Host, Message.RequestPlayingTurn, penguinIndex, coordinate);
                }
            }
        }

        /// <summary>
        /// Reads every packet queued for one local gamer and acts on it by role: a client applies
        /// the host's Set messages, and the host applies clients' Request messages and broadcasts
        /// the result. Only the host gamer and the first gamer of any other machine act, so a
        /// broadcast that reaches several local gamers on one machine is applied once. Payloads are
        /// read in the order SendData writes them.
        /// </summary>
        private void ReceiveData(LocalNetworkGamer recipient)
        {
            if (recipient == null || recipient.Tag == null || !(recipient.Tag is PESignedInPlayer))
            {
                PEGame.Debug("Invalid ReceiveData() call!");
                return;
            }

            NetworkGamer sender;

            // Set from the sender's slot for each packet in the validity check below; host
            // messages then replace it with the player index in their payload.
            short senderIndex = -1;
            short penguinIndex = -1;

            ushort loop;

            PEPenguin penguin = null;

            // Each call fills packetReader with the next packet and returns its byte count; the
            // loop ends at 0 when the queue is empty.
            while (recipient.ReceiveData(packetReader, out sender) > 0)
            {
                //Ignore Data from self
                if (recipient != sender)
                {
                    //If the recipient is not the host and doesn't share an xbox with the host, ignore
                    if (!recipient.IsHost && recipient.Machine.Gamers[0] != recipient)
                    {
                        PEGame.Trace("Ignoring Packet from " + sender.Gamertag + " to " + recipient.Gamertag + " because he is not responsible on this machine!");
                    }
                    //Invalid player
                    else if (sender == null || (senderIndex = (short)game.playerManager.GetPlayerIndex(sender.Tag as PEPlayer)) < 0)
                    {
                        //This should never happen because Fragging is disabled
                        PEGame.Debug("Received Message from unknown Player!");
                    }
                    //Valid Player
                    else
                    {
                        PEPlayableFloe floe;
                        Point position;
                        Message message;
                        int length;

                        //Filter all messages from the host
                        if (!recipient.IsHost && sender.IsHost)
                        {
                            // The first ushort is the message code; an unknown code goes to
                            // default, and the rest of that packet is left unread when the next
                            // ReceiveData refills the reader.
                            message = (Message)packetReader.ReadUInt16();
                            switch (message)
                            {
                                //InitializeFloeField: FieldShape, FloeWidth, FloeHeight, Count of Fishes, Fishcount-array
                                case Message.InitializeFloeField:
                                    // Shape, width, height and fish count are read as ushorts in
                                    // the order SendData writes them.
                                    game.floeField.Shape = (PEFloeField.FieldShape)packetReader.ReadUInt16();
                                    ushort width = packetReader.ReadUInt16();
                                    ushort height = packetReader.ReadUInt16();
                                    ushort fishCount = packetReader.ReadUInt16();
                                    // Each fish count takes one byte, so more counts than bytes
                                    // left means a damaged packet; with 6 bytes left and fishCount
                                    // 8 the field is not rebuilt.
                                    if (fishCount > packetReader.Length - packetReader.Position)
                                    {
                                        PEGame.Debug("Invalid floe field data received from host: " + sender.Gamertag);
                                        break;
                                    }
                                    sbyte[] fishCountArray = new sbyte[fishCount];
                                    for (loop = 0; loop < fishCountArray.Length; ++loop)
                                        fishCountArray[loop] = packetReader.ReadSByte();
                                    game.floeField.Initialize(width, height, fishCountArray);
                                    game.floeField.LoadContent(game.Content);
                                    // Lets Update switch to the Playing frame once the host starts
                                    // the game.
                                    floeFieldIsInitialized = true;
                                    break;

                                //SetAvatarDescriptions
                                case Message.SetAvatarDescriptions:
                                    // One length-prefixed entry per player slot in the host's slot
                                    // order, so this machine's ActivePlayers must have the same
                                    // slots. A length of 0 keeps the current description.
                                    foreach (PEPlayer player in game.playerManager.ActivePlayers)
                                    {
                                        length = packetReader.ReadInt32();
                                        if (length < 0 || length > packetReader.Length - packetReader.Position)
                                        {
                                            PEGame.Debug("Invalid avatar data received from host: " + sender.Gamertag);
                                            // This break leaves only the foreach, so the remaining
                                            // slots are not read.
                                            break;
                                        }

                                        // Only network players take the received description;
                                        // entries for other slots are read and thrown away so the
                                        // following entries stay aligned.
                                        if (player != null && player is PENetworkPlayer)
                                        {
                                            if (length > 0)
                                                player.AvatarDescription = new AvatarDescription(packetReader.ReadBytes(length));
                                        }
                                        else
                                        {
                                            packetReader.ReadBytes(length);
                                        }
                                    }
                                    break;

                                //SetPlayerColors
                                case Message.SetPlayerColors:
                                    // One color per slot, with empty slots written as black by the
                                    // host; reading a color for a null slot keeps the following
                                    // colors aligned.
                                    foreach (PEPlayer player in game.playerManager.ActivePlayers)
                                    {
                                        if (player != null)
                                            player.Color = packetReader.ReadColor();
                                        else
                                            packetReader.ReadColor();
                                    }

                                    //Refresh PlayerSetupFrame UI if visible
                                    if (game.guiManager.CurrentFrame == PEGUIManager.Frame.PlayerSetup)
                                        (game.guiManager.GetFrame(PEGUIManager.Frame.PlayerSetup) as PEPlayerSetupFrame).UpdatePlayers();

                                    break;

                                //SetPlacingTurn: Player index, Position coordinate
                                case Message.SetPlacingTurn:
                                    // The payload names the player slot; an index outside
                                    // ActivePlayers or an empty slot is ignored.
                                    senderIndex = packetReader.ReadInt16();
                                    // X then Y, each an int, as SendData writes them.
                                    floe = game.floeField.GetFloe(new Point(packetReader.ReadInt32(), packetReader.ReadInt32()));

                                    if (senderIndex >= 0 && senderIndex < game.playerManager.ActivePlayers.Length && game.playerManager.ActivePlayers[senderIndex] != null)
                                    {
                                        game.playerManager.ActivePlayers[senderIndex].SetPlacingTurn(floe);
                                    }
                                    break;

                                //SetPlayingTurn: Player index, Penguin index, Position coordinate
                                case Message.SetPlayingTurn:
                                    senderIndex = packetReader.ReadInt16();
                                    penguinIndex = packetReader.ReadInt16();
                                    floe = game.floeField.GetFloe(new Point(packetReader.ReadInt32(), packetReader.ReadInt32()));

                                    // Both indexes are checked against this machine's arrays
                                    // before the turn is applied.
                                    if (senderIndex >= 0 && senderIndex < game.playerManager.ActivePlayers.Length && game.playerManager.ActivePlayers[senderIndex] != null && penguinIndex >= 0 && penguinIndex < game.playerManager.ActivePlayers[senderIndex].Penguins.Length)
                                    {
                                        game.playerManager.ActivePlayers[senderIndex].SetPlayingTurn(game.playerManager.ActivePlayers[senderIndex].Penguins[penguinIndex], floe);
                                    }
                                    break;

                                default:
                                    PEGame.Debug("Unknown Data received from host: " + sender.Gamertag);
                                    break;
                            }
                        }

                        //Filter all messages from remote clients and local players (!bz because local Gamers share the client machine)
                        else if (recipient.IsHost && !sender.IsHost)
                        {
                            message = (Message)packetReader.ReadUInt16();
                            switch (message)
                            {
                                //RequestAvatarDescription
                                case Message.RequestAvatarDescription:
                                    // The length is checked against the bytes left; a zero or
                                    // out-of-range length keeps the sender's description, but all
                                    // descriptions are still broadcast, so the new client receives
                                    // everyone else's.
                                    length = packetReader.ReadInt32();
                                    if (length > 0 && length <= packetReader.Length - packetReader.Position)
                                        (sender.Tag as PEPlayer).AvatarDescription = new AvatarDescription(packetReader.ReadBytes(length));
                                    SendData(recipient, null, Message.SetAvatarDescriptions);
                                    break;

                                //RequestPlayerColor: Color
                                case Message.RequestPlayerColor:
                                    (sender.Tag as PEPlayer).Color = packetReader.ReadColor();
                                    // After storing the requested color, every slot's color is
                                    // broadcast so all machines agree.
                                    SendData(recipient, null, Message.SetPlayerColors);

                                    //Refresh PlayerSetupFrame UI if visible
                                    if (game.guiManager.CurrentFrame == PEGUIManager.Frame.PlayerSetup)
                                        (game.guiManager.GetFrame(PEGUIManager.Frame.PlayerSetup) as PEPlayerSetupFrame).UpdatePlayers();
                                    break;

                                //RequestPlacingTurn: Position coordinate
                                case Message.RequestPlacingTurn:
                                    // The host checks the turn itself and broadcasts it only when
                                    // SetPlacingTurn accepts it, using the sender's slot index
                                    // from the validity check, so a refused request changes
                                    // nothing on any machine.
                                    position = new Point(packetReader.ReadInt32(), packetReader.ReadInt32());
                                    floe = game.floeField.GetFloe(position);
                                    if (((sender.Tag as PEPlayer).SetPlacingTurn(floe)))
                                    {
                                        SendData(recipient, null, Message.SetPlacingTurn, senderIndex, position);
                                    }
                                    break;

                                //RequestPlayingTurn: Penguin index, Position coordinate
                                case Message.RequestPlayingTurn:
                                    penguinIndex = packetReader.ReadInt16();
                                    position = new Point(packetReader.ReadInt32(), packetReader.ReadInt32());
                                    floe = game.floeField.GetFloe(position);
                                    // The index is range-checked against the sender's Penguins
                                    // before the penguin is looked up.
                                    if (penguinIndex >= 0 && penguinIndex < (sender.Tag as PEPlayer).Penguins.Length)
                                    {
                                        penguin = (sender.Tag as PEPlayer).Penguins[penguinIndex];
                                    }
                                    if ((sender.Tag as PEPlayer).SetPlayingTurn(penguin, floe))
                                    {
                                        SendData(recipient, null, Message.SetPlayingTurn, senderIndex, penguinIndex, position);
                                    }
                                    break;

                                default:
                                    PEGame.Debug("Unknown Data received from client: " + sender.Gamertag);
                                    break;
                            }
                        }

                        //Methods NEVER should come here
                        else
                        {
                            PEGame.Debug("Rejected Data received from " + sender.Gamertag + " to " + recipient.Gamertag + " because non of both is a host!");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one message into the shared packetWriter and sends it reliable and in order, to
        /// one recipient or, with a null recipient, to every gamer. The host may send only Set
        /// messages and InitializeFloeField, clients only Request messages; any other code is
        /// dropped with a debug line. The data arguments must match each case in count and type, or
        /// an ArgumentException or invalid cast ends the call.
        /// </summary>
        private void SendData(LocalNetworkGamer sender, NetworkGamer recipient, Message message, params object[] data)
        {
            if (sender == null || sender.Tag == null || !(sender.Tag is PESignedInPlayer) || (recipient != null && recipient.Tag == null))
            {
                PEGame.Debug("Invalid SendData() call!");
                return;
            }

            // The code is written before the role check; the default cases rewind the writer so it
            // is not sent.
            packetWriter.Write((ushort)message);

            //Host may send everything
            if (sender.IsHost)
            {
                switch (message)
                {
                    //InitializeFloeField: FieldShape, FloeWidth, FloeHeight, Count of Fishes, Fishcount-array
                    case Message.InitializeFloeField:
                        // The field's shape, width and height are written, then the fish count
                        // array length as a ushort and one sbyte per entry.
                        if (data == null || data.Length != 1) { throw new ArgumentException("Wrong argument count for this message"); }
                        packetWriter.Write((ushort)(data[0] as PEFloeField).Shape);
                        packetWriter.Write((data[0] as PEFloeField).Width);
                        packetWriter.Write((data[0] as PEFloeField).Height);
                        sbyte[] fishCountArray = (data[0] as PEFloeField).GetFishCountArray();
                        packetWriter.Write((ushort)fishCountArray.Length);
                        for (ushort loop = 0; loop < fishCountArray.Length; ++loop)
                            packetWriter.Write(fishCountArray[loop]);
                        break;

                    //SetAvatarDescriptions
                    case Message.SetAvatarDescriptions:
                        // Descriptions come from ActivePlayers, not from data. Each slot gets its
                        // byte length and bytes, or a length of 0 when the slot is empty or its
                        // description is invalid.
                        if ((data != null && data.Length != 0)) { throw new ArgumentException("Wrong argument count for this message"); }
                        foreach (PEPlayer player in game.playerManager.ActivePlayers)
                        {
                            if (player != null && player.AvatarDescription != null && player.AvatarDescription.IsValid)
                            {
                                packetWriter.Write(player.AvatarDescription.Description.Length);
                                packetWriter.Write(player.AvatarDescription.Description);
                            }
                            else
                            {
                                packetWriter.Write((int)0);
                            }
                        }
                        break;

                    //SetPlayerColors
                    case Message.SetPlayerColors:
                        if ((data != null && data.Length != 0)) { throw new ArgumentException("Wrong argument count for this message"); }
                        foreach (PEPlayer player in game.playerManager.ActivePlayers)
                        {
                            if (player != null)
                            {
                                packetWriter.Write(player.Color);
                            }
                            else
                            {
                                // Black fills empty slots so the receiver finds exactly one color
                                // per slot.
                                packetWriter.Write(Color.Black);
                            }
                        }
                        break;

                    //SetPlacingTurn: Player index, Position coordinate
                    case Message.SetPlacingTurn:
                        if (data == null || data.Length != 2) { throw new ArgumentException("Wrong argument count for this message"); }
                        // data[0] must be a boxed short, as the callers pass it; a boxed int would
                        // throw on this unboxing cast.
                        packetWriter.Write((short)data[0]);
                        packetWriter.Write(((Point)data[1]).X);
                        packetWriter.Write(((Point)data[1]).Y);
                        break;

                    //SetPlayingTurn: Player index, Penguin index, Position coordinate
                    case Message.SetPlayingTurn:
                        if (data == null || data.Length != 3) { throw new ArgumentException("Wrong argument count for this message"); }
                        packetWriter.Write((short)data[0]);
                        packetWriter.Write((short)data[1]);
                        packetWriter.Write(((Point)data[2]).X);
                        packetWriter.Write(((Point)data[2]).Y);
                        break;

                    default:
                        // Moves the write position back by the length written, which with only the
                        // two-byte code written is 2 - 2 = 0, so the next message overwrites the
                        // code.
                        packetWriter.Position -= packetWriter.Length;
                        PEGame.Debug("Host is trying to send an invalid message: " + message.ToString());
                        return;
                }
            }

            //Clients may send requests
            else
            {
                switch (message)
                {
                    //RequestAvatarDescription
                    case Message.RequestAvatarDescription:
                        if (data == null || data.Length != 1) { throw new ArgumentException("Wrong argument count for this message"); }
                        // A null description is sent as length 0, which the host treats as no
                        // change.
                        if (data[0] != null)
                        {
                            packetWriter.Write((data[0] as AvatarDescription).Description.Length);
                            packetWriter.Write((data[0] as AvatarDescription).Description);
                        }
                        else
                        {
                            packetWriter.Write((int)0);
                        }
                        break;

                    //RequestPlayerColor: Color
                    case Message.RequestPlayerColor:
                        if (data == null || data.Length != 1) { throw new ArgumentException("Wrong argument count for this message"); }
                        packetWriter.Write((Color)data[0]);
                        break;

                    //RequestPlacingTurn: Position coordinate
                    case Message.RequestPlacingTurn:
                        if (data == null || data.Length != 1) { throw new ArgumentException("Wrong argument count for this message"); }
                        packetWriter.Write(((Point)data[0]).X);
                        packetWriter.Write(((Point)data[0]).Y);
                        break;

                    //RequestPlayingTurn: Penguin index, Position coordinate,
                    case Message.RequestPlayingTurn:
                        if (data == null || data.Length != 2) { throw new ArgumentException("Wrong argument count for this message"); }
                        // The penguin index must be a boxed short, the type ReceiveData reads back
                        // with ReadInt16.
                        packetWriter.Write((short)data[0]);
                        packetWriter.Write(((Point)data[1]).X);
                        packetWriter.Write(((Point)data[1]).Y);
                        break;

                    default:
                        packetWriter.Position -= packetWriter.Length;
                        PEGame.Debug("Client is trying to send an invalid message: " + message.ToString());
                        return;
                }
            }

            //Broadcast or send to host
            if (recipient != null)
                sender.SendData(packetWriter, SendDataOptions.ReliableInOrder, recipient);
            else
                sender.SendData(packetWriter, SendDataOptions.ReliableInOrder);
        }

        /// <summary>
        /// BeginFind callback, run on a worker thread. It keeps only sessions whose property 0 is 1
        /// and whose property 1 lies from 0 to N-1 for a FieldShape with N values, so matches in
        /// play and unknown shapes are not listed. A failing EndFind leaves the list as Dispose
        /// emptied it and still clears isBusy.
        /// </summary>
        private void SessionsFound(IAsyncResult ar)
        {
            try
            {
                // With no state there is nothing to finish, but the flag is cleared so later find,
                // join or create calls are not blocked.
                if (ar.AsyncState == null) { isBusy = false; return; }

                int enumLength = PEGame.GetEnumValues(typeof(PEFloeField.FieldShape)).Length;
                try
                {
                    internalAvailableSessions = NetworkSession.EndFind(ar);
                    availableSessions.Clear();
                    foreach (AvailableNetworkSession session in internalAvailableSessions)
                    {
                        if (session.SessionProperties[0].HasValue &&
                            session.SessionProperties[0].Value == 1 &&
                            session.SessionProperties[1].HasValue &&
                            session.SessionProperties[1].Value >= 0 &&
                            session.SessionProperties[1].Value < enumLength)
                            availableSessions.Add(session);
                    }
                }
                catch (Exception)
                {
                    PEGame.Debug("SessionsFound failed!");
                }
                // Only now, with the list filled, may the game thread read it.
                isBusy = false;
            }
            catch(Exception exception)
            {
                // Stored in game.exception rather than left to escape on the callback thread; the
                // event handlers below do the same.
                game.exception = exception;
            }
        }

        /// <summary>
        /// Runs on the callback thread; the events hooked here are later raised from session.Update
        /// on the game thread, which waits until isBusy is cleared.
        /// </summary>
        private void SessionJoinedOrCreated(IAsyncResult ar)
        {
            try
            {
                if (ar.AsyncState == null) { isBusy = false; return; }

                try
                {
                    // The boxed AsyncState is unboxed through a nullable cast; joinSession true
                    // means the call came from JoinSession.
                    if ((ar.AsyncState as AsyncState?).Value.joinSession)
                    {
                        session = NetworkSession.EndJoin(ar);
                    }
                    else
                    {
                        session = NetworkSession.EndCreate(ar);
                    }

                    // Only on the host: another gamer may take over hosting if the host leaves,
                    // and no one can join once the game has started.
                    if (session.IsHost)
                    {
                        session.AllowHostMigration = true;
                        session.AllowJoinInProgress = false;
                    }

                    session.GamerJoined += new EventHandler<GamerJoinedEventArgs>(GamerJoined);
                    session.GamerLeft += new EventHandler<GamerLeftEventArgs>(GamerLeft);
                    session.HostChanged += new EventHandler<HostChangedEventArgs>(HostChanged);
                    session.GameStarted += new EventHandler<GameStartedEventArgs>(GameStarted);
                    session.GameEnded += new EventHandler<GameEndedEventArgs>(GameEnded);
                    session.SessionEnded += new EventHandler<NetworkSessionEndedEventArgs>(SessionEnded);

                    // Host and joining client both move to the player setup frame once the session
                    // exists; on failure the frame stays as it was.
                    game.guiManager.CurrentFrame = PEGUIManager.Frame.PlayerSetup;

                }
                catch (Exception)
                {
                    PEGame.Debug("SessionJoinedOrCreated failed!");
                }
                // Only now, with its events hooked, may the game thread update the session.
                isBusy = false;
            }
            catch(Exception exception)
            {
                game.exception = exception;
            }
        }

        /// <summary>
        /// Raised from session.Update for every gamer entering, local ones included. A remote gamer
        /// gets a new PENetworkPlayer; a local gamer is linked to the PESignedInPlayer stored in
        /// its SignedInGamer's Tag. Then slots are rearranged, voice settings reapplied, colors
        /// broadcast by the host and avatars sent to the host.
        /// </summary>
        private void GamerJoined(object sender, GamerJoinedEventArgs e)
        {
            try
            {
                if (!e.Gamer.IsLocal)
                {
                    new PENetworkPlayer(game, e.Gamer);
                    PEGame.Trace("Network Gamer joined Game: " + e.Gamer.Gamertag);
                }
                else
                {
                    if ((e.Gamer as LocalNetworkGamer).SignedInGamer != null && (e.Gamer as LocalNetworkGamer).SignedInGamer.Tag != null && (e.Gamer as LocalNetworkGamer).SignedInGamer.Tag is PESignedInPlayer)
                    {
                        ((e.Gamer as LocalNetworkGamer).SignedInGamer.Tag as PESignedInPlayer).LocalNetworkGamer = (e.Gamer as LocalNetworkGamer);
                    }
                    PEGame.Trace("Local Gamer joined Game: " + e.Gamer.Gamertag);
                }

                game.playerManager.RearrangePlayers();
                // Reassigning the property runs its setter, which applies the stored mute choice
                // to the new gamer pairs.
                IsVoiceChatMuted = IsVoiceChatMuted;

                if (session.IsHost)
                {
                    // The host broadcasts all colors again so the newcomer receives the current
                    // ones.
                    SendData(session.Host as LocalNetworkGamer, null, Message.SetPlayerColors);
                }

                if (e.Gamer.IsLocal && e.Gamer != session.Host)
                {
                    // A local gamer other than the host sends its avatar description to the host,
                    // which stores it and broadcasts every description back.
                    SendData(e.Gamer as LocalNetworkGamer, session.Host, Message.RequestAvatarDescription, (e.Gamer.Tag as PEPlayer).AvatarDescription);
                }
            }
            catch(Exception exception)
            {
                game.exception = exception;
            }
        }

        /// <summary>
        /// Unlinks the leaving gamer from its player object. Outside the menu, its penguins turn
        /// sad, and a host left alone goes back to player setup with sound and voice restored, the
        /// field blended out and players reset. In the menu only the slots are rearranged.
        /// </summary>
        private void GamerLeft(object sender, GamerLeftEventArgs e)
        {
            try
            {
                if (!e.Gamer.IsLocal)
                {
                    if (e.Gamer.Tag != null && e.Gamer.Tag is PENetworkPlayer)
                    {
                        (e.Gamer.Tag as PENetworkPlayer).NetworkGamer = null;
                    }
                    PEGame.Trace("Network Gamer left Game: " + e.Gamer.Gamertag);
                }
                else
                {
                    if (e.Gamer.Tag != null && e.Gamer.Tag is PESignedInPlayer)
                    {
                        (e.Gamer.Tag as PESignedInPlayer).LocalNetworkGamer = null;
                    }
                    PEGame.Trace("Local Gamer left Game: " + e.Gamer.Gamertag);
                }

                if (game.logic.State != PELogic.GameState.Menu)
                {
                    //Let the penguins get sad
                    if (game.logic.State != PELogic.GameState.Menu && e.Gamer.Tag != null && (e.Gamer.Tag as PEPlayer).Penguins != null)
                    {
                        foreach (PEPenguin penguin in (e.Gamer.Tag as PEPlayer).Penguins)
                        {
                            penguin.DoBeSad();
                        }
                    }

                    //Return to main menu if someone has left and host only realizes it somewhere in the game
                    if (session.IsHost && session.AllGamers.Count <= 1)
                    {
                        game.logic.State = PELogic.GameState.Menu;
                        game.soundSystem.IsMuted = false;
                        // Voice is unmuted only when the voice chat setting allows it.
                        game.network.IsVoiceChatMuted = !game.settings.network.voiceChat;
                        game.floeField.BlendOut();
                        game.playerManager.Reset();
                        game.guiManager.ShowToast(game.rm.GetString("Toast_ConnectionLost"));
                        game.guiManager.CurrentFrame = PEGUIManager.Frame.PlayerSetup;
                        // Ending the game puts the session back into the lobby, which leads to
                        // GameEnded setting property 0 back to 1.
                        if (session.IsHost) { session.EndGame(); }
                    }
                }

                //No game countdowns have to be stopped, neither the host nor the clients have started the game and no penguins have to to be updated
                //In case the local gamer leaves the penguins and the playerlist will be updated above or none of these is necessary
                else
                {
                    game.playerManager.RearrangePlayers();
                }
            }
            catch(Exception exception)
            {
                game.exception = exception;
            }
        }

        /// <summary>
        /// Slots are rearranged only outside play, so the player order stays fixed during a match.
        /// </summary>
        private void HostChanged(object sender, HostChangedEventArgs e)
        {
            try
            {
                if (session.SessionState != NetworkSessionState.Playing)
                {
                    game.playerManager.RearrangePlayers();
                }
                PEGame.Trace("Host changed! New Host: " + session.Host.Gamertag);
            }
            catch (Exception exception)
            {
                game.exception = exception;
            }
        }

        /// <summary>
        /// Raised on each machine when the game starts. The host sets property 0 to 0 so
        /// SessionsFound filters this session out of searches, and the players are then set up for
        /// the match.
        /// </summary>
        private void GameStarted(object sender, GameStartedEventArgs e)
        {
            try
            {
                if (session.IsHost)
                {
                    session.SessionProperties[0] = 0; //Game playing phase
                }

                game.playerManager.InitializePlayers();

                PEGame.Trace("Game started!");
            }
            catch (Exception exception)
            {
                game.exception = exception;
            }
        }

        /// <summary>
        /// Rearranges the slots for the lobby; the host sets property 0 back to 1 so searches list
        /// the session again.
        /// </summary>
        private void GameEnded(object sender, GameEndedEventArgs e)
        {
            try
            {
                game.playerManager.RearrangePlayers();

                if (session.IsHost)
                {
                    session.SessionProperties[0] = 1; //Game lobby phase
                }

                PEGame.Trace("Game ended!");
            }
            catch (Exception exception)
            {
                game.exception = exception;
            }
        }

        /// <summary>
        /// Raised when the session closes for this machine. Outside the menu it goes back to the
        /// multiplayer frame with sound and voice restored and a connection lost toast. Dispose
        /// then nulls session, so the second null check in Update ends that frame's work.
        /// </summary>
        private void SessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            try
            {
                //Display message if game has been interrupted
                if (game.logic.State != PELogic.GameState.Menu)
                {
                    game.logic.State = PELogic.GameState.Menu;
                    game.soundSystem.IsMuted = false;
                    game.network.IsVoiceChatMuted = !game.settings.network.voiceChat;
                    game.floeField.BlendOut();
                    game.playerManager.Reset();
                    game.guiManager.ShowToast(game.rm.GetString("Toast_ConnectionLost"));
                    game.guiManager.CurrentFrame = PEGUIManager.Frame.Multiplayer;
                }

                Dispose();

                PEGame.Trace("Sesson ended!");
            }
            catch (Exception exception)
            {
                game.exception = exception;
            }
        }

        /// <summary>
        /// True while a find, join or create is in progress.
        /// </summary>
        public bool IsBusy
        {
            get { return this.isBusy; }
        }

        public NetworkSession Session
        {
            get { return session; }
        }

        /// <summary>
        /// Filtered results of the last search; emptied by Dispose and after a join starts.
        /// </summary>
        public List<AvailableNetworkSession> AvailableSessions
        {
            get { return availableSessions; }
        }

        /// <summary>
        /// The value is stored first so it can be applied again later, even while there is no
        /// session.
        /// </summary>
        public bool IsVoiceChatMuted
        {
            get { return isVoiceChatMuted; }
            set
            {
                this.isVoiceChatMuted = value;
                if (session != null && !session.IsDisposed)
                {
                    // Voice sending is set for each local and remote pair still in the session;
                    // with 2 local gamers and 1 remote gamer that is 2 calls.
                    foreach (LocalNetworkGamer local in session.LocalGamers)
                    {
                        foreach (NetworkGamer remote in session.RemoteGamers)
                        {
                            if (!remote.IsDisposed && !remote.HasLeftSession)
                            {
                                local.EnableSendVoice(remote, !isVoiceChatMuted);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only with a session holding at least one local gamer, all of them ready; the setter
        /// marks every local gamer at once. Update's countdown also needs IsEveryoneReady for the
        /// whole session.
        /// </summary>
        public bool IsLocalPlayersReady
        {
            get
            {
                if (session == null || session.IsDisposed || session.LocalGamers.Count <= 0)
                {
                    return false;
                }
                foreach (NetworkGamer gamer in session.LocalGamers)
                {
                    if (!gamer.IsReady)
                    {
                        return false;
                    }
                }
                return true;
            }
            set
            {
                if (session == null || session.IsDisposed)
                {
                    return;
                }
                foreach (NetworkGamer gamer in session.LocalGamers)
                {
                    gamer.IsReady = value;
                }
            }
        }
    }
}
