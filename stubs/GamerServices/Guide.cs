/*
 * Stand-in for XNA's Xbox Live guide (Microsoft.Xna.Framework.GamerServices), which no registry
 * serves and which cannot run here. It holds only the members the game calls. There is no
 * marketplace behind it: the game always runs as an unpaid trial, ShowMarketplace buys nothing,
 * the guide is never on screen, and a message box is printed to the console and answered at once
 * with its first button.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon
    {
        None,
        Error,
        Warning,
        Alert,
    }

    public static class Guide
    {
        // Nothing in the program sets this: the game has not been bought.
        private static bool isTrialMode = true;

        public static bool IsTrialMode
        {
            get { return isTrialMode; }
        }

        public static bool IsVisible
        {
            get { return false; }
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.WriteLine("Marketplace shown for " + player + ": nothing was bought.");
        }

        public static IAsyncResult BeginShowMessageBox(string title, string text, string[] buttons, int focusButton,
            MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            Console.WriteLine(icon + ": " + title + ": " + text);
            MessageBoxResult result = new MessageBoxResult(state);
            if (callback != null)
            {
                callback(result);
            }
            return result;
        }

        /// <summary>
        /// An answered message box: the button that had the focus was chosen.
        /// </summary>
        private class MessageBoxResult : IAsyncResult
        {
            readonly object state;
            readonly ManualResetEvent done = new ManualResetEvent(true);

            public MessageBoxResult(object state)
            {
                this.state = state;
            }

            public object AsyncState { get { return state; } }
            public WaitHandle AsyncWaitHandle { get { return done; } }
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }
    }

    /// <summary>
    /// The component that pumped Xbox Live's services; here there is nothing to pump.
    /// </summary>
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game)
            : base(game)
        {
        }
    }
}
