using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace Packeis.Tests
{
    /// <summary>
    /// Online play: the multiplayer lobby and PENetwork's protocol against a bare session on
    /// loopback.
    /// </summary>
    [Collection("Game")]
    public class OnlineJobsTests : IDisposable
    {
        private readonly GameFixture fixture;
        private readonly PEGame game;
        private readonly SignedInGamerCollection savedGamers = Gamer.SignedInGamers;
        private readonly string savedPort = Environment.GetEnvironmentVariable("PACKEIS_NET_PORT");
        private readonly PacketReader reader = new PacketReader(256);
        private readonly List<byte[]> received = new List<byte[]>();
        private NetworkSession other;

        public OnlineJobsTests(GameFixture fixture)
        {
            this.fixture = fixture;
            game = fixture.Game;
            Assert.Equal(PEGUIManager.Frame.MainMenu, fixture.Run(() => game.guiManager.CurrentFrame));
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Environment.SetEnvironmentVariable("PACKEIS_NET_PORT", ((IPEndPoint)free.LocalEndpoint).Port.ToString());
            free.Stop();
            Guide.ShowSignIn(1, true);
            fixture.WaitUntil(() => game.playerManager.LocalPlayers[0] is PESignedInPlayer, 30);
            // Controls take clicks only in the active window; without a window manager nothing
            // gives it the keyboard focus, so the test does, as a user's click on it would.
            fixture.Run(() => SDL_SetWindowInputFocus(game.Window.Handle));
            fixture.WaitUntil(() => game.IsActive, 30);
            // The purchase check stays: only these tests play the full version, signed in. The
            // trial is lifted last, as Dispose (which restores it) runs only after a setup that held.
            Guide.SimulateTrialMode = false;
        }

        [DllImport("libSDL2-2.0.so.0")]
        private static extern int SDL_SetWindowInputFocus(IntPtr window);

        public void Dispose()
        {
            fixture.Run(() =>
            {
                if (other != null)
                    other.Dispose();
                game.network.Dispose();
                game.guiManager.CurrentFrame = PEGUIManager.Frame.MainMenu;
                game.floeField.IsVisible = false;
                game.logic.State = PELogic.GameState.Menu;
                game.playerManager.Reset();
            });
            Guide.SimulateTrialMode = true;
            typeof(Gamer).GetProperty("SignedInGamers").SetValue(null, savedGamers);
            Environment.SetEnvironmentVariable("PACKEIS_NET_PORT", savedPort);
            fixture.WaitUntil(() => !(game.playerManager.LocalPlayers[0] is PESignedInPlayer) && !game.IsMultiplayerActive, 30);
            fixture.Run(() => game.playerManager.RearrangePlayers());
        }

        [Fact]
        public void TheMultiplayerEntryOpensTheLobbyWhichJoinsAFoundGameThatThenStarts()
        {
            NetworkSessionProperties properties = new NetworkSessionProperties();
            properties[0] = 1;
            properties[1] = (int)PEFloeField.FieldShape.Original;
            other = NetworkSession.EndCreate(NetworkSession.BeginCreate(NetworkSessionType.PlayerMatch, 1, 2, 0, properties, null, null));

            fixture.Run(() => Press(PEGUIManager.Frame.MainMenu, "multiplayerButton"));
            fixture.WaitUntil(() => Pump() && game.network.AvailableSessions.Count == 1 && JoinButtons().Count == 1, 30);
            Assert.True(game.IsMultiplayerActive);
            Assert.Equal(other.Host.Gamertag, game.network.AvailableSessions[0].HostGamertag);

            fixture.Run(() => Press(JoinButtons()[0]));
            fixture.WaitUntil(() => Pump() && game.guiManager.CurrentFrame == PEGUIManager.Frame.PlayerSetup && game.network.Session != null && game.network.Session.AllGamers.Count == 2, 30);
            Assert.False(game.network.Session.IsHost);
            Assert.IsType<PENetworkPlayer>(game.playerManager.ActivePlayers[0]);
            Assert.Same(game.playerManager.LocalPlayers[0], game.playerManager.ActivePlayers[1]);

            // As a host does for every joiner, it sends the seat colours (message 5).
            fixture.Run(() =>
            {
                PacketWriter colours = Packet(5);
                foreach (Color colour in new Color[] { PEGame.PlayerColor_Red, PEGame.PlayerColor_Blue, Color.Black, Color.Black })
                    colours.Write(colour);
                other.LocalGamers[0].SendData(colours, SendDataOptions.ReliableInOrder);
            });
            fixture.WaitUntil(() => Pump() && game.playerManager.ActivePlayers[1].Color == PEGame.PlayerColor_Blue, 30);
            fixture.Run(() => Press(PEGUIManager.Frame.PlayerSetup, "readyCheckBox"));
            fixture.WaitUntil(() => Pump() && other.RemoteGamers[0].IsReady, 30);

            // The host's floe field: message 1 (shape, width, height, fish per floe), then the start.
            sbyte[] fish = new sbyte[8 * 8];
            for (int i = 0; i < fish.Length; i++)
                fish[i] = (sbyte)(i % 3 + 1);
            fixture.Run(() =>
            {
                PacketWriter writer = Packet(1);
                foreach (ushort value in new ushort[] { (ushort)PEFloeField.FieldShape.Original, 8, 8, (ushort)fish.Length })
                    writer.Write(value);
                foreach (sbyte count in fish)
                    writer.Write(count);
                other.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder);
                other.StartGame();
            });
            fixture.WaitUntil(() => Pump() && game.guiManager.CurrentFrame == PEGUIManager.Frame.Playing, 30);
            Assert.Equal(fish, game.floeField.GetFishCountArray());
            Assert.Equal(NetworkSessionState.Playing, game.network.Session.SessionState);
            Assert.Equal(4, game.playerManager.PenguinsPerPlayer);

            // An empty seat that takes a gamer is linked to the gamer and named after them.
            fixture.Run(() =>
            {
                NetworkGamer host = game.network.Session.RemoteGamers[0];
                object seat = host.Tag;
                PENetworkPlayer empty = new PENetworkPlayer(game, null);
                empty.NetworkGamer = host;
                Assert.Same(empty, host.Tag);
                Assert.Equal(host.Gamertag, empty.Name);
                host.Tag = seat;
            });
        }

        [Fact]
        public void TheHostStartsAFullReadyLobbyAndEchoesAPlacingTurnAClientRequests()
        {
            fixture.Run(() => game.guiManager.CurrentFrame = PEGUIManager.Frame.Multiplayer);
            fixture.WaitUntil(() => !game.network.IsBusy, 30);
            fixture.Run(() => Press(PEGUIManager.Frame.Multiplayer, "createButton"));
            fixture.WaitUntil(() => game.guiManager.CurrentFrame == PEGUIManager.Frame.FieldSetup, 30);
            fixture.Run(() => Press(PEGUIManager.Frame.FieldSetup, "nextButton"));
            fixture.WaitUntil(() => game.guiManager.CurrentFrame == PEGUIManager.Frame.PlayerSetup && game.network.Session != null, 30);
            Assert.True(game.network.Session.IsHost);

            // A second machine finds the lobby and joins; the host answers in its own frames.
            IAsyncResult find = NetworkSession.BeginFind(NetworkSessionType.PlayerMatch, 4, null, null, null);
            fixture.WaitUntil(() => find.IsCompleted, 30);
            AvailableNetworkSessionCollection found = NetworkSession.EndFind(find);
            Assert.Equal(1, found[0].SessionProperties[0]);
            Assert.Equal((int)game.floeField.Shape, found[0].SessionProperties[1]);
            IAsyncResult join = NetworkSession.BeginJoin(found[0], null, null);
            fixture.WaitUntil(() => join.IsCompleted, 30);
            other = NetworkSession.EndJoin(join);
            fixture.WaitUntil(() => Pump() && game.network.Session.AllGamers.Count == 2 && other.LocalGamers.Count == 1, 30);
            Assert.IsType<PENetworkPlayer>(game.playerManager.ActivePlayers[1]);

            // Everyone ready in a full lobby: the field goes out, the game starts 2 s later.
            fixture.Run(() =>
            {
                other.LocalGamers[0].IsReady = true;
                game.network.IsLocalPlayersReady = true;
            });
            fixture.WaitUntil(() => Pump() && game.guiManager.CurrentFrame == PEGUIManager.Frame.Playing && other.SessionState == NetworkSessionState.Playing, 30);
            BinaryReader field = Message(1);
            Assert.Equal((ushort)game.floeField.Shape, field.ReadUInt16());
            Assert.Equal(game.floeField.Width, field.ReadUInt16());
            Assert.Equal(game.floeField.Height, field.ReadUInt16());
            Assert.Equal(game.floeField.GetFishCountArray(), Array.ConvertAll(field.ReadBytes(field.ReadUInt16()), b => (sbyte)b));

            // The client asks to place on one floe (message 6); the host sets it as seat 1's
            // placing turn and sends that to every machine (message 7). Penguins go on one-fish floes.
            PEPlayableFloe[] floes = fixture.Run(() => Array.FindAll(game.floeField.Array, f => f != null && !f.IsSunken && f.LivingFishesCount == 1));
            Point wanted = fixture.Run(() => game.floeField.GetCoordinate(floes[1]));
            fixture.Run(() =>
            {
                received.Clear();
                PacketWriter writer = Packet(6);
                writer.Write(wanted.X);
                writer.Write(wanted.Y);
                other.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder, other.Host);
            });
            fixture.WaitUntil(() => Pump() && received.Exists(m => BitConverter.ToUInt16(m, 0) == 7), 30);
            BinaryReader echo = Message(7);
            Assert.Equal(1, echo.ReadInt16());
            Assert.Equal(wanted, new Point(echo.ReadInt32(), echo.ReadInt32()));
        }

        /// <summary>
        /// Runs the second machine's session and keeps what it receives; true, to chain conditions.
        /// </summary>
        private bool Pump()
        {
            if (other == null || other.IsDisposed)
                return true;
            other.Update();
            NetworkGamer sender;
            foreach (LocalNetworkGamer gamer in other.LocalGamers)
                while (gamer.ReceiveData(reader, out sender) > 0)
                    received.Add(reader.ReadBytes(reader.Length));
            return true;
        }

        private static PacketWriter Packet(ushort id)
        {
            PacketWriter writer = new PacketWriter(256);
            writer.Write(id);
            return writer;
        }

        /// <summary>
        /// The first received message with that id, positioned after the id.
        /// </summary>
        private BinaryReader Message(ushort id)
        {
            byte[] message = received.Find(m => BitConverter.ToUInt16(m, 0) == id);
            Assert.NotNull(message);
            BinaryReader reader = new BinaryReader(new MemoryStream(message));
            reader.ReadUInt16();
            return reader;
        }

        private List<PEButton> JoinButtons()
        {
            object frame = game.guiManager.GetFrame(PEGUIManager.Frame.Multiplayer);
            return (List<PEButton>)frame.GetType().GetField("joinButtons", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(frame);
        }

        private void Press(PEGUIManager.Frame frame, string control)
        {
            object owner = game.guiManager.GetFrame(frame);
            Press((PEControllable)owner.GetType().GetField(control, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner));
        }

        /// <summary>
        /// Clicks a control as the pointer would: pressed and released while hovered; its frame
        /// reads the click in its next Update.
        /// </summary>
        private void Press(PEControllable control)
        {
            control.Update(new GameTime(), true, ButtonState.Pressed);
            control.Update(new GameTime(), true, ButtonState.Released);
        }
    }
}
