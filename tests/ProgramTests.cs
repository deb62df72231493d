/*
 * Starts the built EventLogManager.exe as a separate process in three ways: as a console program
 * under mono, as a service under mono-service, and through installutil to install and uninstall
 * it. The console test first lays out documents in the flat layout and an event file set aside
 * with a reason. It then checks that the running program moves the documents, queues the set-aside
 * file again so its entry reaches the database, answers the state over HTTP on the port from the
 * registry, and stops on Enter. Every process starts in the test's output folder with its standard
 * output redirected.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using BisBase.Core;
using Microsoft.Win32;
using Xunit;

namespace EventLogManager.Tests
{
    [Collection("Manager")]
    public class ProgramTests
    {
        private static readonly string Folder = System.AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Exe = Path.Combine(Folder, "EventLogManager.exe");

        private static Process Run(string file, string arguments, bool input = false)
        {
            // Redirecting standard streams requires UseShellExecute to be false.
            return Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false, WorkingDirectory = Folder, RedirectStandardInput = input, RedirectStandardOutput = true
            });
        }

        [Fact]
        public void ConsoleUpgradesDocumentsRequeuesSetAsideFilesServesStateAndStopsOnEnter()
        {
            string stored = MainStorage.Instance.StoredDocumentsFolder;
            // Removing the targets first means that finding them at the end shows this run moved
            // the files.
            File.Delete(Path.Combine(stored, "2026/12/24/door_24122026101500_1.png"));
            File.Delete(Path.Combine(stored, "Backup/plain.htm"));
            File.WriteAllText(Path.Combine(stored, "door_24122026101500_1.png"), "");
            File.WriteAllText(Path.Combine(stored, "plain.htm"), "");
            // The set-aside area is the entries directory with _Backup appended, with one folder
            // per day.
            string setAside = Path.Combine(EventlogFilesHandler.Common.EventlogEntriesDirectory + "_Backup", "2026_12_01");
            Directory.CreateDirectory(setAside);
            // Fields are separated by tabs: time, source, text.
            File.WriteAllText(Path.Combine(setAside, "c.evt"), "2026-12-01 08:00:00\tConsoleTest\tback in the queue\n");
            File.WriteAllText(Path.Combine(setAside, "c.evt.reason"), "test");
            Manager.Sql("delete from dbo.Events where Source = 'ConsoleTest'");
            string port;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BisDeclares.BisRegistryPlatformPath))
                port = key.GetValue("EventLogServerPort").ToString();

            using (Process program = Run("mono", "EventLogManager.exe", true))
            {
                var output = new StringBuilder();
                // Output lines can arrive on another thread, hence the lock around the builder.
                program.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                program.BeginOutputReadLine();
                // The set-aside entry reaching the database shows the worker is running before the
                // state is requested.
                Manager.Wait(() => Manager.Count("Source = 'ConsoleTest'") == 1);
                string state = new WebClient().DownloadString("http://localhost:" + port + "/state");
                // An empty line is the Enter that ends the console run.
                program.StandardInput.WriteLine();

                Assert.True(program.WaitForExit(30000));
                Assert.Equal(((int)LogBookState.NormalOperating).ToString(), state.Trim());
                Assert.Contains("Run EventLogManager as a console!", output.ToString());
                Assert.Contains("Logger closed.", output.ToString());
            }
            Assert.True(File.Exists(Path.Combine(stored, "2026/12/24/door_24122026101500_1.png")));
            Assert.True(File.Exists(Path.Combine(stored, "Backup/plain.htm")));
            // Once its file is queued again, the whole set-aside day folder must be gone.
            Assert.False(Directory.Exists(setAside));
        }

        [Fact]
        public void ServiceRunsTheWorkerUntilItIsKilled()
        {
            // mono-service writes the service's process id into this file; it is read below to
            // kill the process.
            string lockFile = Path.Combine(Path.GetTempPath(), "EventLogManagerTest.lock");
            string eventFile = Manager.QueueFile("service.evt", "2026-12-14 08:00:00\tServiceTest\tfrom the service");
            Manager.Sql("delete from dbo.Events where Source = 'ServiceTest'");

            Run("mono-service", "-l:" + lockFile + " " + Exe).WaitForExit();
            // The queued file must be consumed and its single entry stored.
            Manager.Wait(() => !File.Exists(eventFile) && Manager.Count("Source = 'ServiceTest'") == 1);
            // kill without a signal option sends SIGTERM.
            Run("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();

            // mono-service removes its lock file once the service has stopped.
            Manager.Wait(() => !File.Exists(lockFile));
        }

        [Fact]
        public void InstallerInstallsAndUninstalls()
        {
            // Mono's installutil takes a path that begins with a slash for an option.
            foreach (string arguments in new[] { "EventLogManager.exe", "/u EventLogManager.exe" })
            {
                // Installs on the first pass and uninstalls on the second; each must exit with
                // code 0 and print no exception.
                using (Process installer = Run("mono", "/usr/lib/mono/4.5/installutil.exe " + arguments))
                {
                    string output = installer.StandardOutput.ReadToEnd();
                    installer.WaitForExit();
                    Assert.Equal(0, installer.ExitCode);
                    Assert.DoesNotContain("Exception", output);
                }
            }
        }
    }
}
