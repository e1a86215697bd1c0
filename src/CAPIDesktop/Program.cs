/*
 * Starts the desktop application with invariant culture defaults and hands control to the
 * single-instance application host. Any exception that escapes startup or the message loop is
 * written to a crash log and shown in a dialog, and then the process is killed.
 */
using System;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using CAPIDesktop.Utils;

namespace CAPIDesktop
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                // Invariant culture becomes the default for threads that don't choose their own,
                // so number and date formatting does not change with the machine's regional
                // settings.
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
                CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
                var application = new ProgramApplicationServices();
                application.Run(args);
            }
            catch (Exception ex)
            {
                UnhandledException(ex);
                // Kill ends the process at once, after the dialog is dismissed, and runs no
                // further shutdown handling.
                Process.GetCurrentProcess().Kill();
            }
        }

        private static void UnhandledException(Exception ex)
        {
            string caption = "Application Error";
            string baseMessage = "A critical error has occurred and we have to shut down.";

            // Write to c:\temp\OfflineSurveysCrash.log
            const string folder = @"C:\Temp";
            string filename = Path.Combine(folder, "OfflineSurveysCrash.log");
            Directory.CreateDirectory(folder);
            // Removing the previous log first means the file holds only the most recent crash.
            File.Delete(filename);
            using (var writer = new StreamWriter(filename))
            {
                writer.WriteLine("Offline Surveys Crash Info");
                writer.WriteLine();
                writer.WriteLine("App Version: " + FileVersionInfo.GetVersionInfo(
                    typeof(Program).Assembly.Location).FileVersion);
                writer.WriteLine();
                writer.WriteLine(ex.ToString());
            }
            MessageBox.Show(baseMessage, caption);
        }
    }
}
