using System;
using System.Threading;
using System.Windows.Forms;

namespace BunnySnap
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool createdNew;
            using (EventWaitHandle signal = new EventWaitHandle(false, EventResetMode.AutoReset, "BunnySnap.Activate", out createdNew))
            {
                // A copy is already running: it reveals its launcher when signalled, and this one ends.
                if (!createdNew)
                {
                    signal.Set();
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new BunnySnapContext(Array.IndexOf(args, "--startup") < 0, signal));
            }
        }
    }
}
