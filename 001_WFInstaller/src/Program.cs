using System;
using System.Windows.Forms;
using OBLAVAN.Tempus;

namespace WFInstaller
{
    internal static class Program
    {
        /// <summary>
        /// Starts the splash, which updates and launches Tempus; with the argument --config the
        /// version manager window opens instead.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            Env.Detect();
            Application.EnableVisualStyles();
            Application.Run(args.Length == 1 && args[0] == "--config" ? new Config() : new Splash());
        }
    }
}
