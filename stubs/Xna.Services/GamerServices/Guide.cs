// Stand-in for XNA's Guide and MessageBoxIcon (not in MonoGame): message boxes are native SDL
// dialogs, the keyboard input box is drawn by GamerServicesComponent, sign-in gives one local
// profile, and the game stays a trial unless a test turns SimulateTrialMode off.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon
    {
        None,
        Error,
        Warning,
        Alert
    }

    public static class Guide
    {
        #region Fields

        private static int visibleCount;
        private static readonly object signInLock = new object();

        // The open keyboard input box; all of it is used on the game thread only.
        private static TaskCompletionSource<string> keyboardInput;
        private static AsyncCallback keyboardCallback;
        internal static string KeyboardTitle;
        internal static string KeyboardDescription;
        internal static readonly StringBuilder KeyboardText = new StringBuilder();

        #endregion Fields

        #region Properties

        /// <summary>
        /// True while a message box or the keyboard input box is open. It turns false before the
        /// box's callback runs, so a callback may wait for it.
        /// </summary>
        public static bool IsVisible
        {
            get { return Volatile.Read(ref visibleCount) > 0; }
        }

        /// <summary>
        /// The game is never bought here; only a test's own call may turn this off.
        /// </summary>
        public static bool SimulateTrialMode { get; set; } = true;

        public static bool IsTrialMode
        {
            get { return SimulateTrialMode; }
        }

        internal static bool IsKeyboardInputOpen
        {
            get { return keyboardInput != null; }
        }

        #endregion Properties

        #region Message box

        /// <summary>
        /// Shows a native dialog on a worker thread. Its result is the index of the chosen button,
        /// or null when the dialog was closed without one.
        /// </summary>
        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            string[] labels = buttons.ToArray();
            Interlocked.Increment(ref visibleCount);
            return AsyncCall.Begin(() =>
            {
                try { return ShowMessageBox(title, text, labels, focusButton, icon); }
                finally { Interlocked.Decrement(ref visibleCount); }
            }, callback, state);
        }

        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return AsyncCall.End<int?>(result);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MessageBoxButtonData
        {
            public uint flags;
            public int buttonid;
            public IntPtr text;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MessageBoxData
        {
            public uint flags;
            public IntPtr window;
            public IntPtr title;
            public IntPtr message;
            public int numbuttons;
            public IntPtr buttons;
            public IntPtr colorScheme;
        }

        [DllImport("libSDL2-2.0.so.0")]
        private static extern int SDL_ShowMessageBox(ref MessageBoxData messageboxdata, ref int buttonid);

        [DllImport("libSDL2-2.0.so.0")]
        private static extern IntPtr SDL_GetError();

        private static unsafe int? ShowMessageBox(string title, string text, string[] buttons, int focusButton, MessageBoxIcon icon)
        {
            List<IntPtr> strings = new List<IntPtr>();
            try
            {
                MessageBoxButtonData[] buttonData = new MessageBoxButtonData[buttons.Length];
                for (int i = 0; i < buttons.Length; i++)
                {
                    // Flag 1: Return picks the focused button.
                    buttonData[i].flags = i == focusButton ? 1u : 0u;
                    buttonData[i].buttonid = i;
                    buttonData[i].text = Utf8(strings, buttons[i]);
                }

                fixed (MessageBoxButtonData* buttonPointer = buttonData)
                {
                    MessageBoxData data = new MessageBoxData();
                    // 0x10 error, 0x20 warning, 0x40 information; 0x80 lays the buttons out left to right.
                    data.flags = (icon == MessageBoxIcon.Error ? 0x10u : icon == MessageBoxIcon.Warning ? 0x20u : icon == MessageBoxIcon.Alert ? 0x40u : 0u) | 0x80u;
                    data.title = Utf8(strings, title);
                    data.message = Utf8(strings, text);
                    data.numbuttons = buttons.Length;
                    data.buttons = (IntPtr)buttonPointer;

                    int chosen = -1;
                    if (SDL_ShowMessageBox(ref data, ref chosen) != 0)
                        throw new InvalidOperationException("SDL_ShowMessageBox: " + Marshal.PtrToStringUTF8(SDL_GetError()));
                    return chosen < 0 ? (int?)null : chosen;
                }
            }
            finally
            {
                foreach (IntPtr pointer in strings)
                    Marshal.FreeCoTaskMem(pointer);
            }
        }

        private static IntPtr Utf8(List<IntPtr> strings, string text)
        {
            IntPtr pointer = Marshal.StringToCoTaskMemUTF8(text ?? "");
            strings.Add(pointer);
            return pointer;
        }

        #endregion Message box

        #region Keyboard input

        /// <summary>
        /// Opens the input box that GamerServicesComponent draws over the game, starting with
        /// defaultText. A box still open is cancelled first.
        /// </summary>
        public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
        {
            if (keyboardInput != null)
                CloseKeyboardInput(null);

            keyboardInput = new TaskCompletionSource<string>(state);
            keyboardCallback = callback;
            KeyboardTitle = title;
            KeyboardDescription = description;
            KeyboardText.Clear().Append(defaultText);
            Interlocked.Increment(ref visibleCount);
            return keyboardInput.Task;
        }

        /// <summary>
        /// The accepted text, or null when the box was cancelled.
        /// </summary>
        public static string EndShowKeyboardInput(IAsyncResult result)
        {
            return AsyncCall.End<string>(result);
        }

        /// <summary>
        /// Feeds one key of the game window's text input to the open box: Backspace deletes,
        /// Enter accepts, Escape cancels. The box has the keyboard, as the Guide has the pads on
        /// the console: the key is taken out of MonoGame's keyboard state (SDL puts it there just
        /// before this event), so the Enter that accepts a name does not also press the control
        /// under the cursor, which would open the box again, nor Escape the frame's Back.
        /// </summary>
        internal static void TypeKey(TextInputEventArgs e)
        {
            if (keyboardInput == null)
                return;

            (typeof(Keyboard).GetField("_keys", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null) as List<Keys>)?.Remove(e.Key);

            if (e.Key == Keys.Back)
            {
                if (KeyboardText.Length > 0)
                    KeyboardText.Length--;
            }
            else if (e.Key == Keys.Enter)
                CloseKeyboardInput(KeyboardText.ToString());
            else if (e.Key == Keys.Escape)
                CloseKeyboardInput(null);
            else if (!char.IsControl(e.Character))
                KeyboardText.Append(e.Character);
        }

        /// <summary>
        /// Hides the box, then runs its callback on a worker thread.
        /// </summary>
        private static void CloseKeyboardInput(string text)
        {
            TaskCompletionSource<string> input = keyboardInput;
            AsyncCallback callback = keyboardCallback;
            keyboardInput = null;
            keyboardCallback = null;
            Interlocked.Decrement(ref visibleCount);

            input.SetResult(text);
            if (callback != null)
                Task.Run(() => callback(input.Task));
        }

        #endregion Keyboard input

        #region Marketplace and sign-in

        /// <summary>
        /// There is no store here: nothing is ever bought.
        /// </summary>
        public static void ShowMarketplace(PlayerIndex player)
        {
        }

        /// <summary>
        /// Signs in the local user's profile on PlayerIndex.One, if nobody is signed in yet.
        /// </summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            lock (signInLock)
            {
                if (Gamer.SignedInGamers.Count == 0)
                    Gamer.SignedInGamers = new SignedInGamerCollection(new SignedInGamer[] { new SignedInGamer(Environment.UserName, PlayerIndex.One) });
            }
        }

        #endregion Marketplace and sign-in
    }
}
