/*
 * Runs a single-instance host process that exposes a WCF service over a local named pipe and stays
 * alive until its parent process exits. Main takes a global named mutex, logs start-up details,
 * and subscribes to the logger's exception event. It then watches the parent process and opens the
 * service, in that order, before entering a message loop with no form. Exceptions that the logger
 * reports during a service call are passed back to the connected client through the callback
 * channel. Fatal start-up failures end the process with exit code 2, and the parent exiting ends
 * it with exit code 1.
 */
using System;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.ServiceModel;
using System.Xml;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;

namespace IBuEngHost
{
    static class Program
    {
        private const string kAppMutex = "Intuit.IBuEngHost.Exe";
        [STAThread]
        private static void Main(string[] args)
        {
			
        	try
			{
                bool createdNew = false;
                MutexSecurity mSec = new MutexSecurity();

                //Create a new MutexAccessRule instance and an Allow rule for the object
                MutexAccessRule accRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
                mSec.AddAccessRule(accRule);

                // The Global prefix makes the name visible across all sessions. While this handle
                // stays open inside the using block, any later launch gets createdNew false and
                // returns without starting anything.
                using (Mutex m = new Mutex(true, "Global\\" + kAppMutex, out createdNew, mSec))
                {
                    if (createdNew)
                    {

                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        try
                        {
                            // Add the event handler for unhandled exceptions in the application domain.
                            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
                            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                            string windowsVersion = Environment.OSVersion.VersionString;
                            string netVersion = Environment.Version.ToString();


                            Logger.WriteToLog("*** App Start ***\n" +
                                "Version: {0}, WindowsOS: {1}, .NET: {2}",
                                version, windowsVersion, netVersion, Logger.OLBULogLevel.INFO);
                            // The delegate is invoked directly further down, so the service opens
                            // synchronously on this thread.
                            InitServiceDelegate dlgt = new InitServiceDelegate(intializeService);

                            // subscribe for Logger #163801
                            Logger.LogException += new Logger.LogExceptionHandler(OnLogException);

                            // The parent is watched before the service opens, so an orphaned host
                            // still exits even if opening the service hangs or fails.
                            MonitorParent();
                            dlgt();
                            // Ownership is released here, but the handle stays open through
                            // Application.Run, so the named mutex keeps existing and still blocks
                            // second instances.
                            m.ReleaseMutex();
                            Application.Run();
                        }
                        catch (Exception ex)
                        {
                            Logger.WriteToLog("ERROR running IBuEngHost.exe, shutting down.", ex);
                        }
                    }

                }
            
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("ERROR creating mutex for IBuEngHost.exe, shutting down.", ex);
            }
            
        }
        // Event handler for handling unhandled exceptions.
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exc = (Exception)e.ExceptionObject;
            Logger.WriteToLog("Host: Unhandled exception", exc);
            // This holds the process for two seconds after logging, before the runtime ends it.
            Thread.Sleep(2000);
        }
        /// <summary>
        /// Walks the current stack from frame index depth upward and returns "Type.Method" for the
        /// first frame whose declaring type name starts with "IBuEngHost". It returns an empty
        /// string when no frame matches or when the stack has no more than depth frames.
        /// </summary>
        private static string getIDPMethodName(Exception ex, int depth)
        {
            string idpCall =string.Empty; // default is an unknown caller
            string classCallerDetail= string.Empty;

            // Get the current stack trace
            StackTrace st = new StackTrace();

            if (st.FrameCount > depth)
            {
                for (int frame = depth; frame < st.FrameCount; frame++)
                {
                    // Get the next stack frame
                    StackFrame sf = st.GetFrame(frame);
                    classCallerDetail = sf.GetMethod().DeclaringType.ToString();

                    if (classCallerDetail.StartsWith("IBuEngHost"))
                    {
                        // found one, build up the full thing and stop looking.
                        idpCall = classCallerDetail + "." + sf.GetMethod().Name;
                        break;
                    }
                }
            }

            return idpCall;
        }
        // #163801
        // a log has this signature. OLBU will transfer the details of this execption in an exception to QBOL.
        private static void OnLogException(string msg, Exception ex) 
        {
            // try to get the "callback" to client
            if (OperationContext.Current != null)
            {
                // A callback channel exists only when this runs on a thread serving a WCF call, so
                // exceptions logged elsewhere are not forwarded.
                IBuEngCallbacks cb = OperationContext.Current.GetCallbackChannel<IBuEngCallbacks>();
                if (cb != null)
                {
                    // For example, msg "Copy failed" and an exception message "Access denied" give
                    // "Copy failed: Access denied".
                    string idp_error_msg = string.Format("{0}: {1}", msg, ex.Message); // construct "clean" message
                    string idp_error_ex_type = ex.GetType().FullName;
                    // A depth of 4 skips the innermost frames of this reporting path, so the
                    // search starts nearer the code that logged the error.
                    string idp_call_context = getIDPMethodName(ex, 4);

                    // try sending a message to QBOL
                    cb.backupEngine_OnException(idp_error_msg, idp_error_ex_type, idp_call_context);
                }
            }
        }

            
        private static void MonitorParent()
        {
            Process process = null;

            try
            {
                // When no process has this name, the returned array is empty and indexing it
                // throws. The catch then logs that exception and leaves process null. If several
                // processes match, only the first is watched.
                process = Process.GetProcessesByName("IntuitDataProtect")[0];
            }
            catch (Exception ex)
            {
                Logger.WriteToLog("Exception looking for IntuitDataProtect process", ex);
            }

            if (process != null)
            {
                Logger.WriteToLog("Found IntuitDataProtect process");
            
                // Exited is raised only after EnableRaisingEvents is set to true.
                process.EnableRaisingEvents = true;
                Logger.WriteToLog("adding exited handler for parent process");
                process.Exited += new EventHandler(parentProcess_Exited);
            }
            else
            {
                Logger.WriteToLog("No IntuitDataProtect process detected");
            }
        }

