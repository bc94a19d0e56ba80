// Stand-in for Intuit Data Protect (IDP), the backup application that starts IBuEngHost.exe and owns it.
// It is not rebuilt: its apphost is an executable named IntuitDataProtect, the parent that the host watches.
// It starts the host under Mono and ends when Enter is pressed. It makes no call on the pipe: no WCF client
// on Linux can open a net.pipe duplex channel.
using System;
using System.Diagnostics;

namespace IBuEngHost
{
    /// <summary>
    /// The started Process is neither kept nor awaited. With no argument, args[0] throws
    /// IndexOutOfRangeException before anything is started.
    /// </summary>
    static class Program
    {
        private static void Main(string[] args)
        {
            Process.Start("mono", "\"" + args[0] + "\"");
            Console.WriteLine("IntuitDataProtect started {0}; press Enter to end.", args[0]);
            Console.ReadLine();
        }
    }
}
