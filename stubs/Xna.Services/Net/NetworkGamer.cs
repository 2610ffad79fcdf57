// Stand-in for XNA's NetworkGamer, LocalNetworkGamer and NetworkMachine (Microsoft.Xna.Framework.Net,
// not in MonoGame): one object per gamer on each machine, made and kept by its NetworkSession.
using System.Collections.Generic;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public class NetworkGamer : Gamer
    {
        internal readonly NetworkSession session;
        internal readonly int id;
        internal bool isReady;

        internal NetworkGamer(NetworkSession session, int id, NetworkMachine machine, string gamertag)
        {
            this.session = session;
            this.id = id;
            Machine = machine;
            Gamertag = gamertag;
        }

        public bool IsLocal
        {
            get { return this is LocalNetworkGamer; }
        }

        /// <summary>
        /// The host's first gamer is gamer 0.
        /// </summary>
        public bool IsHost
        {
            get { return id == 0; }
        }

        /// <summary>
        /// Setting it tells every machine of the session.
        /// </summary>
        public bool IsReady
        {
            get { return isReady; }
            set
            {
                isReady = value;
                session.Broadcast(NetworkSession.Kind.Ready, w => { w.Write(id); w.Write(value); });
            }
        }

        public bool HasLeftSession { get; internal set; }

        /// <summary>
        /// There is no voice chat.
        /// </summary>
        public bool IsTalking
        {
            get { return false; }
        }

        public NetworkMachine Machine { get; private set; }
    }

    public sealed class LocalNetworkGamer : NetworkGamer
    {
        internal readonly Queue<KeyValuePair<NetworkGamer, byte[]>> packets = new Queue<KeyValuePair<NetworkGamer, byte[]>>();

        internal LocalNetworkGamer(NetworkSession session, int id, NetworkMachine machine, SignedInGamer signedInGamer)
            : base(session, id, machine, signedInGamer.Gamertag)
        {
            SignedInGamer = signedInGamer;
        }

        public SignedInGamer SignedInGamer { get; private set; }

        public bool IsDataAvailable
        {
            get { return packets.Count > 0; }
        }

        /// <summary>
        /// Puts the next packet into the reader and returns its size, or 0 when none is waiting.
        /// </summary>
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            if (packets.Count == 0)
            {
                sender = null;
                return 0;
            }
            KeyValuePair<NetworkGamer, byte[]> packet = packets.Dequeue();
            sender = packet.Key;
            data.Reset(packet.Value);
            return packet.Value.Length;
        }

        /// <summary>
        /// To every gamer of the session, this one included.
        /// </summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            session.SendData(this, data, null);
        }

        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            session.SendData(this, data, recipient);
        }

        /// <summary>
        /// There is no voice chat.
        /// </summary>
        public void EnableSendVoice(NetworkGamer remoteGamer, bool enable)
        {
        }
    }

    public sealed class NetworkMachine
    {
        internal readonly int id;
        internal readonly List<NetworkGamer> gamers = new List<NetworkGamer>();

        internal NetworkMachine(int id)
        {
            this.id = id;
            Gamers = new GamerCollection<NetworkGamer>(gamers);
        }

        public GamerCollection<NetworkGamer> Gamers { get; private set; }
    }
}