        private static void parentProcess_Exited(object sender, EventArgs e)
        {
            Logger.WriteToLog("Backup appliation has stopped. Exiting...");
            // Exit code 1 marks a shutdown caused by the parent exiting, which differs from the
            // code 2 used for service start-up failure.
            System.Environment.Exit(1);
        }

        public delegate void InitServiceDelegate();
        private static void intializeService()
        {
            try
            {
                NetNamedPipeBinding serviceBinding = new NetNamedPipeBinding();

                // 64 * 1024 * 1024 is 67,108,864 bytes. Buffer size and maximum message size use
                // the same limit, so one message can fill the whole buffer.
                serviceBinding.MaxBufferPoolSize = (long)64 * 1024 * 1024; //64MB
                serviceBinding.MaxBufferSize = 64 * 1024 * 1024; //64MB
                serviceBinding.MaxReceivedMessageSize = (long)64 * 1024 * 1024;
                // The timeout is built as 0 hours and 60 minutes, which is one hour.
                serviceBinding.OpenTimeout = new TimeSpan(0, 60, 0);

                //try to override IBuEngHost.exe's timeout based on registry value.
                //we need code here as app.config doesn't apply in this case.
                string timeoutStr = OLBUDebugProperties.GetOLBUProperty("NamedPipeSendReceiveTimeoutInMinutes");
                TimeSpan timeout = new TimeSpan(2, 0, 0); //default timeout: 2 hours

                if (!string.IsNullOrEmpty(timeoutStr))
                {
                    int timeoutInMin;

                    try
                    {
                        // The value is read as minutes, so "30" gives 30 minutes. Text that does
                        // not parse leaves the two-hour default unchanged.
                        timeoutInMin = int.Parse(timeoutStr);
                        timeout = new TimeSpan(0, timeoutInMin, 0);;
                    }
                    catch (Exception)
                    {
                    }
                }

                serviceBinding.SendTimeout = timeout;
                serviceBinding.ReceiveTimeout = timeout;
                
                XmlDictionaryReaderQuotas readerQuotas = new XmlDictionaryReaderQuotas();

                readerQuotas.MaxStringContentLength = 64 * 1024 * 1024;
                readerQuotas.MaxArrayLength = 1024 * 1024;
                readerQuotas.MaxBytesPerRead = 1024 * 1024;
                readerQuotas.MaxDepth = 256;
                readerQuotas.MaxNameTableCharCount = 1024 * 1024;
                // The quotas are assigned through reflection by property name. If the lookup
                // fails, the exception reaches the outer catch, which exits the process.
                serviceBinding.GetType().GetProperty("ReaderQuotas").SetValue(serviceBinding, readerQuotas, null);

                ServiceHost serviceHost = new ServiceHost(typeof(SymantecBackup));
                serviceHost.AddServiceEndpoint(typeof(IBuEngWCFInterface), serviceBinding, "net.pipe://localhost/PipeIDP");
                // Any failure while opening the host, such as the pipe address already being in
                // use, falls to the catch and exits the process.
                serviceHost.Open();

                Logger.WriteToLog("service Start on different thread"); //we really want to QA the host service can start OK >>
            }
            catch(Exception e) // WCF service crash? don't leave dangling process >> do not allow host to run w/o being able to reply to IDP
            {
                Logger.WriteToLog("exception in Host:", e);
                Logger.WriteToLog("Exiting..");
                // Exit code 2 marks a service start-up failure.
                System.Environment.Exit(2);
            }
 
        }
    }
}
