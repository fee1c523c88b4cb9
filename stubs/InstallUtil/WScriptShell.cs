// Stand-in for the Windows Script Host's WScript.Shell COM object, with just what the installer
// calls. A shortcut is saved as a plain-text file: its target on the first line, its working
// folder on the second.
using System.IO;

namespace InstallUtil
{
    public class WScriptShell
    {
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut(path);
        }
    }

    public class Shortcut
    {
        private readonly string path;

        public Shortcut(string path)
        {
            this.path = path;
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }

        public void Save()
        {
            File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory });
        }
    }
}
