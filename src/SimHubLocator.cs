using System;
using System.IO;
using System.Linq;

namespace Calnevo.Hydro.Setup
{
    internal static class SimHubLocator
    {
        /// <summary>
        /// A folder counts as a SimHub installation when it holds SimHubWPF.exe.
        /// </summary>
        public static bool IsValid(string folder)
        {
            return File.Exists(Path.Combine(folder, "SimHubWPF.exe"));
        }

        /// <summary>
        /// Looks for the folder "SimHub" under both program files folders. An unset variable is
        /// skipped, and a folder named by both variables is listed once.
        /// </summary>
        public static string[] FindInstallations()
        {
            return new[] { "ProgramFiles(x86)", "ProgramFiles" }
                .Select(Environment.GetEnvironmentVariable)
                .Where(root => !string.IsNullOrEmpty(root))
                .Select(root => Path.Combine(root, "SimHub"))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(IsValid)
                .ToArray();
        }
    }
}
