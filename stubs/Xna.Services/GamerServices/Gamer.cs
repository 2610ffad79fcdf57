// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices.Gamer (not in MonoGame):
// the base of signed-in and network gamers, with only the members the game uses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.GamerServices
{
    public abstract class Gamer
    {
        public object Tag { get; set; }
        public string Gamertag { get; protected internal set; }
        public bool IsDisposed { get; protected internal set; }

        // Loads the profile on a worker thread, as XNA completes it off the game loop.
        public IAsyncResult BeginGetProfile(AsyncCallback callback, object asyncState)
        {
            Task<GamerProfile> task = Task.Factory.StartNew(s => new GamerProfile(), asyncState);
            if (callback != null)
                task.ContinueWith(t => callback(t));
            return task;
        }

        public GamerProfile EndGetProfile(IAsyncResult result)
        {
            return ((Task<GamerProfile>)result).Result;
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
