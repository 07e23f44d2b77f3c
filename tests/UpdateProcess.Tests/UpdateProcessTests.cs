/*
 * Integration tests run the built UpdateProcess.exe under mono against a throwaway kiosk folder,
 * then check both the job record the client reads back and the files left on disk. The constructor
 * seeds that folder with the updater, the launcher script and an app.txt holding "old". Update
 * then makes three mono calls in order: the client hands the package over, the updater runs with
 * no arguments, and the client prints the job as JSON, which is parsed into a dictionary. The
 * failure tests share AssertFailedAndKept, which checks that the job is marked failed, nothing
 * changed and the launcher was restarted anyway.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace UpdateProcess.Tests
{
    // Each test installs the built UpdateProcess.exe into kiosk/UpdateProcess under a fresh temp folder,
    // hands the job over with the KioskClient stand-in and runs the updater as the client would: mono, MONO_IOMAP=all,
    // HOME at the temp folder so that Mono's registry is the test's own.
    public class UpdateProcessTests : IDisposable
    {
        static readonly string TestDir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string ProjectTests = Path.Combine("tests", "UpdateProcess.Tests");
        /// <summary>
        /// Swaps the tests/UpdateProcess.Tests segment of the output folder for src/UpdateProcess,
        /// so both projects must use the same relative output layout:
        /// …/tests/UpdateProcess.Tests/bin/Debug/ becomes …/src/UpdateProcess/bin/Debug/.
        /// </summary>
        static readonly string UpdaterDir = TestDir.Replace(ProjectTests, Path.Combine("src", "UpdateProcess"));
        static readonly string ClientExe = Path.Combine(TestDir.Replace(ProjectTests, Path.Combine("stubs", "KioskClient")), "KioskClient.exe");
        /// <summary>
        /// Cuts the path just before the tests segment to get the repository root. If that segment
        /// is absent, IndexOf gives -1 and Substring throws while the type initialises.
        /// </summary>
        static readonly string LauncherStub = Path.Combine(TestDir.Substring(0, TestDir.IndexOf(ProjectTests)), "stubs", "KioskLauncher.sh");

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own root folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "kiosk-test-" + Guid.NewGuid().ToString("N"));
        readonly string kiosk;
        readonly string updater;

        public UpdateProcessTests()
        {
            kiosk = Path.Combine(root, "kiosk");
            updater = Path.Combine(kiosk, "UpdateProcess");
            Directory.CreateDirectory(updater);
            File.Copy(Path.Combine(UpdaterDir, "UpdateProcess.exe"), Path.Combine(updater, "UpdateProcess.exe"));
            File.Copy(Path.Combine(UpdaterDir, "UpdateProcess.exe.config"), Path.Combine(updater, "UpdateProcess.exe.config"));
            File.Copy(LauncherStub, Path.Combine(kiosk, "KioskLauncher.sh"));
            // "old" is the baseline the failure tests expect to find untouched.
            File.WriteAllText(Path.Combine(kiosk, "app.txt"), "old");
        }

        public void Dispose()
        {
            // Recursive, so extracted folders, logs and the copied executables all go.
            Directory.Delete(root, true);
        }

        Process Start(string file, string args)
        {
            // Shell execution must be off for both the output redirect and the custom environment
            // to apply.
            var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["HOME"] = root;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        string Mono(string exe, params string[] args)
        {
            // Each argument is quoted, so a path containing spaces reaches the program as one
            // argument.
            using (var process = Start("mono", $"\"{exe}\" " + string.Join(" ", Array.ConvertAll(args, a => $"\"{a}\""))))
            {
                // Reads all output before waiting, so a full pipe cannot block the child; the
                // child must then exit within 60 s.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }

        string Package(string name, params string[] entries)
        {
            string path = Path.Combine(root, name);
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Entries come as name/content pairs: ("a.txt","x","b/c.txt","y") makes two
                // entries. Repeated names are allowed and written as separate entries.
                for (int i = 0; i < entries.Length; i += 2)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(entries[i]).Open()))
                    {
                        writer.Write(entries[i + 1]);
                    }
                }
            }
            return path;
        }

        Dictionary<string, object> Update(string package)
        {
            // Copies the package into the updater folder, stores the pending job and records the
            // launcher path.
            Mono(ClientExe, package, updater, Path.Combine(kiosk, "KioskLauncher.sh"));
            Mono(Path.Combine(updater, "UpdateProcess.exe"));
            // With no arguments the client prints the current job.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Mono(ClientExe));
        }

        string Log()
        {
            // The log sits in a folder named for today's date, so a run crossing midnight looks in
            // the wrong folder.
            return File.ReadAllText(Path.Combine(kiosk, "Log", DateTime.Now.ToString("yyyyMMdd"), "UpdateProcess.Info.log"));
        }

        IEnumerable<string> KioskEntries()
        {
            // Ordinal order puts uppercase names before lowercase ones, e.g. "Log" before
            // "app.txt", matching the expected arrays.
            return Array.ConvertAll(Directory.GetFileSystemEntries(kiosk), Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal);
        }

        bool LauncherStarted()
        {
            string launcherLog = Path.Combine(kiosk, "KioskLauncher.log");
            // Polls up to 50 × 100 ms = 5 s, because the launcher may still be starting when the
            // updater returns.
            for (int i = 0; i < 50 && !File.Exists(launcherLog); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(launcherLog) && File.ReadAllText(launcherLog).Contains("KioskLauncher started");
        }

        void AssertFailedAndKept(Dictionary<string, object> job, string package, string exception)
        {
            Assert.Equal(true, job["IsFail"]);
            Assert.Equal(false, job["Upgraded"]);
            // The key name is the one the job serialises with; the message must name the expected
            // exception.
            Assert.Contains(exception, (string)job["Exceipton"]);
            Assert.True(File.Exists(Path.Combine(updater, Path.GetFileName(package))));
            Assert.Equal("old", File.ReadAllText(Path.Combine(kiosk, "app.txt")));
            // Exactly these entries, so no extracted file or extra folder may remain beside the
            // originals.
            Assert.Equal(new[] { "KioskLauncher.log", "KioskLauncher.sh", "Log", "UpdateProcess", "app.txt" },
                KioskEntries());
            Assert.Contains("Model Info=", Log());
            Assert.True(LauncherStarted());
        }

        [Fact]
        public void PendingJobAppliesPackageAndRestartsLauncher()
        {
            string monitorPath = Path.Combine(root, "KioskMonitor");
            // A copy of sleep named KioskMonitor gives a live process of that name, and the log
            // check below expects the updater to kill it.
            File.Copy("/bin/sleep", monitorPath);
            using (var monitor = Start(monitorPath, "60"))
            {
                string package = Package("Upgrade.zip", "app.txt", "new", "Data/Sub/data.txt", "data",
                    "UpdateProcess/UpdateProcess.exe.config", "replaced");

                var job = Update(package);

                Assert.True(monitor.WaitForExit(5000));
                Assert.Equal(true, job["Upgraded"]);
                Assert.Equal(false, job["IsFail"]);
                Assert.Null(job["Exceipton"]);
                Assert.Equal("new", File.ReadAllText(Path.Combine(kiosk, "app.txt")));
                Assert.Equal("data", File.ReadAllText(Path.Combine(kiosk, "Data", "Sub", "data.txt")));
                // The package's replacement config must not overwrite the updater's own config.
                Assert.Contains("RegistryRoot", File.ReadAllText(Path.Combine(updater, "UpdateProcess.exe.config")));
                Assert.False(File.Exists(Path.Combine(updater, "Upgrade.zip")));
                Assert.Equal(new[] { "Data", "KioskLauncher.log", "KioskLauncher.sh", "Log", "UpdateProcess", "app.txt" },
                    KioskEntries());
                Assert.Contains("Kill Process [KioskMonitor:", Log());
                Assert.True(LauncherStarted());
            }
        }

        [Fact]
        public void FailedExtractionRollsBackAndKeepsPackage()
        {
            // Two entries with the same name; the test expects extraction to fail and roll back.
            string package = Package("Twice.zip", "app.txt", "first", "app.txt", "second");

            AssertFailedAndKept(Update(package), package, "Rollback");
        }

        [Fact]
        public void FileInUseRollsBackAndKeepsPackage()
        {
            string scanner = Path.Combine(kiosk, "Scanner");
            File.Copy("/bin/sleep", scanner);
            // The package overwrites Scanner while it runs from the kiosk folder; the test expects
            // this to fail and roll back.
            string package = Package("Upgrade.zip", "app.txt", "new", "Scanner", "new");
            Dictionary<string, object> job;
            using (var running = Start(scanner, "60"))
            {
                job = Update(package);
                running.Kill();
            }
            // Removed before the checks, since the expected entry list has no Scanner.
            File.Delete(scanner);

            AssertFailedAndKept(job, package, "Rollback");
        }

        [Fact]
        public void CorruptPackageFailsWithException()
        {
            string package = Path.Combine(root, "Corrupt.zip");
            File.WriteAllText(package, "not a zip");

            AssertFailedAndKept(Update(package), package, "InvalidDataException");
        }

        [Fact]
        public void UpgradedJobOnlyLogsDone()
        {
            Assert.Equal(true, Update(Package("Upgrade.zip", "app.txt", "new"))["Upgraded"]);
            Assert.True(LauncherStarted());
            // Deleting the log means a second launcher start would recreate it.
            File.Delete(Path.Combine(kiosk, "KioskLauncher.log"));

            Mono(Path.Combine(updater, "UpdateProcess.exe"));

            Assert.EndsWith("Update Done", Log().TrimEnd());
            // Gives a launcher a second to start before asserting that none did.
            Thread.Sleep(1000);
            Assert.False(File.Exists(Path.Combine(kiosk, "KioskLauncher.log")));
        }
    }
}
