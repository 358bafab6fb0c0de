/*
 * Runs the example program with the plug-in against an update server started by a bash script. It
 * then checks the program's combined output for the steps of an update. Run builds a temporary
 * tree for each test. The "offered" folder holds a version file, an updater copied from
 * DeviceStandIn.exe, and the package the test writes. The "plugin" folder holds a copy of the
 * build output. Run then starts the server, runs the example under mono for 15 seconds and returns
 * what the example printed. Dispose kills the server, unmounts the small file system if one was
 * mounted, and deletes the tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace FiscalPlugin.Tests
{
    /// <summary>Job 14: the example's plug-in asks the update-server stand-in (stubs/update-server/start.sh, which
    /// points updates.example at this machine and makes Mono trust its certificate), downloads, unpacks, tells
    /// the cashier and starts the updater on quit.</summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps the trees of separate tests apart.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));
        Process server;
        /// <summary>
        /// Set before Run so that Run mounts the 8 KB file system and Dispose unmounts it.
        /// </summary>
        bool smallDisk;

        public void Dispose()
        {
            if (server != null && !server.HasExited)
                server.Kill();
            // The mount is released before the delete, so Directory.Delete doesn't meet a mounted
            // folder.
            if (smallDisk)
                Process.Start("umount", Path.Combine(root, "plugin", "Update")).WaitForExit();
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The build output folder, which is copied into the plugin folder and used as the source
        /// of the package contents.
        /// </summary>
        static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void NewerVersionIsDownloadedUnpackedAnnouncedAndItsUpdaterStartedOnQuit()
        {
            // The package is a real zip holding the built FiscalPlugin.dll, so unpacking succeeds.
            var output = Run(package =>
            {
                using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
                    zip.CreateEntryFromFile(Path.Combine(bin, "FiscalPlugin.dll"), "FiscalPlugin.dll");
            });
            var plugin = Path.Combine(root, "plugin");

            Assert.Contains("\"currentPluginVersion\":\"1.0.0.0\"", output);
            Assert.Contains("Download Updater success", output);
            Assert.Contains("Download success FiscalPlugin_9.1.0.0.zip", output);
            Assert.Contains("Notification [пРРО] Оновлення пРРО завантажено, очікує перезапуску iikoFront для застосування", output);
            Assert.True(File.Exists(Path.Combine(plugin, "Update", "FiscalPlugin.dll")));
            // The updater is started from the Update folder, with the plugin folder as its
            // argument, only when the example quits.
            Assert.Contains($"Start update process {plugin}/Update/Updater.exe with args {plugin}", output);
            // This is the usage text of DeviceStandIn.exe, which proves that the copied updater
            // really ran.
            Assert.Contains("usage: DeviceStandIn.exe", output);
        }

        [Fact]
        public void PackageThatDoesNotUnpackIsNeitherAnnouncedNorStarted()
        {
            // Text that isn't a zip fails to unpack, so there is no notification and no updater
            // start.
            var output = Run(package => File.WriteAllText(package, "no zip"));

            Assert.Contains("Unzip exception", output);
            Assert.DoesNotContain("Notification [пРРО]", output);
            Assert.Contains("Start update process not possible", output);
        }

        [Fact]
        public void UpdaterThatDoesNotFitOnTheDiskIsNotTakenAsDownloaded()
        {
            smallDisk = true;
            // Here the package doesn't matter: the 8 KB Update folder can't hold the updater
            // copied from DeviceStandIn.exe, so its download fails first.
            var output = Run(package => File.WriteAllText(package, "no zip"));

            // The copy error is reported, and "success" must not be printed for a partial file.
            Assert.Contains("Download Updater exception Error while copying content to a stream.", output);
            Assert.DoesNotContain("Download Updater success", output);
        }

        /// <summary>Offers version 9.1.0.0 with the package that write makes, and runs the example in a copy of the build for 15 seconds;
        /// with smallDisk its Update folder is an 8 KB file system.</summary>
        string Run(Action<string> write)
        {
            var offered = Directory.CreateDirectory(Path.Combine(root, "offered")).FullName;
            File.WriteAllText(Path.Combine(offered, "version"), "9.1.0.0");
            File.Copy(Path.Combine(bin, "DeviceStandIn.exe"), Path.Combine(offered, "Updater.exe"));
            write(Path.Combine(offered, "FiscalPlugin_9.1.0.0.zip"));
            var plugin = Directory.CreateDirectory(Path.Combine(root, "plugin")).FullName;
            // The example runs from a full copy of the build, so updating it doesn't touch the
            // test's own binaries.
            foreach (var file in Directory.GetFiles(bin))
                File.Copy(file, Path.Combine(plugin, Path.GetFileName(file)));
            if (smallDisk)
                Process.Start("mount", $"-t tmpfs -o size=8k tmpfs {Directory.CreateDirectory(Path.Combine(plugin, "Update")).FullName}").WaitForExit();

            // The script lives four folders up from the build output.
            var script = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "stubs", "update-server", "start.sh"));
            server = Process.Start(new ProcessStartInfo("bash", $"{script} {offered}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading the first line waits until the server has started before the example asks it
            // for updates.
            Assert.StartsWith("Update server stand-in on https://updates.example:8990/Update/", server.StandardOutput.ReadLine());

            // Piping "quit" after 15 seconds ends the example so that the updater starts. 2>&1
            // merges errors into the output the tests search.
            var run = Process.Start(new ProcessStartInfo("bash", $"-c \"(sleep 15; echo quit) | mono Example.exe Emulator COM 1 --data {root}/data 2>&1\"")
            {
                WorkingDirectory = plugin,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            var output = run.StandardOutput.ReadToEnd();
            // The run is bounded at 60 s, so a hung example fails the test instead of blocking it.
            Assert.True(run.WaitForExit(60000));
            return output;
        }
    }
}
