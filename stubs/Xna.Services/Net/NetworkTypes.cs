// Stand-in for the enums and event arguments of XNA's Microsoft.Xna.Framework.Net (not in
// MonoGame), with only the values and members the game uses.
using System;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType
    {
        PlayerMatch
    }

    public enum NetworkSessionState
    {
        Lobby,
        Playing
    }

    /// <summary>
    /// Every packet travels reliably and in order over the host's TCP connections.
    /// </summary>
    public enum SendDataOptions
    {
        ReliableInOrder
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        internal GamerJoinedEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }

        public NetworkGamer Gamer { get; private set; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        internal GamerLeftEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }

        public NetworkGamer Gamer { get; private set; }
    }

    public class HostChangedEventArgs : EventArgs { }

    public class GameStartedEventArgs : EventArgs { }

    public class GameEndedEventArgs : EventArgs { }

    public class NetworkSessionEndedEventArgs : EventArgs { }
}
