/*
 * Starts the host executable under mono with TMPDIR set to a fresh temporary folder, so that its
 * log and its pipe socket land there, then polls the log for expected lines. One test checks the
 * startup lines and the socket file. The other runs a copy of /bin/sleep named IntuitDataProtect,
 * kills it, and expects the host to exit with code 1. NewFolder and WaitUntil are also used by
 * SymantecBackupTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace IBuEngHost
{
    // both host processes in one class, so that they never run at once
    public class HostProcessTests
    {
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static Process StartHost(string folder)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(Logger).Assembly.Location + "\"");
            info.UseShellExecute = false;
            // On Unix, Path.GetTempPath reads TMPDIR, so Logger's IBuEngHost.log and the
            // CoreFxPipe_ socket are created in this test's own folder.
            info.EnvironmentVariables["TMPDIR"] = folder;
            return Process.Start(info);
        }

        public static bool WaitUntil(Func<bool> condition)
        {
            // Polls at most 300 times, 100 ms apart, which is about 30 seconds. It returns one
            // last evaluation, so a caller can assert on the result.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        private static string WaitForLog(string folder, string text)
        {
            string log = Path.Combine(folder, "IBuEngHost.log");
            WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Contains(text));
            string contents = File.ReadAllText(log);
            Assert.Contains(text, contents);
            return contents;
        }

        [Fact]
        public void StartLogsAndOpensThePipe()
        {
            string folder = NewFolder();
            using (Process host = StartHost(folder))
            {
                try
                {
                    string log = WaitForLog(folder, "service Start on different thread");
                    Assert.Contains("*** App Start ***", log);
                    Assert.Contains("No IntuitDataProtect process detected", log);
                    string socket = Path.Combine(folder, "CoreFxPipe_PipeIDP");
                    Assert.True(WaitUntil(() => File.Exists(socket)));
                }
                finally
                {
                    // In finally, so the host is killed even when an assertion fails and does not
                    // outlive the test.
                    host.Kill();
                }
            }
        }

        [Fact]
        public void HostExitsWhenParentEnds()
        {
            string folder = NewFolder();
            string parentPath = Path.Combine(folder, "IntuitDataProtect");
            // The copy runs as a process named IntuitDataProtect, which the host looks for; the
            // first test runs none, hence its "No IntuitDataProtect process detected" line.
            File.Copy("/bin/sleep", parentPath);
            using (Process parent = Process.Start(parentPath, "60"))
            using (Process host = StartHost(folder))
            {
                WaitForLog(folder, "adding exited handler for parent process");
                parent.Kill();
                // Waits at most 30 seconds for the host to react to the parent's death.
                Assert.True(host.WaitForExit(30000));
                Assert.Equal(1, host.ExitCode);
                WaitForLog(folder, "Backup appliation has stopped. Exiting...");
            }
        }
    }
}
