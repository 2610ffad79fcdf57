// Stand-in for XNA's NetworkSessionProperties, AvailableNetworkSession and
// AvailableNetworkSessionCollection (Microsoft.Xna.Framework.Net, not in MonoGame).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Eight optional integers that describe a session to searchers.
    /// </summary>
    public class NetworkSessionProperties
    {
        internal readonly int?[] values = new int?[8];

        /// <summary>
        /// Set by a session to pass its own changes on to the other machines.
        /// </summary>
        internal Action Changed;

        public int? this[int index]
        {
            get { return values[index]; }
            set
            {
                values[index] = value;
                Changed?.Invoke();
            }
        }

        internal void Write(BinaryWriter writer)
        {
            foreach (int? value in values)
            {
                writer.Write(value.HasValue);
                if (value.HasValue)
                    writer.Write(value.Value);
            }
        }

        internal void Read(BinaryReader reader)
        {
            for (int i = 0; i < values.Length; i++)
                values[i] = reader.ReadBoolean() ? reader.ReadInt32() : (int?)null;
        }
    }

    /// <summary>
    /// A session found at a host, as the host described it when asked; joining needs nothing else.
    /// </summary>
    public sealed class AvailableNetworkSession
    {
        internal readonly string hostName;
        internal readonly IList<SignedInGamer> localGamers;

        internal AvailableNetworkSession(string hostName, IList<SignedInGamer> localGamers, BinaryReader info)
        {
            this.hostName = hostName;
            this.localGamers = localGamers;
            HostGamertag = info.ReadString();
            CurrentGamerCount = info.ReadInt32();
            OpenPublicGamerSlots = info.ReadInt32();
            SessionProperties = new NetworkSessionProperties();
            SessionProperties.Read(info);
        }

        public string HostGamertag { get; private set; }
        public int CurrentGamerCount { get; private set; }
        public int OpenPublicGamerSlots { get; private set; }
        public NetworkSessionProperties SessionProperties { get; private set; }
    }

    public sealed class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>, IDisposable
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> sessions)
            : base(sessions)
        {
        }

        /// <summary>
        /// Nothing to free: the search's connection is already closed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
