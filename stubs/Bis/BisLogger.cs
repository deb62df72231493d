// Stand-in for the platform's logger (Bis.Core.BisLogger): time-stamped lines on the console.
using System;

namespace Bis.Core
{
    public class BisLogger
    {
        private static readonly BisLogger _instance = new BisLogger();
        private readonly object _lock = new object();

        public static BisLogger Instance { get { return _instance; } }

        /// <summary>
        /// Debug lines are written only while this is set.
        /// </summary>
        public bool LogDebugToConsole { get; set; }

        public void InitDebugger()
        {
            WriteNormal("Logger started.");
        }

        public void CloseDebugger()
        {
            WriteNormal("Logger closed.");
            Console.Out.Flush();
        }

        public void WriteNormal(string format, params object[] args) { Write("Normal", format, args); }

        public void WriteDebug(string format, params object[] args)
        {
            if (LogDebugToConsole)
            {
                Write("Debug", format, args);
            }
        }

        public void WriteWarning(string format, params object[] args) { Write("Warning", format, args); }

        public void WriteError(string format, params object[] args) { Write("Error", format, args); }

        private void Write(string level, string format, params object[] args)
        {
            // A message given without arguments is written as it is, braces included.
            string message = args.Length == 0 ? format : string.Format(format, args);
            lock (_lock)
            {
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);
            }
        }
    }
}
