/*
 * Runs PEGame, and if it throws, disposes its graphics device when one exists and is still alive.
 * It then runs an ExceptionViewer with the game's static gamer-services component, that
 * component's initialized flag and the caught exception.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Packeis
{
    /// <summary>
    /// The main class.
    /// </summary>
    internal static class Program
    {
        #region Main

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            PEGame game = null;

            try
            {
                game = new PEGame();
                game.Run();
            }
            catch (Exception ex)
            {
                // The game may have failed before creating a device, or already disposed it.
                if (game != null && game.GraphicsDevice != null && !game.GraphicsDevice.IsDisposed)
                    game.GraphicsDevice.Dispose();

                ExceptionViewer exceptionViewer = new ExceptionViewer(PEGame.GamerServices, PEGame.GamerServicesIsInitialized, ex);
                exceptionViewer.Run();
            }
        }
        #endregion
    }
}
