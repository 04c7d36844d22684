#region Namespaces

using System;
using System.Windows.Forms;

#endregion

namespace Sv2Updater
{
    /// <summary>
    /// Helper class that is to be used only to load the <see cref="WindowsFormsLoader"/> class.
    /// </summary>
    static class Program
    {
        #region Public Methods
        /// <summary>
        /// The main entry point for this application.
        /// </summary>
        /// <param name="commandLine">Parameters passed in through the command line.</param>
        [STAThread]
        static void Main(string[] commandLine)
        {
            try
            {
                WindowsFormsLoader.Load(commandLine);
            }
            catch (Exception exception)
            {
                System.Console.WriteLine("");
                System.Console.WriteLine("Matrox PCIe Device Updater");
                System.Console.WriteLine("Copyright (c) 2016 Matrox Graphics Inc.");
                System.Console.WriteLine("");
                System.Console.WriteLine("An error occurred while attempting to load the user interface: " + exception.Message);
                System.Console.WriteLine("PciUpdater.exe requires mono, to install it, run this command:");
                System.Console.WriteLine("sudo apt-get install mono-complete");
                System.Console.WriteLine("");
                Environment.ExitCode = 1;
            }
        }
        #endregion Public Methods
    }
}
