// Stand-in for the Windows Script Host's WScript.Shell COM object, which Mono lacks: Save writes the link's settings to the link file as text.
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string file) { return new Shortcut { file = file }; }
    }

    public class Shortcut
    {
        internal string file;
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }
        public void Save() { File.WriteAllLines(file, new[] { "TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory, "Description=" + Description, "IconLocation=" + IconLocation }); }
    }
}
