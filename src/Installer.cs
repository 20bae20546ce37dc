/*
 * Puts the running exe into a per-user folder under Home and starts it from there, with a start
 * at logon in the current user's Run key. IsInstalledCopy tells the copy in that folder from any
 * other, so Program knows whether to install or to run. Install and Uninstall first end a running
 * installed copy, the one holding the tray's mutex, so its file can be replaced or removed.
 * Errors go to Config.Log rather than up to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace SirenDesktop
{
    /// <summary>
    /// Keeps one copy of the app in the user's own folder and starts it when they log on.
    /// </summary>
    public static class Installer
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunName = "SirenDesktop";

        /// <summary>
        /// The install folder, beside the settings in Home, so SIREN_HOME moves it too.
        /// </summary>
        public static string Folder { get { return Path.Combine(Config.Home, "app"); } }

        /// <summary>The exe this process runs, wherever it was started from.</summary>
        private static string Running { get { return Path.GetFullPath(typeof(Installer).Assembly.Location); } }

        private static string Installed { get { return Path.Combine(Folder, Path.GetFileName(Running)); } }

        public static bool IsInstalledCopy
        {
            get { return String.Equals(Running, Path.GetFullPath(Installed), StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Copies this exe and its config file into the folder, starts it at logon with
        /// --background, and starts it now, with --updated when this run came from an update.
        /// </summary>
        public static void Install(bool updated)
        {
            try
            {
                End();
                Directory.CreateDirectory(Folder);
                foreach (var file in new[] { Running, Running + ".config" }.Where(File.Exists))
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)), true);
                using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
                    run.SetValue(RunName, "\"" + Installed + "\" --background");
                Process.Start(new ProcessStartInfo(Installed, updated ? "--updated" : "")
                    { UseShellExecute = false, WorkingDirectory = Folder });
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
                || error is System.ComponentModel.Win32Exception || error is System.Security.SecurityException)
            {
                Config.Log("install failed: " + error.Message);
            }
        }

        /// <summary>
        /// Removes the start at logon and the installed files; the settings in Home stay.
        /// </summary>
        public static void Uninstall()
        {
            try
            {
                using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    if (run != null) run.DeleteValue(RunName, false);
                End();
                if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
                || error is System.Security.SecurityException)
            {
                Config.Log("uninstall failed: " + error.Message);
            }
        }

        /// <summary>
        /// Ends every other process running the installed exe and waits for it to go.
        /// </summary>
        private static void End()
        {
            var self = Process.GetCurrentProcess().Id;
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Running)))
            {
                try
                {
                    if (process.Id == self || !String.Equals(process.MainModule.FileName, Installed, StringComparison.OrdinalIgnoreCase))
                        continue;
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (Exception error) when (error is InvalidOperationException || error is System.ComponentModel.Win32Exception)
                {
                    Config.Log("could not end the running copy: " + error.Message);
                }
            }
        }
    }
}
