/*
 * Points both program-files variables at a temporary tree where only the x86 SimHub folder holds
 * SimHubWPF.exe, then expects FindInstallations to return that one folder. The finally block
 * restores the old values and deletes the tree, because environment variables are process-wide and
 * would otherwise leak into other tests.
 */
using System;
using System.IO;
using Xunit;

namespace Calnevo.Hydro.Setup.Tests
{
    public class SimHubLocatorTests
    {
        [Fact]
        public void FindInstallationsKeepsOnlyFoldersHoldingSimHubWpf()
        {
            var root = Path.Combine(Path.GetTempPath(), "locator-" + Guid.NewGuid().ToString("N"));
            var installed = Path.Combine(root, "x86", "SimHub");
            Directory.CreateDirectory(installed);
            File.WriteAllText(Path.Combine(installed, "SimHubWPF.exe"), "");
            // This folder exists but lacks the exe, so it is dropped by the IsValid filter.
            Directory.CreateDirectory(Path.Combine(root, "x64", "SimHub"));
            var oldX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            var oldX64 = Environment.GetEnvironmentVariable("ProgramFiles");
            try
            {
                Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(root, "x86"));
                Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(root, "x64"));
                Assert.Equal(new[] { installed }, SimHubLocator.FindInstallations());
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramFiles(x86)", oldX86);
                Environment.SetEnvironmentVariable("ProgramFiles", oldX64);
                Directory.Delete(root, true);
            }
        }
    }
}
