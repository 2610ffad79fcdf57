using System;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;

namespace Packeis
{
    /// <summary>
    /// Displays error messages for exceptions caught by try-catch blocks.
    /// </summary>
    public class ExceptionViewer : Game
    {
        protected GamerServicesComponent gamerServices;
        protected bool gamerServicesIsInitialized;
        /// <summary>
        /// The exception text split into pages of at most 255 characters, each shown in its own
        /// message box.
        /// </summary>
        protected string[] messages;
        #region Class initialization and destruction

        /// <summary>
        /// Class initialization
        /// </summary>
        /// <param name="exception">The Exception which is to be shown</param>
        public ExceptionViewer(GamerServicesComponent gamerServices, bool gamerServicesIsInitialized, Exception exception)
        {
            string message = "No exception given!";
            new GraphicsDeviceManager(this);
            this.gamerServices = gamerServices;
            this.gamerServicesIsInitialized = gamerServicesIsInitialized;

            if(exception != null)
                message = exception.ToString();

            // Example: a 600 character text gives (600 + 254) / 255 = 3 pages of 255, 255 and 90
            // characters.
            messages = new string[(message.Length + 254) / 255];

            for (int i = 0; i < messages.Length; i++)
                messages[i] = message.Substring(i * 255, Math.Min(255, message.Length - i * 255));
        }
        #endregion

        #region Update and Draw

        #region Initialize
        /// <summary>
        /// Initializes the game system and enables the messagebox for the exception.
        /// </summary>
        protected override void Initialize()
        {
            // A component that is not yet initialized goes in before base.Initialize so it gets
            // initialized along with the game.
            if (gamerServices == null || !gamerServicesIsInitialized)
            {
                if (gamerServices != null)
                    Components.Add(gamerServices);
                else Components.Add(new GamerServicesComponent(this));
            }

            base.Initialize();

            // An already initialized component goes in only after base.Initialize.
            if (gamerServices != null && gamerServicesIsInitialized)
                Components.Add(gamerServices);

            ShowMessage(0);
        }
        #endregion

        /// <summary>
        /// Shows one page of the exception message with buttons to page through it or exit
        /// </summary>
        /// <param name="iMessage">The index of the next message</param>
        private void ShowMessage(int iMessage)
        {
            // Out of range indexes show nothing.
            if (iMessage < 0 || messages.Length <= 0 ||iMessage >= messages.Length)
                return;

            string[] buttons;
            int defaultButton;

            // The button order decides what each result index means in MessageBox_Exception, so
            // both places have to change together.
            if (messages.Length <= 1)
            {
                buttons = new string[] { "Exit" };
                defaultButton = 0;
            }
            else if (iMessage == 0)
            {
                buttons = new string[] { "Next page", "Exit" };
                defaultButton = 0;
            }
            else if (iMessage == messages.Length - 1)
            {
                buttons = new string[] { "Previous page", "Exit" };
                defaultButton = 1;
            }
            else
            {
                buttons = new string[] { "Next page", "Previous page", "Exit" };
                defaultButton = 0;
            }

            //Wait till the guide is invisible :)
            while (Guide.IsVisible)
                Thread.Sleep(1);

            // The page index is passed as the async state so the callback knows which page was
            // answered.
            Guide.BeginShowMessageBox("Game crashed! :'(", messages[iMessage], buttons, defaultButton, MessageBoxIcon.Warning, 
                MessageBox_Exception, iMessage);
        }

        /// <summary>
        /// Reads the data coming from the messagebox
        /// </summary>
        /// <param name="ar">Its AsyncState holds the index of the last shown message</param>
        private void MessageBox_Exception(IAsyncResult ar)
        {
            int? output = Guide.EndShowMessageBox(ar);

            // A closed box with no button chosen, or an unknown page index, ends the viewer.
            if (output != null && ar.AsyncState is int && (int)ar.AsyncState >= 0 && (int)ar.AsyncState < messages.Length)
            {
                if (messages.Length <= 1)
                    Exit();
                else if ((int)ar.AsyncState == 0)
                    if (output.Value == 0) ShowMessage((int)ar.AsyncState + 1);
                    else Exit();
                else if ((int)ar.AsyncState == messages.Length - 1)
                    if (output.Value == 0) ShowMessage((int)ar.AsyncState - 1);
                    else Exit();
                else if (output.Value == 0) ShowMessage((int)ar.AsyncState + 1);
                else if (output.Value == 1) ShowMessage((int)ar.AsyncState - 1);
                else Exit();
            }
            else
            {
                Exit();
            }
        }
        #endregion
    }
}
