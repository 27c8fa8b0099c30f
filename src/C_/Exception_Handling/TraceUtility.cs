/*
 * Sets up file-based tracing and sends a one-shot ASCII request over TCP. InitTraceListeners
 * registers a listener that writes to the trace log file and prefixes each message with the
 * current time; TraceConstants supplies its key and file name. SendSocketstream connects, writes
 * the message, reads one reply and wraps any failure in BaseException, whose constructor writes to
 * the trace log, so calling InitTraceListeners first lets that entry reach the file.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;


namespace Lorrinor.Framework.ExceptionHandling
{
    public class TraceUtility
    {
        public static void InitTraceListeners()
        {
            // Looking the listener up by its key means repeated calls add it only once, so lines
            // are not written twice.
            if (Trace.Listeners[TraceConstants.TEXT_WRITER_TRACE_LISTENER_KEY] == null)
            {
                Trace.Listeners.Add(new PreambleTextWriterTraceListener(TraceConstants.TRACE_LOG_FILE, TraceConstants.TEXT_WRITER_TRACE_LISTENER_KEY));
            }
        }

		public static string SendSocketstream(string host , int port , string message)
		{
			TcpClient client = null;
			string ResultMessage = null;
			int byteCount = 0;
			NetworkStream netstream = null;
			try
			{
				client = new TcpClient();
				// The reply comes from a single Read into 100 bytes, so a longer or split response
				// is cut to what that first read returns.
				Byte[] recvBytes = new Byte[100];
				client.Connect(host , port);

				netstream = client.GetStream();

				// Translate the passed message into ASCII and store it as a Byte array.
				Byte[] sendBytes = Encoding.ASCII.GetBytes(message);
				// Send the message to the connected TcpServer. 
				netstream.Write(sendBytes, 0, sendBytes.Length);


				// Receive the TcpServer.response. 
				byteCount = netstream.Read(recvBytes, 0, recvBytes.Length);
				// Read returns 0 when the server closes without sending anything, which leaves the
				// result null.
				if (byteCount > 0)
				{
					ResultMessage = Encoding.ASCII.GetString(recvBytes, 0, byteCount);
				}

			}
			catch(Exception ex)
			{
				// This constructor passes log as true, so the failure and its inner exception
				// chain are traced before being thrown.
				throw new BaseException(ex.Message, ex, "");
			}
			finally
			{
				// Both checks guard against Connect or GetStream having thrown before these were
				// assigned.
				if(netstream != null)
					netstream.Close();
				if(client != null)
					client.Close();
			}
			return ResultMessage;
		}
    }

    public class TraceConstants
    {
        public static string EVENT_LOG_TRACE_LISTENER_KEY = "EventLogListener";
        public static string EVENT_LOG_SOURCE = "Event_Log_Source";
        public static string TEXT_WRITER_TRACE_LISTENER_KEY = "TextWriterListener";
        public static string TRACE_LOG_FILE = "trace.log";
    }

    public class PreambleTextWriterTraceListener : TextWriterTraceListener
    {
        public PreambleTextWriterTraceListener(Stream stream, string name) : base(stream, name) {}
        public PreambleTextWriterTraceListener(Stream stream) : base(stream) {}
        public PreambleTextWriterTraceListener(string fileName, string name) : base(fileName, name) {}
        public PreambleTextWriterTraceListener(string fileName) : base(fileName) {}
        public PreambleTextWriterTraceListener(TextWriter writer, string name) : base(writer, name){}
        public PreambleTextWriterTraceListener(TextWriter writer) : base(writer){}
        public override void Write(string message)
        {
            base.Write(getPreambleMessage() + message);
        }
        public override void WriteLine(string message)
        {
            base.WriteLine(getPreambleMessage() + message);
        }
        /// <summary>
        /// The prefix is the current local time followed by ": ", placed before every message
        /// written through this listener.
        /// </summary>
        private string getPreambleMessage()
        {
            StringBuilder preambleMessage = new StringBuilder();
            preambleMessage.Append(DateTime.Now.ToString());
            preambleMessage.Append(": ");
            return preambleMessage.ToString();
        }
    }
}
