// Stand-in for the installed MacroWin application, which Setup bundles as its MacroWin resource
// and starts after Finish. Its only work is to show that it was started: it appends its own path
// to started.log beside itself.
using System;
using System.IO;
using System.Reflection;

namespace MacroWin
{
    static class Program
    {
        static void Main()
        {
            string path = Assembly.GetEntryAssembly().Location;
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(path), "started.log"), path + Environment.NewLine);
        }
    }
}
