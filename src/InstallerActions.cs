using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace installer_library
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class InstallerActions : Installer
    {
        public InstallerActions()
        {
        }
        protected override void OnAfterInstall(IDictionary savedState)
        {
            // Calling the base first raises the AfterInstall event before these custom steps run.
            base.OnAfterInstall(savedState);

            // TargetDir usually ends with a backslash, so GetDirectoryName drops only that
            // separator and returns the folder itself, e.g. "C:\Apps\Selsatia\" gives
            // "C:\Apps\Selsatia".
            string targetDir = System.IO.Path.GetDirectoryName(Context.Parameters["TargetDir"]);
            OpenFirewallForProgram(System.IO.Path.Combine(targetDir, "Selsatia Concierge.exe"), Context.Parameters["ProductName"]);

            string exePath = System.IO.Path.Combine(targetDir, "Selsatia Concierge.exe");

            // Desktop shortcut path
            string desktopShortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory).Trim() + @"\" + Context.Parameters["ProductName"] + @".lnk";

            // Start menu shortcut path
            string startMenuFolder;
            if (Context.Parameters["ALLUSERS"] == "1")
            {
                startMenuFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).Trim() + @"\Microsoft\Windows\Start Menu\Programs\Selsatia";
            }
            else
            {
                startMenuFolder = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu).Trim() + @"\Programs\Selsatia";
            }

            if (!Directory.Exists(startMenuFolder))
            {
                // Shortcut creation fails if the target folder does not exist.
                Directory.CreateDirectory(startMenuFolder);
            }

            string startMenuShortcutPath = System.IO.Path.Combine(startMenuFolder, Context.Parameters["ProductName"] + ".lnk");

            CreateShortcut(startMenuShortcutPath, exePath, targetDir);

            // Create desktop shortcut if desired
            if (Context.Parameters["DESKTOP"] == "1")
            {
                CreateShortcut(desktopShortcutPath, exePath, targetDir);
            }

            // Create start-on-boot if desired
            if (Context.Parameters["STARTUP"] == "1")
            {
                // A value under HKLM Run starts the program at logon for every user, and writing
                // it needs administrator rights.
                RegistryKey runKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                runKey.SetValue(Context.Parameters["ProductName"], System.IO.Path.Combine(targetDir, "Selsatia Concierge.exe"));
                runKey.Close();
            }
        }
        private void CreateShortcut(string shortcutPath, string targetPath, string workingDir)
        {
            // The COM object is late-bound through dynamic, which is why Microsoft.CSharp is
            // referenced.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            var shortcut = shell.CreateShortcut(shortcutPath);

            shortcut.TargetPath = targetPath; // Path to EXE within installation directory
            shortcut.WorkingDirectory = workingDir;
            // Nothing is written to disk until Save is called.
            shortcut.Save();
        }
        protected override void OnAfterUninstall(IDictionary savedState)
        {
            base.OnAfterUninstall(savedState);
            // netsh deletes the rule by name, so ProductName must match the value used at install
            // time or the rule stays.
            CloseFirewallForProgram(Context.Parameters["ProductName"]);

            // Desktop shortcut path
            string desktopShortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory).Trim() + @"\" + Context.Parameters["ProductName"] + @".lnk";

            // Remove from startup registry: install writes the value with STARTUP=1 whatever ALLUSERS is
            RegistryKey runKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            // Passing false means a missing value does not throw.
            runKey.DeleteValue(Context.Parameters["ProductName"], false);
            runKey.Close();

            // Determine Start Menu folder holding the shortcut
            string startMenuFolder;
            // This choice must match the one made at install time, or the shortcut and folder are
            // looked for in the wrong Start menu.
            if (Context.Parameters["ALLUSERS"] == "1")
            {
                startMenuFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).Trim() + @"\Microsoft\Windows\Start Menu\Programs\Selsatia";
            }
            else
            {
                startMenuFolder = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu).Trim() + @"\Programs\Selsatia";
            }

            // Start menu shortcut path
            string startMenuShortcutPath = System.IO.Path.Combine(startMenuFolder, Context.Parameters["ProductName"] + ".lnk");

            // Delete Shortcuts
            if (System.IO.File.Exists(desktopShortcutPath))
            {
                System.IO.File.Delete(desktopShortcutPath);
            }
            if (System.IO.File.Exists(startMenuShortcutPath))
            {
                System.IO.File.Delete(startMenuShortcutPath);
            }
            // The folder is deleted only when empty, so other entries in the shared Selsatia
            // folder survive. A non-recursive Directory.Delete would throw on a non-empty folder.
            if (Directory.Exists(startMenuFolder) && !Directory.EnumerateFileSystemEntries(startMenuFolder).Any())
            {
                Directory.Delete(startMenuFolder);
            }

            // Clean up application data
            var userAppData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selsatia", "Selsatia Concierge");
            if (Directory.Exists(userAppData))
            {
                // Deletes recursively, so all per-user data under this folder is lost.
                Directory.Delete(userAppData, true);
            }

            var appData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Selsatia", "Selsatia Concierge");
            if (Directory.Exists(appData))
            {
                // Deletes recursively, removing the shared data for all users.
                Directory.Delete(appData, true);
            }
        }
        // Call this to create an inbound allow firewall rule for a given program
        private static void OpenFirewallForProgram(string exeFileName, string displayName)
        {
            var firewallProcess = Process.Start(new ProcessStartInfo()
            {
                FileName = "netsh",
                Arguments = string.Format("advfirewall firewall add rule name = \"{1}\" dir =in action = allow program = \"{0}\" enable = yes", StripQuotes(exeFileName), StripQuotes(displayName)),
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // Waits so the rule exists before installation continues.
            firewallProcess.WaitForExit();
        }
        private static void CloseFirewallForProgram(string displayName)
        {
            var firewallProcess = Process.Start(new ProcessStartInfo()
            {
                FileName = "netsh",
                Arguments = string.Format("advfirewall firewall delete rule name = \"{0}\"", StripQuotes(displayName)),
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // Waits so the rule is gone before uninstall continues.
            firewallProcess.WaitForExit();
        }
        // Keeps a value inside its quoted command-line argument
        private static string StripQuotes(string value)
        {
            // Removes every double quote so the value cannot close the surrounding quoted netsh
            // argument early, e.g. Ab"c becomes Abc. A null value passes through as null.
            return value == null ? null : value.Replace("\"", string.Empty);
        }
    }
}
