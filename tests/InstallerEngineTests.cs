/*
 * Each test gets its own uniquely named temp folder, created in the constructor and deleted with
 * its contents in Dispose, because xUnit builds a new instance for each test. The tests check that
 * Install copies the payload plugin and device definition and leaves one backup of each on a
 * second run, that a folder without SimHubWPF.exe is refused with nothing written, and that
 * CanWriteTo leaves no files behind.
 */
using System;
using System.IO;
using Xunit;

namespace Calnevo.Hydro.Setup.Tests
{
    public class InstallerEngineTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "simhub-" + Guid.NewGuid().ToString("N"));

        public InstallerEngineTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void InstallPlacesPluginAndDeviceAndKeepsEarlierOnesAsBackups()
        {
            // Only the file's presence matters here; the refusal test below leaves it out and
            // expects an exception.
            File.WriteAllText(Path.Combine(folder, "SimHubWPF.exe"), "");
            // The payload is read from the test output directory, so the build has to copy it
            // there.
            var payloadPlugin = Path.Combine(AppContext.BaseDirectory, "Payload", "Plugin", "Calnevo.HydroInput.dll");

            var result = InstallerEngine.Install(folder);

            Assert.Equal(File.ReadAllBytes(payloadPlugin), File.ReadAllBytes(Path.Combine(folder, "Calnevo.HydroInput.dll")));
            Assert.True(File.Exists(Path.Combine(folder, "DevicesDefinitions", "User", "CalnevoHydro", "device.json")));
            Assert.StartsWith("Hydro wurde erfolgreich", result.Message);

            // Installing again over the first install is what creates the backups asserted below.
            InstallerEngine.Install(folder);

            Assert.Single(Directory.GetFiles(folder, "Calnevo.HydroInput.dll.backup-*"));
            var backup = Assert.Single(Directory.GetDirectories(Path.Combine(folder, "DevicesDefinitions", "User"), "CalnevoHydro.backup-*"));
            Assert.True(File.Exists(Path.Combine(backup, "device.json")));
        }

        [Fact]
        public void InstallRefusesFolderWithoutSimHubWpfAndWritesNothing()
        {
            Assert.Throws<InvalidOperationException>(() => InstallerEngine.Install(folder));
            Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        }

        [Fact]
        public void CanWriteToHoldsOnlyForAWritableFolder()
        {
            Assert.True(InstallerEngine.CanWriteTo(folder));
            // A folder that does not exist counts as not writable.
            Assert.False(InstallerEngine.CanWriteTo(Path.Combine(folder, "missing")));
            Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
        }
    }
}
