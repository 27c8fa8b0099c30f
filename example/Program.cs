using System;
using Lorrinor.Framework.ExceptionHandling;

namespace Lorrinor.Framework.ExceptionHandling.Example
{
    /// <summary>
    /// Sends a message to host:port over TCP and prints the reply; a failure is logged to the trace log file.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Exit codes: 2 for wrong usage, 1 for a failed send, 0 for success.
            if (args.Length != 3)
            {
                Console.WriteLine("usage: mono Example.exe host port message");
                return 2;
            }
            // Listeners go in before the send, so a failure's summary reaches the trace log file.
            TraceUtility.InitTraceListeners();
            try
            {
                Console.WriteLine(TraceUtility.SendSocketstream(args[0], Int32.Parse(args[1]), args[2]));
                return 0;
            }
            catch (BaseException ex)
            {
                Console.WriteLine("Failed: " + ex.Message);
                Console.WriteLine("The details are in the trace log file " + TraceConstants.TRACE_LOG_FILE);
                return 1;
            }
        }
    }
}
