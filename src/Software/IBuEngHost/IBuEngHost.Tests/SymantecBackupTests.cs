/*
 * Hosts SymantecBackup in-process on net.tcp, connects a duplex client whose Callbacks object
 * records the exception callback, and binds Program's private OnLogException to
 * Logger.LogException through reflection. A backup that succeeds must copy the file and send no
 * callback. A backup of a missing file must send one callback with the message, the exception type
 * and the calling method. Because the event is static, the handler is removed and the host is
 * closed in finally.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using Xunit;

namespace IBuEngHost
{
    public class SymantecBackupTests
    {
        /// <summary>
        /// Callbacks are dispatched without the creating thread's synchronization context, so they
        /// can arrive while the test thread is blocked in Backup or WaitUntil.
        /// </summary>
        [CallbackBehavior(UseSynchronizationContext = false)]
        private class Callbacks : IBuEngCallbacks
        {
            public string[] report;

            public void backupEngine_OnException(string msg, string exceptionType, string callContext)
            {
                report = new string[] { msg, exceptionType, callContext };
            }
        }

        // Mono has no duplex net.pipe, so the service is hosted on net.tcp at 127.0.0.1
        [Fact]
        public void BackupCopiesAndReportsFailureToIDP()
        {
            MethodInfo onLogException = typeof(Logger).Assembly.GetType("IBuEngHost.Program").GetMethod("OnLogException", BindingFlags.NonPublic | BindingFlags.Static);
            Logger.LogExceptionHandler handler = (Logger.LogExceptionHandler)Delegate.CreateDelegate(typeof(Logger.LogExceptionHandler), onLogException);
            // Port 0 makes the OS pick a free port. The listener is stopped before the service
            // binds that port, so the port is only likely to still be free.
            TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            string address = "net.tcp://127.0.0.1:" + ((IPEndPoint)portFinder.LocalEndpoint).Port + "/PipeIDP";
            portFinder.Stop();

            ServiceHost serviceHost = new ServiceHost(typeof(SymantecBackup));
            serviceHost.AddServiceEndpoint(typeof(IBuEngWCFInterface), new NetTcpBinding(SecurityMode.None), address);
            serviceHost.Open();
            Logger.LogException += handler;
            try
            {
                Callbacks callbacks = new Callbacks();
                IBuEngWCFInterface engine = new DuplexChannelFactory<IBuEngWCFInterface>(new InstanceContext(callbacks), new NetTcpBinding(SecurityMode.None), address).CreateChannel();
                string folder = HostProcessTests.NewFolder();
                string source = Path.Combine(folder, "source.txt");
                string backup = Path.Combine(folder, "backup.txt");
                File.WriteAllText(source, "company file");

                engine.Backup(source, backup);
                Assert.Equal("company file", File.ReadAllText(backup));
                Assert.Null(callbacks.report);

                string missing = Path.Combine(folder, "missing.txt");
                // Takes the expected message from an identical failing File.Copy, so the assertion
                // does not depend on the runtime's wording.
                string message = Assert.Throws<FileNotFoundException>(() => File.Copy(missing, backup, true)).Message;
                engine.Backup(missing, backup);
                // The callback is one-way, so report is set asynchronously and has to be polled
                // for.
                Assert.True(HostProcessTests.WaitUntil(() => callbacks.report != null));
                // The last element is the method that called Logger.WriteToLog, found past the
                // Logger frames, which is why it names SymantecBackup.Backup.
                Assert.Equal(new string[] { "Backup failed: " + message, "System.IO.FileNotFoundException", "IBuEngHost.SymantecBackup.Backup" }, callbacks.report);
            }
            finally
            {
                Logger.LogException -= handler;
                serviceHost.Close();
            }
        }
    }
}
