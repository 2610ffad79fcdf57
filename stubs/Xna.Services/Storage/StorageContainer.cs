// Stand-in for XNA's Microsoft.Xna.Framework.Storage.StorageContainer (not in MonoGame): the
// files of one folder.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Storage
{
    public sealed class StorageContainer : IDisposable
    {
        private readonly string folder;

        internal StorageContainer(string folder)
        {
            this.folder = folder;
            Directory.CreateDirectory(folder);
        }

        public bool IsDisposed { get; private set; }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(folder, file));
        }

        /// <summary>
        /// Unbuffered and shared, so what is written reaches the file even if the stream is never
        /// disposed, and the file can be opened again while an old stream is still alive.
        /// </summary>
        public Stream OpenFile(string file, FileMode mode)
        {
            return new FileStream(Path.Combine(folder, file), mode, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete, 0);
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}
