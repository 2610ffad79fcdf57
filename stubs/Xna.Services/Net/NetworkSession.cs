// Stand-in for XNA's NetworkSession (Microsoft.Xna.Framework.Net, not in MonoGame): a session over
// TCP. The host listens on the port PACKEIS_NET_PORT (default 31500); Find and Join ask the host
// named by PACKEIS_NET_HOST (default localhost). Clients talk only to the host, which relays every
// packet and change; each connection has a reader thread that queues what arrives, and Update
// applies it and raises the events on the game thread.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public sealed class NetworkSession : IDisposable
    {
        /// <summary>
        /// The first byte of every message; on the wire each message follows its int length.
        /// </summary>
        internal enum Kind : byte
        {
            Find, Info, Join, Welcome, Refused, AddGamer, Joined, Left, Ready, MaxGamers, Properties, State, Data
        }

        #region Fields

        private readonly bool isHost;
        private readonly int localMachine;
        private int maxGamers;
        private int nextGamerId;
        private int nextMachineId = 1;
        private bool allowJoinInProgress;
        private bool isDisposed;
        private NetworkSessionState sessionState;
        private NetworkGamer host;
        private TcpListener listener;

        // On the host every client with its machine; on a client only the host, with null.
        private readonly Dictionary<TcpClient, NetworkMachine> connections = new Dictionary<TcpClient, NetworkMachine>();
        private readonly Dictionary<int, NetworkMachine> machines = new Dictionary<int, NetworkMachine>();
        // Messages with the connection they came from; a null message means it closed.
        private readonly List<KeyValuePair<TcpClient, byte[]>> inbox = new List<KeyValuePair<TcpClient, byte[]>>();
        // Local gamers asked for, in the order their Joined messages will come back.
        private readonly Queue<SignedInGamer> pendingLocalGamers = new Queue<SignedInGamer>();
        private readonly List<NetworkGamer> allGamers = new List<NetworkGamer>();
        private readonly List<NetworkGamer> remoteGamers = new List<NetworkGamer>();
        private readonly List<LocalNetworkGamer> localGamers = new List<LocalNetworkGamer>();
        private readonly NetworkSessionProperties sessionProperties = new NetworkSessionProperties();

        #endregion

        private NetworkSession(bool isHost, int localMachine, int maxGamers)
        {
            this.isHost = isHost;
            this.localMachine = localMachine;
            this.maxGamers = maxGamers;
            AllGamers = new GamerCollection<NetworkGamer>(allGamers);
            RemoteGamers = new GamerCollection<NetworkGamer>(remoteGamers);
            LocalGamers = new GamerCollection<LocalNetworkGamer>(localGamers);
            sessionProperties.Changed = () => Broadcast(Kind.Properties, sessionProperties.Write);
        }

        #region Find, Join, Create

        private static int Port
        {
            get
            {
                string port = Environment.GetEnvironmentVariable("PACKEIS_NET_PORT");
                return port == null ? 31500 : int.Parse(port);
            }
        }

        /// <summary>
        /// The session type and the search properties are ignored, so the configured host's session
        /// is reported whatever its type or properties. In XNA, by contrast, only sessions of the
        /// given type whose properties match every non-null search value are found.
        /// </summary>
        public static IAsyncResult BeginFind(NetworkSessionType sessionType, int maxLocalGamers, NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            return AsyncCall.Begin(() => Find(maxLocalGamers), callback, asyncState);
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result)
        {
            return AsyncCall.End<AvailableNetworkSessionCollection>(result);
        }

        public static IAsyncResult BeginJoin(AvailableNetworkSession availableSession, AsyncCallback callback, object asyncState)
        {
            return BeginSession(() => Join(availableSession), callback, asyncState);
        }

        public static NetworkSession EndJoin(IAsyncResult result)
        {
            return AsyncCall.End<NetworkSession>(result);
        }

        /// <summary>
        /// The session type and privateGamerSlots are ignored, so no slot is held back for invited
        /// gamers and every free slot counts as public. XNA instead keeps privateGamerSlots of the
        /// maxGamers slots for invitations.
        /// </summary>
        public static IAsyncResult BeginCreate(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties, AsyncCallback callback, object asyncState)
        {
            return BeginSession(() => Create(maxLocalGamers, maxGamers, sessionProperties), callback, asyncState);
        }

        public static NetworkSession EndCreate(IAsyncResult result)
        {
            return AsyncCall.End<NetworkSession>(result);
        }

        /// <summary>
        /// The new session stays locked while the callback runs, so its Update raises no event
        /// before the callback has subscribed the handlers.
        /// </summary>
        private static IAsyncResult BeginSession(Func<NetworkSession> work, AsyncCallback callback, object asyncState)
        {
            return AsyncCall.Begin(work, callback == null ? null : (AsyncCallback)(ar =>
            {
                Task<NetworkSession> task = (Task<NetworkSession>)ar;
                lock (task.IsCompletedSuccessfully ? (object)task.Result : task)
                {
                    callback(ar);
                }
            }), asyncState);
        }

        private static IList<SignedInGamer> LocalSignedInGamers(int maxLocalGamers)
        {
            List<SignedInGamer> gamers = new List<SignedInGamer>(Gamer.SignedInGamers);
            if (gamers.Count == 0)
                throw new InvalidOperationException("No gamer is signed in.");
            return gamers.GetRange(0, Math.Min(maxLocalGamers, gamers.Count));
        }

        /// <summary>
        /// Asks the configured host for its session; none is found when nobody answers there.
        /// </summary>
        private static AvailableNetworkSessionCollection Find(int maxLocalGamers)
        {
            IList<SignedInGamer> gamers = LocalSignedInGamers(maxLocalGamers);
            string hostName = Environment.GetEnvironmentVariable("PACKEIS_NET_HOST") ?? "localhost";
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            try
            {
                using (TcpClient client = Connect(hostName))
                {
                    Send(client, Message(Kind.Find, null));
                    BinaryReader info = new BinaryReader(new MemoryStream(Receive(client)));
                    info.ReadByte();
                    found.Add(new AvailableNetworkSession(hostName, gamers, info));
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException)
            {
            }
            return new AvailableNetworkSessionCollection(found);
        }

        private static NetworkSession Join(AvailableNetworkSession availableSession)
        {
            TcpClient client = Connect(availableSession.hostName);
            Send(client, Message(Kind.Join, w => w.Write(availableSession.localGamers.Count)));
            BinaryReader welcome = new BinaryReader(new MemoryStream(Receive(client)));
            if ((Kind)welcome.ReadByte() != Kind.Welcome)
            {
                client.Close();
                throw new InvalidOperationException("The session is full or playing.");
            }
            NetworkSession session = new NetworkSession(false, welcome.ReadInt32(), welcome.ReadInt32());
            session.sessionState = (NetworkSessionState)welcome.ReadByte();
            session.sessionProperties.Read(welcome);
            client.ReceiveTimeout = 0;
            session.connections.Add(client, null);
            session.StartReading(client);
            foreach (SignedInGamer gamer in availableSession.localGamers)
                session.AddLocalGamer(gamer);
            return session;
        }

        private static NetworkSession Create(int maxLocalGamers, int maxGamers, NetworkSessionProperties sessionProperties)
        {
            NetworkSession session = new NetworkSession(true, 0, maxGamers);
            sessionProperties.values.CopyTo(session.sessionProperties.values, 0);
            foreach (SignedInGamer gamer in LocalSignedInGamers(maxLocalGamers))
                session.AddLocalGamer(gamer);
            session.listener = TcpListener.Create(Port);
            session.listener.Start();
            new Thread(session.Listen) { IsBackground = true }.Start();
            return session;
        }

        #endregion

        #region Connections

        private static TcpClient Connect(string hostName)
        {
            TcpClient client = new TcpClient();
            // Until the session is set up, a host that does not answer makes the call fail.
            client.ReceiveTimeout = 5000;
            client.NoDelay = true;
            client.Connect(hostName, Port);
            return client;
        }

        private void Listen()
        {
            try
            {
                while (true)
                    StartReading(listener.AcceptTcpClient());
            }
            catch (Exception)
            {
                // Dispose has stopped the listener.
            }
        }

        private void StartReading(TcpClient client)
        {
            client.NoDelay = true;
            new Thread(() =>
            {
                byte[] message;
                do
                {
                    try
                    {
                        message = Receive(client);
                    }
                    catch (Exception)
                    {
                        message = null;
                    }
                    lock (inbox)
                        inbox.Add(new KeyValuePair<TcpClient, byte[]>(client, message));
                } while (message != null);
            }) { IsBackground = true }.Start();
        }

        private static byte[] Receive(TcpClient client)
        {
            BinaryReader reader = new BinaryReader(client.GetStream());
            int length = reader.ReadInt32();
            byte[] message = reader.ReadBytes(length);
            if (message.Length < length)
                throw new EndOfStreamException();
            return message;
        }

        private static void Send(TcpClient client, byte[] message)
        {
            byte[] frame = new byte[4 + message.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, message.Length);
            message.CopyTo(frame, 4);
            try
            {
                client.GetStream().Write(frame, 0, frame.Length);
            }
            catch (Exception)
            {
                // The reader thread reports the closed connection.
            }
        }

        private static byte[] Message(Kind kind, Action<BinaryWriter> write)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((byte)kind);
            write?.Invoke(writer);
            return stream.ToArray();
        }

        private static byte[] JoinedMessage(int id, int machine, string gamertag, bool isReady)
        {
            return Message(Kind.Joined, w => { w.Write(id); w.Write(machine); w.Write(gamertag); w.Write(isReady); });
        }

        /// <summary>
        /// Passes a message on to every connection but the one it came from; a packet for one gamer
        /// only goes towards that gamer (a client's one connection leads to the host).
        /// </summary>
        private void Relay(byte[] message, TcpClient from, int recipient = -1)
        {
            foreach (KeyValuePair<TcpClient, NetworkMachine> connection in connections)
                if (connection.Key != from && (recipient < 0 || connection.Value == null || connection.Value.gamers.Exists(g => g.id == recipient)))
                    Send(connection.Key, message);
        }

        /// <summary>
        /// A change made on this machine: a client tells the host, the host tells every client.
        /// </summary>
        internal void Broadcast(Kind kind, Action<BinaryWriter> write)
        {
            Relay(Message(kind, write), null);
        }

        private void Post(byte[] message)
        {
            lock (inbox)
                inbox.Add(new KeyValuePair<TcpClient, byte[]>(null, message));
        }

        #endregion

        #region Update

        /// <summary>
        /// Applies what has arrived and raises the events; stops when a handler disposes the session.
        /// </summary>
        public void Update()
        {
            // Held by the Join or Create callback until it has subscribed (see BeginSession).
            if (!Monitor.TryEnter(this))
                return;
            try
            {
                List<KeyValuePair<TcpClient, byte[]>> messages;
                lock (inbox)
                {
                    messages = new List<KeyValuePair<TcpClient, byte[]>>(inbox);
                    inbox.Clear();
                }
                foreach (KeyValuePair<TcpClient, byte[]> message in messages)
                {
                    if (isDisposed)
                        return;
                    if (message.Value == null)
                        Closed(message.Key);
                    else
                        Handle(message.Key, message.Value);
                }
            }
            finally
            {
                Monitor.Exit(this);
            }
        }

        private void Handle(TcpClient from, byte[] message)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message));
            switch ((Kind)reader.ReadByte())
            {
                case Kind.Find:
                    Send(from, Message(Kind.Info, w =>
                    {
                        w.Write(host.Gamertag);
                        w.Write(allGamers.Count);
                        w.Write(maxGamers - allGamers.Count);
                        sessionProperties.Write(w);
                    }));
                    from.Close();
                    break;

                case Kind.Join:
                    if (allGamers.Count + reader.ReadInt32() > maxGamers || sessionState == NetworkSessionState.Playing && !allowJoinInProgress)
                    {
                        Send(from, Message(Kind.Refused, null));
                        from.Close();
                        break;
                    }
                    NetworkMachine machine = Machine(nextMachineId++);
                    Send(from, Message(Kind.Welcome, w =>
                    {
                        w.Write(machine.id);
                        w.Write(maxGamers);
                        w.Write((byte)sessionState);
                        sessionProperties.Write(w);
                    }));
                    foreach (NetworkGamer gamer in allGamers)
                        Send(from, JoinedMessage(gamer.id, gamer.Machine.id, gamer.Gamertag, gamer.isReady));
                    connections.Add(from, machine);
                    break;

                case Kind.AddGamer:
                    if (allGamers.Count < maxGamers)
                        Handle(null, JoinedMessage(nextGamerId++, connections[from].id, reader.ReadString(), false));
                    break;

                case Kind.Joined:
                    NetworkGamer joined = Joined(reader);
                    Relay(message, from);
                    GamerJoined?.Invoke(this, new GamerJoinedEventArgs(joined));
                    break;

                case Kind.Left:
                    Left(FindGamer(reader.ReadInt32()));
                    break;

                case Kind.Ready:
                    FindGamer(reader.ReadInt32()).isReady = reader.ReadBoolean();
                    Relay(message, from);
                    break;

                case Kind.MaxGamers:
                    maxGamers = reader.ReadInt32();
                    Relay(message, from);
                    break;

                case Kind.Properties:
                    sessionProperties.Read(reader);
                    Relay(message, from);
                    break;

                case Kind.State:
                    sessionState = (NetworkSessionState)reader.ReadByte();
                    Relay(message, from);
                    if (sessionState == NetworkSessionState.Playing)
                    {
                        GameStarted?.Invoke(this, new GameStartedEventArgs());
                    }
                    else
                    {
                        // Back in the lobby everyone has to get ready again.
                        foreach (NetworkGamer gamer in allGamers)
                            gamer.isReady = false;
                        GameEnded?.Invoke(this, new GameEndedEventArgs());
                    }
                    break;

                case Kind.Data:
                    NetworkGamer sender = FindGamer(reader.ReadInt32());
                    int recipient = reader.ReadInt32();
                    Deliver(sender, recipient, reader.ReadBytes(reader.ReadInt32()));
                    Relay(message, from, recipient);
                    break;
            }
        }

        /// <summary>
        /// The host has gone (on a client), or a client (on the host): its gamers leave.
        /// </summary>
        private void Closed(TcpClient from)
        {
            NetworkMachine machine;
            if (!isHost)
            {
                SessionEnded?.Invoke(this, new NetworkSessionEndedEventArgs());
            }
            else if (connections.Remove(from, out machine))
            {
                foreach (NetworkGamer gamer in machine.gamers.ToArray())
                {
                    Relay(Message(Kind.Left, w => w.Write(gamer.id)), null);
                    Left(gamer);
                    if (isDisposed)
                        return;
                }
            }
        }

        private NetworkGamer Joined(BinaryReader reader)
        {
            int id = reader.ReadInt32();
            NetworkMachine machine = Machine(reader.ReadInt32());
            string gamertag = reader.ReadString();
            NetworkGamer gamer;
            if (machine.id == localMachine)
            {
                LocalNetworkGamer local = new LocalNetworkGamer(this, id, machine, pendingLocalGamers.Dequeue());
                localGamers.Add(local);
                gamer = local;
            }
            else
            {
                gamer = new NetworkGamer(this, id, machine, gamertag);
                remoteGamers.Add(gamer);
            }
            gamer.isReady = reader.ReadBoolean();
            machine.gamers.Add(gamer);
            allGamers.Add(gamer);
            if (id == 0)
                host = gamer;
            return gamer;
        }

        private void Left(NetworkGamer gamer)
        {
            allGamers.Remove(gamer);
            remoteGamers.Remove(gamer);
            gamer.Machine.gamers.Remove(gamer);
            gamer.HasLeftSession = true;
            GamerLeft?.Invoke(this, new GamerLeftEventArgs(gamer));
            gamer.IsDisposed = true;
        }

        private NetworkGamer FindGamer(int id)
        {
            return allGamers.Find(g => g.id == id);
        }

        private NetworkMachine Machine(int id)
        {
            NetworkMachine machine;
            if (!machines.TryGetValue(id, out machine))
                machines.Add(id, machine = new NetworkMachine(id));
            return machine;
        }

        /// <summary>
        /// Queues a packet for this machine's gamers; recipient -1 means all of them.
        /// </summary>
        private void Deliver(NetworkGamer sender, int recipient, byte[] packet)
        {
            foreach (LocalNetworkGamer gamer in localGamers)
                if (recipient < 0 || gamer.id == recipient)
                    gamer.packets.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(sender, packet));
        }

        internal void SendData(LocalNetworkGamer sender, PacketWriter data, NetworkGamer recipient)
        {
            byte[] packet = data.Take();
            int to = recipient == null ? -1 : recipient.id;
            Deliver(sender, to, packet);
            Relay(Message(Kind.Data, w => { w.Write(sender.id); w.Write(to); w.Write(packet.Length); w.Write(packet); }), null, to);
        }

        #endregion

        #region Session

        /// <summary>
        /// The gamer joins through GamerJoined, once the host has taken it in.
        /// </summary>
        public void AddLocalGamer(SignedInGamer gamer)
        {
            pendingLocalGamers.Enqueue(gamer);
            if (isHost)
                Post(JoinedMessage(nextGamerId++, localMachine, gamer.Gamertag, false));
            else
                Broadcast(Kind.AddGamer, w => w.Write(gamer.Gamertag));
        }

        /// <summary>
        /// Host only; every machine moves to Playing and raises GameStarted in its next Update.
        /// </summary>
        public void StartGame()
        {
            Post(Message(Kind.State, w => w.Write((byte)NetworkSessionState.Playing)));
        }

        /// <summary>
        /// Host only; every machine returns to Lobby and raises GameEnded in its next Update.
        /// </summary>
        public void EndGame()
        {
            Post(Message(Kind.State, w => w.Write((byte)NetworkSessionState.Lobby)));
        }

        /// <summary>
        /// Closes the connections; the clients of a host see SessionEnded.
        /// </summary>
        public void Dispose()
        {
            isDisposed = true;
            if (listener != null)
                listener.Stop();
            foreach (TcpClient client in connections.Keys)
                client.Close();
            foreach (NetworkGamer gamer in allGamers)
                gamer.IsDisposed = true;
        }

        public bool IsDisposed
        {
            get { return isDisposed; }
        }

        public bool IsHost
        {
            get { return isHost; }
        }

        public NetworkGamer Host
        {
            get { return host; }
        }

        public NetworkSessionState SessionState
        {
            get { return sessionState; }
        }

        public bool IsEveryoneReady
        {
            get { return allGamers.TrueForAll(g => g.isReady); }
        }

        public int MaxGamers
        {
            get { return maxGamers; }
            set
            {
                maxGamers = value;
                Broadcast(Kind.MaxGamers, w => w.Write(value));
            }
        }

        public NetworkSessionProperties SessionProperties
        {
            get { return sessionProperties; }
        }

        public GamerCollection<NetworkGamer> AllGamers { get; private set; }
        public GamerCollection<NetworkGamer> RemoteGamers { get; private set; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; private set; }

        /// <summary>
        /// Accepted, but the host never migrates: the session ends when the host leaves.
        /// </summary>
        public bool AllowHostMigration
        {
            // There is only a setter, and its body is empty, so the value is dropped and cannot be
            // read back. XNA's AllowHostMigration can be read, and when it is true a new host
            // takes over once the host leaves.
            set { }
        }

        public bool AllowJoinInProgress
        {
            // This property is write-only here, while XNA's AllowJoinInProgress can also be read.
            set { allowJoinInProgress = value; }
        }

        #endregion

        #region Events

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<GameEndedEventArgs> GameEnded;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        /// <summary>
        /// Never raised, as the host never changes.
        /// </summary>
        public event EventHandler<HostChangedEventArgs> HostChanged
        {
            add { }
            remove { }
        }

        #endregion
    }
}
