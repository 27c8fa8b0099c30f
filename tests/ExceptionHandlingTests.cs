/*
 * xUnit tests for BaseException, its Format text, the trace listeners and TraceUtility's TCP send,
 * each checked by what it writes or returns. Most tests capture trace output through Logged, which
 * briefly adds an in-memory listener and sets the process-wide switch level, then puts both back.
 * Tests that need a file, a date preamble or a network peer make their own temporary file, writer
 * or loopback listener and tear it down in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Lorrinor.Framework.ExceptionHandling.Tests
{
    // Trace.Listeners and the switch are process-wide: the tests share one class, so they run one at a time,
    // and each puts back what it changed.
    public class ExceptionHandlingTests
    {
        /// <summary>
        /// Runs raise with the shared switch at level and an extra listener writing into a
        /// StringWriter, and returns all text that listener received during the call.
        /// </summary>
        static string Logged(TraceLevel level, Action raise)
        {
            StringWriter log = new StringWriter();
            PreambleTextWriterTraceListener listener = new PreambleTextWriterTraceListener(log, "test");
            // The previous level is kept so the finally block can restore it for the next test.
            TraceLevel before = BaseException.traceLevelSwitch.Level;
            BaseException.traceLevelSwitch.Level = level;
            Trace.Listeners.Add(listener);
            try
            {
                raise();
            }
            finally
            {
                // Restoring in finally means an action that throws still leaves the listener list
                // and switch level unchanged.
                Trace.Listeners.Remove(listener);
                BaseException.traceLevelSwitch.Level = before;
            }
            return log.ToString();
        }

        // The line starts with the date and time, then ": ".
        static void AssertDated(string line)
        {
            DateTime stamp;
            // The first ": " is taken as the end of the stamp, and end > 0 rejects a line with no
            // such pair or one that starts with it.
            int end = line.IndexOf(": ");
            Assert.True(end > 0 && DateTime.TryParse(line.Substring(0, end), out stamp), line);
        }

        [Fact]
        public void RaisedExceptionLogsItsSummaryUnderItsCategory()
        {
            BaseException raised = null;
            // With the switch at Error, constructing the exception with these arguments is
            // expected to write its summary, without it ever being thrown.
            string log = Logged(TraceLevel.Error, () => raised = new BaseException("src", 42, "boom", new Exception("inner"), "DB", true));

            Assert.Equal(42, raised.Code);
            Assert.Equal("DB", raised.Category);
            AssertDated(log);
            // The category appears twice: after the date as a line prefix, and again in front of
            // the message as "DB:boom".
            Assert.Contains(": DB: Exception Summary:", log);
            Assert.Contains("Message[ DB:boom ]", log);
        }

        [Fact]
        public void NothingIsLoggedWithLogFalseOrTheSwitchOff()
        {
            // Logging is suppressed either by a false argument at construction or by the switch
            // being Off, whatever the other setting is.
            Assert.Equal("", Logged(TraceLevel.Error, () => new BaseException("quiet", false)));
            Assert.Equal("", Logged(TraceLevel.Off, () => new BaseException("quiet", "DB")));
        }

        [Fact]
        public void FormatChainsInnerExceptionsSourceAndMethodTrace()
        {
            string text = BaseException.Format("src", 0, "boom", new Exception("outer", new Exception("inner")));

            Assert.Contains("Message[ boom ]", text);
            Assert.Contains("Source[ src ]", text);
            // Chained exceptions are numbered from 1, outermost first, so "outer" then its inner
            // "inner".
            Assert.Contains("Error Stack[1-outer,2-inner", text);
            // The method trace is expected to name the method that called Format, here this test.
            Assert.Contains(nameof(FormatChainsInnerExceptionsSourceAndMethodTrace), text);
            Assert.Contains("Machine[ " + Environment.MachineName + "]", text);
        }

        [Fact]
        public void FormatWithoutInnerExceptionSaysNotChained()
        {
            string text = BaseException.Format(null, 0, "boom", null);

            // A null inner exception gives the "not chained" text, and a null source drops the
            // Source section entirely.
            Assert.Contains("Error Stack[Exception was not chained:Method Trace[", text);
            Assert.DoesNotContain("Source[", text);
        }

        [Fact]
        public void InitTraceListenersRegistersOneFileListener()
        {
            string before = TraceConstants.TRACE_LOG_FILE;
            string file = Path.GetTempFileName();
            TraceConstants.TRACE_LOG_FILE = file;
            try
            {
                TraceUtility.InitTraceListeners();
                // The second call must find the listener by its key and not add another.
                TraceUtility.InitTraceListeners();
                Assert.Single(Trace.Listeners.Cast<TraceListener>(), l => l.Name == TraceConstants.TEXT_WRITER_TRACE_LISTENER_KEY);

                Logged(TraceLevel.Error, () => new BaseException("to file", "DB"));
                // Closing the file listener flushes its output so ReadAllLines sees the summary
                // line.
                Trace.Listeners[TraceConstants.TEXT_WRITER_TRACE_LISTENER_KEY].Close();
                string line = Assert.Single(File.ReadAllLines(file), l => l.Contains("Exception Summary"));
                AssertDated(line);
            }
            finally
            {
                // Removing by key keeps later tests from writing to the deleted file.
                Trace.Listeners.Remove(TraceConstants.TEXT_WRITER_TRACE_LISTENER_KEY);
                TraceConstants.TRACE_LOG_FILE = before;
                File.Delete(file);
            }
        }

        [Fact]
        public void PreambleListenerDatesEveryLine()
        {
            StringWriter writer = new StringWriter();
            PreambleTextWriterTraceListener listener = new PreambleTextWriterTraceListener(writer);
            listener.WriteLine("first");
            listener.Write("second");

            // Write without a newline still gets its own dated preamble on a fresh line, and the
            // last piece has no trailing newline, so the split gives exactly two parts.
            string[] lines = writer.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(": first", lines[0]);
            Assert.EndsWith(": second", lines[1]);
            AssertDated(lines[0]);
            AssertDated(lines[1]);
        }

        [Fact]
        public async Task SendSocketstreamReturnsTheReply()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint.
            TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            try
            {
                Task<string> received = Task.Run(() =>
                {
                    using (TcpClient client = peer.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] buffer = new byte[100];
                        string message = Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                        byte[] reply = Encoding.ASCII.GetBytes("got " + message);
                        stream.Write(reply, 0, reply.Length);
                        return message;
                    }
                });

                Assert.Equal("got hello", TraceUtility.SendSocketstream("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port, "hello"));
                // Awaiting the peer checks that it received exactly the text that was sent.
                Assert.Equal("hello", await received);
            }
            finally
            {
                peer.Stop();
            }
        }

        [Fact]
        public void SendSocketstreamFailureIsALoggedBaseException()
        {
            // Starting and then stopping the listener yields a loopback port with nothing
            // listening, so the connection attempt fails.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            BaseException failure = null;
            string log = Logged(TraceLevel.Error,
                () => failure = Assert.Throws<BaseException>(() => TraceUtility.SendSocketstream("127.0.0.1", port, "hello")));

            // The socket error is expected as the inner exception, and the wrapping BaseException
            // writes its summary while Logged captures it.
            Assert.IsType<SocketException>(failure.InnerException);
            Assert.Contains("Exception Summary:", log);
        }
    }
}
