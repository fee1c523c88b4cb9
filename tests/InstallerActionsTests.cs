using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace installer_library.Tests
{
    // Each test runs the jobs as a setup would, through stubs/InstallUtil in a child process, with
    // its working folder, HOME and registry in a fresh folder, and checks what they left there.
    public class InstallerActionsTests : IDisposable
    {
        private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xUnit makes a fresh instance for each test, so every test gets its own random folder,
        /// and Dispose deletes it.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string targetDir;

        public InstallerActionsTests()
        {
            targetDir = Path.Combine(home, "app");
            Directory.CreateDirectory(targetDir);
        }

        public void Dispose() => Directory.Delete(home, true);

        private void Run(params string[] parameters)
        {
            // TargetDir ends with a separator, yet the program's folder must still come back equal
            // to targetDir without it.
            var words = new[] { Path.Combine(Output, "InstallUtil.exe"), "/TargetDir=" + targetDir + "/" }
                .Concat(parameters).Concat(new[] { Path.Combine(Output, "installer_library.dll") });
            // Every word is quoted and inner quotes are escaped, so a product name holding a quote
            // or a space reaches InstallUtil as one argument.
            var start = new ProcessStartInfo("mono", string.Join(" ", words.Select(w => "\"" + w.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                WorkingDirectory = home
            };
            start.EnvironmentVariables["HOME"] = home;
            // Registry writes land inside the test folder, where RunValue reads the Run key's
            // values.xml.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(home, "registry");
            // The stubs folder, four levels above the output folder, goes first on PATH so its
            // commands are found before any real ones.
            start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Output, "../../../../stubs")) + ":" + start.EnvironmentVariables["PATH"];
            // Without this variable the config folder falls back to HOME/.config, which the
            // uninstall test builds its application-data path on.
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (var process = Process.Start(start))
            {
                // Standard error is read to the end before waiting, so a child that fills the pipe
                // cannot block both processes.
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, errors);
            }
        }

        private string[][] Rules()
        {
            string file = Path.Combine(home, ".netsh-rules");
            // No rules file means no rules; each line holds tab-separated fields, the name first
            // and the program second.
            return File.Exists(file) ? File.ReadAllLines(file).Select(line => line.Split('\t')).ToArray() : new string[0][];
        }

        private string RunValue(string name)
        {
            string file = Path.Combine(home, "registry/LocalMachine/software/microsoft/windows/currentversion/run/values.xml");
            return File.Exists(file)
                ? XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).SingleOrDefault()
                : null;
        }

        // The folder under root that holds the shortcut name.lnk, whatever the code names it.
        private static string StartMenuFolder(string root, string name) =>
            Directory.GetDirectories(root).SingleOrDefault(d => File.Exists(Path.Combine(d, name + ".lnk")));

        // Mono has no desktop folder: the code's "\<name>.lnk" lands in the working folder.
        private string DesktopShortcut(string name) => Path.Combine(home, @"\" + name + ".lnk");

        [Fact]
        public void InstallMakesRuleShortcutsAndRunValue()
        {
            Run("/ProductName=Demo App", "/DESKTOP=1", "/STARTUP=1");

            string[] rule = Assert.Single(Rules());
            Assert.Equal("Demo App", rule[0]);
            string program = rule[1];
            Assert.Equal(targetDir, Path.GetDirectoryName(program));
            Assert.Equal(new[] { program, targetDir }, File.ReadAllLines(Path.Combine(StartMenuFolder(home, "Demo App"), "Demo App.lnk")));
            Assert.Equal(new[] { program, targetDir }, File.ReadAllLines(DesktopShortcut("Demo App")));
            Assert.Equal(program, RunValue("Demo App"));
        }

        [Fact]
        public void InstallWithoutDesktopAndStartupMakesNeither()
        {
            Run("/ProductName=Plain");

            Assert.NotNull(StartMenuFolder(home, "Plain"));
            Assert.False(File.Exists(DesktopShortcut("Plain")));
            Assert.Null(RunValue("Plain"));
        }

        [Fact]
        public void UninstallRemovesWhatInstallMade()
        {
            // The quote is left out of the rule's name, and uninstall still finds the rule.
            string[] install = { "/ProductName=Un\"install", "/DESKTOP=1", "/STARTUP=1" };
            // Uninstall gets the same parameters as install, with /u in front.
            string[] uninstall = new[] { "/u" }.Concat(install).ToArray();
            Run(install);
            string[] rule = Assert.Single(Rules());
            Assert.Equal("Uninstall", rule[0]);
            string startMenu = StartMenuFolder(home, "Un\"install");
            // Only the part after the last backslash of the start-menu folder's name names the
            // application-data folder under .config.
            string appData = Path.Combine(home, ".config", startMenu.Split('\\').Last(), Path.GetFileNameWithoutExtension(rule[1]));
            Directory.CreateDirectory(appData);
            File.WriteAllText(Path.Combine(appData, "settings"), "");

            Run(uninstall);

            Assert.Empty(Rules());
            Assert.Null(RunValue("Un\"install"));
            Assert.False(File.Exists(DesktopShortcut("Un\"install")));
            Assert.False(Directory.Exists(startMenu));
            Assert.False(Directory.Exists(appData));

            // With the start-menu folder already gone, uninstall still clears the application data.
            Directory.CreateDirectory(appData);
            Run(uninstall);
            Assert.False(Directory.Exists(appData));

            // A start-menu folder that holds something else loses only the shortcut.
            Run(install);
            string other = Path.Combine(startMenu, "Other.lnk");
            File.WriteAllText(other, "");
            Run(uninstall);
            Assert.Equal(new[] { other }, Directory.GetFileSystemEntries(startMenu));
        }

        [Fact]
        public void AllUsersShortcutGoesToCommonStartMenu()
        {
            // The all-users folder is shared by every run, so the name is this test's own.
            string name = "Everyone " + Path.GetFileName(home);
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Run("/ProductName=" + name, "/ALLUSERS=1");
            // The common start menu is looked for beside CommonApplicationData, under its parent
            // folder.
            string startMenu = StartMenuFolder(Path.GetDirectoryName(common), name);
            Assert.StartsWith(common, startMenu);
            Assert.Null(StartMenuFolder(home, name));

            Run("/u", "/ProductName=" + name, "/ALLUSERS=1");

            Assert.False(Directory.Exists(startMenu));
        }
    }
}
