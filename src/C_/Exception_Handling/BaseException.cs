using System;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Net;
using System.Security.Principal;
using System.Threading;


namespace Lorrinor.Framework.ExceptionHandling
{
    /// <summary>
    /// Application exception that writes its details to the trace log.
    /// </summary>
    public class BaseException : ApplicationException
    {

        // Initialize the Exception Trace switch.
        public static TraceSwitch traceLevelSwitch = new TraceSwitch("TraceLevelSwitch", "TraceLevelSwitch");

        // These are the init paramaters of the BaseException
        private int code  ;
        private String category = "";
    

        /// <summary>
        /// Leaves code at 0 and category empty, and writes nothing to the trace.
        /// </summary>
        public BaseException()
        {

        }

        public BaseException(String message, bool log) : this(message, null, log) { }
        public BaseException(String message, String category) : this(message, null, category) { }

        /// <summary>
        /// The log-flag overloads always pass code 0 and an empty category.
        /// </summary>
        public BaseException(String message, Exception innerException, bool log) : this(null, 0, message, innerException, "", log){ }
        /// <summary>
        /// The category overloads always log.
        /// </summary>
        public BaseException(String message, Exception innerException, String category) : this(null, 0, message, innerException, category, true) { }

        public BaseException(Object source, String message, Exception innerException, String category) : this(source, 0, message, innerException, category, true) { }
    
        
        /// <summary>
        /// All other constructors chain here. When log is true the exception is written to the
        /// trace as it is constructed, even if it is never thrown. The traced message is
        /// "category:message", so an empty category yields ":message".
        /// </summary>
        public BaseException(Object source, Int32 code, String message, Exception innerException, String category, bool log) : base(message, innerException)
        {
            if (source != null)
            {
                Source = source.ToString();
            }
            this.code = code;
            this.category = category;
        
            if (log)
            {
                //
                // write the exception information to the trace log
                //
                Dump(Format(source, code, category + ":" + message, innerException));
            }
        }

        /// <summary>
        /// Gets the error code associated with this exception
        /// </summary>
        public int Code
        {
            get { return code; }
            set { code = value; }
        }

        /// <summary>
        /// Gets the category associated with this exception
        /// </summary>
        public string Category
        {
            get { return category; }
            set { category = value; }
        }

        /// <summary>
        /// Dumps exception information to the trace log writer
        /// </summary>
        /// <param name="message">Message to be dumped.</param>
        private void Dump(String message)
        {
            // Writes only when the switch is at Error level or higher. The exception's category is
            // passed as the trace category.
            Trace.WriteLineIf(traceLevelSwitch.TraceError, message, category);
        }

        /// <summary>
        /// Static Method to format exception messages to a format appropriate to be used with the trace mechanism.
        /// </summary>
        /// <param name="source">Source of the exception</param>
        /// <param name="code">Error code</param>
        /// <param name="message">Error Message</param>
        /// <param name="innerException">Inner Exception (to build a call stack of all exceptions through 
        /// out the whole call path</param>
        /// <returns>Formatted exception message to be used along with the trace framework.</returns>
        public static string Format(object source, Int32 code, String message, Exception innerException)
        {

            StringBuilder logText = new StringBuilder();
            String innerExceptionStack = BuildErrorStack(innerException);

            // This is a global setting. Every call turns on flushing after each write for all
            // Trace listeners.
            Trace.AutoFlush = true;

            //
            // produce the exception information and labels
            //
            logText.Append("Exception Summary:")
                .Append(DateTime.Now.ToShortDateString())
                .Append(":Message[ " + message + " ]");
            if (source != null)
            {
                logText.Append(":Source[ " + source.ToString() + " ]");
            }
            logText.Append(":Error Stack[" + innerExceptionStack)
                .Append(":Machine[ " + Environment.MachineName + "]")
                .Append(":IP[ " + Dns.GetHostByName(Dns.GetHostName()).AddressList[0].Address.ToString() + "]")
                .Append(":App Domain[ " + AppDomain.CurrentDomain.FriendlyName + "]")
                .Append(":Calling Assembly[ " + Assembly.GetCallingAssembly().FullName + "]")
                .Append(":Thread[ " + AppDomain.GetCurrentThreadId().ToString() + "]")
                .Append(":Context[ " + Thread.CurrentContext.ToString() + "]")
                .Append(":User[ " + Thread.CurrentPrincipal.Identity.Name + "]\n");
			
            return logText.ToString();
        }

        /// <summary>
        /// Build a string that represents the call path of error conditions until reaching
        /// the current exception
        /// </summary>
        /// <param name="chainedException">The current exception</param>
        static string BuildErrorStack(Exception chainedException)
        {
            //
            // Dump the chained exceptions errors
            //
            StringBuilder errors = new StringBuilder();
            String errorStack = null;
            // Levels count from 1 at the outermost exception passed in. For example, outer "A"
            // with inner "B" gives "1-A,2-B".
            int levels = 1;
            Exception exceptionLevels = null;

            if (chainedException != null)
            {
                exceptionLevels = chainedException;

                //
                // append concise error information from chained exception
                //
                while (exceptionLevels != null)
                {
                    // The first entry always writes at least "1-", so the length is already 2 or
                    // more. Every later entry gets a leading comma.
                    if (errors.Length > 1)
                    {
                        errors.Append(",");
                    }
                    errors.Append(levels)
                        .Append("-")
                        .Append(exceptionLevels.Message);
                    exceptionLevels = exceptionLevels.InnerException;
                    levels++;
                }

                //
                // append current exception stack trace
                //
                errors.Append(chainedException.StackTrace);

                errorStack = errors.ToString();
            }
            else
                errorStack = "Exception was not chained";
            //
            // Dump code trace
            //
            StringBuilder codeTrace = new StringBuilder();
            // The stack is captured when the message is formatted, so it shows where the
            // BaseException was built. It includes the frames of this method, Format and the
            // constructor.
            StackTrace myStackTrace = new StackTrace(true);
            StackFrame frame = null;
            MethodBase methodFrame = null;
            for (int i = 0; i < myStackTrace.FrameCount; i++)
            {

                frame = myStackTrace.GetFrame(i);
                methodFrame = frame.GetMethod();

                //
                // filter framework stack methods by module name
                //
                if (!methodFrame.Module.Name.StartsWith("System"))
                {
                    if (codeTrace.Length > 1)
                    {
                        codeTrace.Append(",");
                    }
                    codeTrace.Append(methodFrame.ReflectedType.ToString() + "." + methodFrame.Name);
                }	
            }

            // Example result: "1-A,2-B<trace>:Method Trace[T.M,U.N]".
            return errorStack + ":Method Trace[" + codeTrace.ToString() + "]";
        }
    }
}
