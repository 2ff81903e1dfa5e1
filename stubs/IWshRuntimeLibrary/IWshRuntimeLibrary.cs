// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary), which does not exist off Windows.
// Only the members that CyneVik.Oem calls. A shortcut is a plain text file of "Name=value" lines:
// Save writes it at its path, and CreateShortcut of an existing file reads its target back.
using System.IO;
using System.Linq;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }

        string WorkingDirectory { get; set; }

        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string _path;

        public WshShortcut(string path)
        {
            _path = path;
            if (File.Exists(path))
            {
                var values = File.ReadAllLines(path).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
                TargetPath = values.TryGetValue(nameof(TargetPath), out var target) ? target : "";
                WorkingDirectory = values.TryGetValue(nameof(WorkingDirectory), out var workingDirectory) ? workingDirectory : "";
            }
        }

        public string TargetPath { get; set; } = "";

        public string WorkingDirectory { get; set; } = "";

        public void Save()
        {
            File.WriteAllLines(_path, new[] { $"{nameof(TargetPath)}={TargetPath}", $"{nameof(WorkingDirectory)}={WorkingDirectory}" });
        }
    }
}
