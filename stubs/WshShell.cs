// Stand-in for the Windows shell's COM object "WScript.Shell", which Mono cannot activate: only the shortcut members
// that InstallCore calls. A shortcut is kept as plain text, one property a line, not in the binary .lnk format.
using System.IO;

public class WshShell { public WshShortcut CreateShortcut(string path) { return new WshShortcut(path); } }
public class WshShortcut {
    readonly string path;
    public string TargetPath { get; set; } = ""; public string WorkingDirectory { get; set; } = ""; public string Description { get; set; } = "";
    public WshShortcut(string path) { this.path = Path.GetFullPath(path); if (File.Exists(path)) { string[] l = File.ReadAllLines(path); TargetPath = l[0]; WorkingDirectory = l[1]; Description = l[2]; } }
    public void Save() { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory, Description }); }
}
