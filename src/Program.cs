using System;
using System.Windows.Forms;

namespace DirectshowBroadcasterNamespace
{
    static class Program
    {
        /// <summary>
        /// Start the meeting; the only argument is an invitation URL.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new Meeting(args.Length > 0 ? args[0] : ""));
        }
    }
}
