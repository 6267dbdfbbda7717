/*
 * Installs the Hydro plugin DLL and the Hydro device definition into a SimHub folder, and can test
 * whether a folder is writable. Install checks the folder and that SimHub is not running. It then
 * checks the payload files beside the setup executable and the plugin version. Next it unpacks the
 * device package into a private temp folder and validates its device.json. After that it stages
 * and swaps in the plugin, replaces the device folder while keeping a timestamped backup, and
 * validates again. Any check failure throws, and the temp folder is removed on every exit path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Calnevo.Hydro.Setup
{
    /// <summary>
    /// Carries the paths written and a bilingual message back to the caller.
    /// </summary>
    internal sealed class InstallResult
    {
        public string Message { get; set; }
        public string PluginPath { get; set; }
        public string DevicePath { get; set; }
    }

    internal static class InstallerEngine
    {
        /// <summary>
        /// Compared ordinally to the plugin assembly's version string, whereas the device ID is
        /// compared ignoring case.
        /// </summary>
        internal const string ExpectedPluginVersion = "2.2.2.0";
        internal const string ExpectedDeviceId = "1283d775-0f3d-4325-a0de-0b202524d67f";

        public static InstallResult Install(string simHubPath)
        {
            // A null path becomes empty, and Path.GetFullPath rejects an empty string with an
            // ArgumentException before IsValid runs.
            simHubPath = Path.GetFullPath(simHubPath ?? string.Empty);
            if (!SimHubLocator.IsValid(simHubPath))
            {
                throw new InvalidOperationException("Der ausgewählte Ordner enthält keine SimHubWPF.exe. / The selected folder does not contain SimHubWPF.exe.");
            }

            // Any running SimHubWPF process of any session blocks installation, since the plugin
            // DLL it loads would be replaced.
            if (Process.GetProcessesByName("SimHubWPF").Length != 0)
            {
                throw new InvalidOperationException("SimHub läuft noch. Bitte SimHub vollständig schließen. / SimHub is still running. Please close it completely.");
            }

            // Payload paths are resolved from the executable's folder, not the current directory.
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var payloadPlugin = Path.Combine(baseDirectory, "Payload", "Plugin", "Calnevo.HydroInput.dll");
            var payloadDevicePackage = Path.Combine(baseDirectory, "Payload", "DeviceDefinition", "Hydro.shdp");
            var payloadLegacyDevicePackage = Path.Combine(baseDirectory, "Payload", "DeviceDefinition", "Hydro.shdd");

            // The legacy .shdd package only has to exist; nothing below reads it.
            foreach (var required in new[] { payloadPlugin, payloadDevicePackage, payloadLegacyDevicePackage })
            {
                if (!File.Exists(required))
                {
                    throw new FileNotFoundException("Paketdatei fehlt / Package file missing", required);
                }
            }

            var pluginVersion = AssemblyName.GetAssemblyName(payloadPlugin).Version.ToString();
            if (!string.Equals(pluginVersion, ExpectedPluginVersion, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Unerwartete Plugin-Version / Unexpected plugin version: " + pluginVersion);
            }

            // A GUID in the name gives each run its own extraction folder.
            var temporaryDirectory = Path.Combine(Path.GetTempPath(), "CalnevoHydro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporaryDirectory);

            try
            {
                // The .shdp package is read as a zip and must contain a Hydro folder holding
                // device.json.
                ZipFile.ExtractToDirectory(payloadDevicePackage, temporaryDirectory);

                var sourceDevice = Path.Combine(temporaryDirectory, "Hydro");
                ValidateDeviceJson(Path.Combine(sourceDevice, "device.json"));

                var pluginTarget = Path.Combine(simHubPath, "Calnevo.HydroInput.dll");
                var userDevicesPath = Path.Combine(simHubPath, "DevicesDefinitions", "User");
                var targetDevice = Path.Combine(userDevicesPath, "CalnevoHydro");
                Directory.CreateDirectory(userDevicesPath);

                // One timestamp names both the plugin and device backups, so the two backups of
                // one run share a suffix.
                var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                // Staging beside the target keeps the later Replace or Move within one folder. The
                // GUID also keeps the staged name from clashing with other files.
                var stagedPlugin = pluginTarget + ".installing-" + Guid.NewGuid().ToString("N");
                File.Copy(payloadPlugin, stagedPlugin, true);
                if (!HashesMatch(payloadPlugin, stagedPlugin))
                {
                    throw new IOException("Checksum mismatch while staging the plugin.");
                }

                if (File.Exists(pluginTarget))
                {
                    // The previous DLL is kept as pluginTarget.backup-timestamp; true ignores
                    // merge errors for file metadata.
                    File.Replace(stagedPlugin, pluginTarget, pluginTarget + ".backup-" + timestamp, true);
                }
                else
                {
                    File.Move(stagedPlugin, pluginTarget);
                }

                string backup = null;
                if (Directory.Exists(targetDevice))
                {
                    backup = targetDevice + ".backup-" + timestamp;
                    Directory.Move(targetDevice, backup);
                }

                try
                {
                    // Directory.Move cannot cross volumes, so a temp folder on another drive than
                    // SimHub makes this throw.
                    Directory.Move(sourceDevice, targetDevice);
                }
                catch
                {
                    // The old device folder is put back only when nothing landed at the target and
                    // a backup exists. The exception is then rethrown, and the already replaced
                    // plugin stays in place.
                    if (!Directory.Exists(targetDevice) && backup != null && Directory.Exists(backup))
                    {
                        Directory.Move(backup, targetDevice);
                    }
                    throw;
                }

                // Repeats the checks on the installed copies: the device ID in the moved folder
                // and the plugin bytes against the payload.
                ValidateDeviceJson(Path.Combine(targetDevice, "device.json"));
                if (!HashesMatch(payloadPlugin, pluginTarget))
                {
                    throw new IOException("Checksum mismatch after installing the plugin.");
                }

                return new InstallResult
                {
                    PluginPath = pluginTarget,
                    DevicePath = targetDevice,
                    Message = "Hydro wurde erfolgreich in SimHub integriert. / Hydro was successfully integrated into SimHub."
                };
            }
            finally
            {
                // After a successful move the Hydro subfolder is already gone, so this removes
                // only what is left.
                if (Directory.Exists(temporaryDirectory))
                {
                    Directory.Delete(temporaryDirectory, true);
                }
            }
        }

        /// <summary>
        /// Probes write access by creating and deleting a uniquely named file. Any exception,
        /// including a null or missing directory, yields false.
        /// </summary>
        public static bool CanWriteTo(string directory)
        {
            try
            {
                var testPath = Path.Combine(directory, ".calnevo-write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(testPath, "test");
                File.Delete(testPath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void ValidateDeviceJson(string path)
        {
            if (!File.Exists(path))
            {
                throw new InvalidDataException("Hydro device project is incomplete.");
            }

            var json = File.ReadAllText(path);
            // Captures the first "DescriptorUniqueId": "value" pair, with any whitespace around
            // the colon and any key casing. For example, "descriptoruniqueid" : "1283D775-..."
            // matches, and the ID comparison then ignores case.
            var match = Regex.Match(json, "\\\"DescriptorUniqueId\\\"\\s*:\\s*\\\"(?<id>[^\\\"]+)\\\"", RegexOptions.IgnoreCase);
            if (!match.Success || !string.Equals(match.Groups["id"].Value, ExpectedDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Falsche Hydro-Geräte-ID / Unexpected Hydro device ID.");
            }

            // This token check is ordinal and case-sensitive, unlike the ID check.
            if (json.IndexOf("[HydroInputPlugin.SimHubCommand]", StringComparison.Ordinal) < 0)
            {
                throw new InvalidDataException("Hydro command property is missing from the device definition.");
            }
        }

        /// <summary>
        /// Hashes both files with SHA-256 and compares the digests byte by byte, so equal content
        /// gives true regardless of file names or timestamps.
        /// </summary>
        private static bool HashesMatch(string first, string second)
        {
            using (var sha256 = SHA256.Create())
            using (var firstStream = File.OpenRead(first))
            using (var secondStream = File.OpenRead(second))
            {
                var firstHash = sha256.ComputeHash(firstStream);
                var secondHash = sha256.ComputeHash(secondStream);
                if (firstHash.Length != secondHash.Length)
                {
                    return false;
                }

                for (var i = 0; i < firstHash.Length; i++)
                {
                    if (firstHash[i] != secondHash[i])
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
