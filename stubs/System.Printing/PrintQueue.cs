// Stand-in for System.Printing (a Windows assembly that Mono lacks), with the members the Windows printer (023) calls:
// the queues of the system's print spooler (CUPS, read with lpstat) and whether they are in error.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace System.Printing
{
    public enum EnumeratedPrintQueueTypes { Queued = 1, DirectPrinting = 2, Shared = 8, Connections = 16, Local = 64 }

    [Flags]
    public enum PrintQueueStatus
    {
        None = 0, Paused = 1, Error = 2, PendingDeletion = 4, PaperJam = 8, PaperOut = 16, ManualFeed = 32, PaperProblem = 64,
        Offline = 128, IOActive = 256, Busy = 512, Printing = 1024
    }

    public class PrintServer
    {
        public PrintQueueCollection GetPrintQueues(EnumeratedPrintQueueTypes[] types) =>
            new PrintQueueCollection(Lpstat("-p").Where(l => l.StartsWith("printer ")).Select(l => new PrintQueue(l.Split(' ')[1])));

        internal static IEnumerable<string> Lpstat(string arguments)
        {
            var info = new ProcessStartInfo("lpstat", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            try
            {
                using (Process lpstat = Process.Start(info))
                {
                    string output = lpstat.StandardOutput.ReadToEnd();
                    lpstat.WaitForExit();
                    return output.Split('\n');
                }
            }
            catch (ComponentModel.Win32Exception) { return new string[0]; } // No spooler on this machine.
        }
    }

    public class PrintQueueCollection : IEnumerable<PrintQueue>
    {
        private readonly List<PrintQueue> _queues;

        internal PrintQueueCollection(IEnumerable<PrintQueue> queues) { _queues = queues.ToList(); }

        public IEnumerator<PrintQueue> GetEnumerator() => _queues.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PrintQueue
    {
        internal PrintQueue(string name) { FullName = name; }

        public string FullName { get; }
        public PrintQueueStatus QueueStatus { get; private set; }

        /// <summary>A disabled queue is in error and offline; one that prints is busy.</summary>
        public void Refresh()
        {
            string state = string.Join(" ", PrintServer.Lpstat("-p " + FullName));
            QueueStatus = state.Contains("disabled") ? PrintQueueStatus.Error | PrintQueueStatus.Offline
                : state.Contains("now printing") ? PrintQueueStatus.Printing : PrintQueueStatus.None;
        }
    }
}
