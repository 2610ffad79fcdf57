// Stand-in for XNA's Microsoft.Xna.Framework.Storage.StorageDevice (not in MonoGame): the one
// device is a folder, chosen by the environment variable PACKEIS_STORAGE or else under the
// user's local application data.
using System;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageDevice
    {
        private static readonly StorageDevice device = new StorageDevice();

        private StorageDevice() { }

        public bool IsConnected
        {
            get { return true; }
        }

        /// <summary>
        /// There is nothing to choose: completes at once, on a worker thread, with the one device.
        /// </summary>
        public static IAsyncResult BeginShowSelector(AsyncCallback callback, object state)
        {
            return AsyncCall.Begin(() => device, callback, state);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            return AsyncCall.End<StorageDevice>(result);
        }

        /// <summary>
        /// Opens the folder named displayName under the storage root, creating it if needed.
        /// </summary>
        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            return AsyncCall.Begin(() =>
            {
                string root = Environment.GetEnvironmentVariable("PACKEIS_STORAGE");
                if (string.IsNullOrEmpty(root))
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packeis");
                return new StorageContainer(Path.Combine(root, displayName));
            }, callback, state);
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return AsyncCall.End<StorageContainer>(result);
        }
    }
}
