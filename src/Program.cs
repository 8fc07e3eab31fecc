/*
 * The setup's start: reads the command line and opens SetupWindow. "/uninstall" opens it in
 * uninstall mode, as the Apps & Features entry and the Start Menu uninstall shortcut that
 * InstallerEngine.Install writes start it; "/dir=<folder>" hands a custom target folder to the
 * window, which keeps it only when InstallerEngine.IsSafeInstallDir accepts it.
 */
using System;
using System.Windows;

namespace ZeroTickSetup
{
    /// <summary>
    /// Holds Main; WPF needs the single-threaded apartment on the thread that runs the window.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool uninstall = false;
            string dir = null;
            foreach (string arg in args)
            {
                if (string.Equals(arg, "/uninstall", StringComparison.OrdinalIgnoreCase)) uninstall = true;
                else if (arg.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase)) dir = arg.Substring("/dir=".Length);
            }
            new Application().Run(new SetupWindow(uninstall, dir));
        }
    }
}
