// Part of the stand-in for XNA's GamerServices and Storage (not in MonoGame): the
// Begin/End pattern of their asynchronous calls.
using System;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Runs an operation on a worker thread, as XNA completes these calls off the game loop, and
    /// hands the finished task (whose AsyncState is the caller's state) to the callback.
    /// </summary>
    internal static class AsyncCall
    {
        public static IAsyncResult Begin<T>(Func<T> work, AsyncCallback callback, object state)
        {
            Task<T> task = Task.Factory.StartNew(s => work(), state, TaskCreationOptions.LongRunning);
            if (callback != null)
                task.ContinueWith(t => callback(t));
            return task;
        }

        /// <summary>
        /// Returns the result, or throws the exception the operation ended with.
        /// </summary>
        public static T End<T>(IAsyncResult result)
        {
            return ((Task<T>)result).GetAwaiter().GetResult();
        }
    }
}
