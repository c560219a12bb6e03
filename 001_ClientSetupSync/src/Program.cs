/*
 * Runs one client setup sync when no other copy of this program is running, and sends its start
 * and end times to the debug output.
 */
using System;
using System.Threading;

namespace ClientSetupSync
{
    internal class Program
    {
        /// <summary>
        /// Kept in a static field so the named mutex stays referenced, and so held, for the life of
        /// the process.
        /// </summary>
        private static Mutex mutex;
        private static void Main(string[] args)
        {
            bool isNewInstance;
            // isNewInstance is false when another process already created a mutex with this name,
            // and that is how a second copy detects the first.
            mutex = new Mutex(false, "{524AA3C0-3E7C-4a1a-8B33-07BC839D5982}", out isNewInstance);

            if (!isNewInstance)
            {
                Utils.DebugString("Already Running...");
                return;
            }

            Sync s = new Sync();

            Utils.DebugString("Start " + DateTime.Now.ToString());
            s.Start(args);
            Utils.DebugString("End " + DateTime.Now.ToString());
        }
    }
}
