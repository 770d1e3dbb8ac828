// Stand-in for the Windows Script Host COM object (IWshRuntimeLibrary.WshShell), which exists only
// on Windows: only the members that this project calls. HWInstallProcess compiles this file in
// beside its IWshShortcut interface. Save writes the shortcut as a plain text file.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        /// <summary>
        /// A shortcut object for the .lnk path; nothing is written until its Save.
        /// </summary>
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    internal class WshShortcut : IWshShortcut
    {
        public WshShortcut(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; private set; }
        public string Arguments { get; set; }
        public string IconLocation { get; set; }
        public string TargetPath { get; set; }
        public int WindowStyle { get; set; }
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Writes one "name=value" line per property to FullName.
        /// </summary>
        public void Save()
        {
            File.WriteAllLines(FullName, new[]
            {
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory,
                "IconLocation=" + IconLocation,
                "WindowStyle=" + WindowStyle
            });
        }
    }
}
