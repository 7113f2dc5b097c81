using System;
using System.IO;

namespace MacroWin_Setup
{
    /// <summary>
    /// Options shared by the pages and the start: where to install, and the launch choice made on
    /// the finish page.
    /// </summary>
    public static class InstallationOptions
    {
        public static string InstallationDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MacroWin");

        public static string ExecutablePath => Path.Combine(InstallationDirectory, "MacroWin.exe");

        public static bool LaunchMacroWin { get; set; }
    }
}
