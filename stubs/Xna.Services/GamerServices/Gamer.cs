// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices.Gamer (not in MonoGame):
// the base of signed-in and network gamers, with only the members the game uses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.GamerServices
{
    public abstract class Gamer
    {
        public object Tag { get; set; }
        public string Gamertag { get; protected internal set; }
        public bool IsDisposed { get; protected internal set; }

        /// <summary>
        /// The profiles signed in on this machine; ShowSignIn replaces the collection as a whole,
        /// so an enumeration in progress is not disturbed.
        /// </summary>
        public static SignedInGamerCollection SignedInGamers { get; internal set; } = new SignedInGamerCollection(new SignedInGamer[0]);

        // Loads the profile on a worker thread, as XNA completes it off the game loop.
        public IAsyncResult BeginGetProfile(AsyncCallback callback, object asyncState)
        {
            return AsyncCall.Begin(() => new GamerProfile(), callback, asyncState);
        }

        public GamerProfile EndGetProfile(IAsyncResult result)
        {
            return AsyncCall.End<GamerProfile>(result);
        }

        public override string ToString()
        {
            return Gamertag;
        }
    }

    public class GamerCollection<T> : ReadOnlyCollection<T> where T : Gamer
    {
        public GamerCollection(IList<T> list) : base(list) { }
    }
}
