/*
 * Stand-in for the Windows Script Host shell object (ProgId "WScript.Shell"), which Mono has no
 * COM for. Microsoft.VisualBasic's CreateObject under Mono makes the class that carries this
 * ProgId from an assembly in the program's folder, so only the tests reference this project.
 * It serves what InstallerEngine.Install calls: CreateShortcut, the shortcut's TargetPath,
 * Arguments and WorkingDirectory, and Save, which writes those values as text at the shortcut's
 * path instead of a binary .lnk file.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace WshShell
{
    [ProgId("WScript.Shell")]
    public class WshShell
    {
        public WshShortcut CreateShortcut(string path)
        {
            return new WshShortcut(path);
        }
    }

    public class WshShortcut
    {
        private readonly string _path;

        public WshShortcut(string path)
        {
            _path = path;
        }

        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// One "Name=value" line a member, in the order they are declared.
        /// </summary>
        public void Save()
        {
            File.WriteAllLines(_path, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments, "WorkingDirectory=" + WorkingDirectory });
        }
    }
}
