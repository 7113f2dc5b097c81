using System;
using System.Diagnostics;
using System.IO;

namespace MacroWin_Setup
{
    public static class Tool
    {
        /// <summary>
        /// True when the file exists and cannot be opened exclusively, as when MacroWin is running.
        /// </summary>
        public static bool FileLocked(string path)
        {
            if (!File.Exists(path))
                return false;

            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    return false;
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// Registers the daily "MacroWin Update" task through schtasks, replacing an existing one.
        /// Throws with what schtasks wrote when it refuses.
        /// </summary>
        public static void AddUpdateTask()
        {
            var startInfo = new ProcessStartInfo("schtasks", "/Create /F /SC DAILY /TN \"MacroWin Update\" /TR \"\\\"" + InstallationOptions.InstallationDirectory + "\\Update.exe\\\"\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };

            using (var process = Process.Start(startInfo))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception(error.Trim());
            }
        }
    }
}
