/*
 * Entry point that picks the host. When the parent process is services, or cannot be found, or the
 * check throws, ManagerMain runs under WinService; otherwise it runs under WinConsole. Run blocks
 * until the host ends, and then the debugger is closed. RunAsService exposes this choice so the
 * worker can decide whether to stop the service after a fatal error.
 */
using System;
using System.Diagnostics;
using EventLogManager.Common;
using BisLogger = Bis.Core.BisLogger;
using WinConsole = Bis.Core.WinConsole;

namespace EventLogManager
{
    internal static class Program
    {
        static bool _bRunAsService;

        public static bool RunAsService { get { return _bRunAsService; } }

        static void Main()
        {
            BisLogger.Instance.LogDebugToConsole = true;
            BisLogger.Instance.InitDebugger();
            
            // The value is stored before the host starts, so RunAsService is already set when the
            // worker reads it.
            _bRunAsService = RunsAsService();
            if (_bRunAsService)
            {
                BisLogger.Instance.WriteNormal("Run EventLogManager as a service!");

                System.ServiceProcess.ServiceBase.Run(new WinService(new ManagerMain()));
            }
            else
            {
                BisLogger.Instance.WriteNormal("Run EventLogManager as a console!");
            
                new WinConsole(new ManagerMain()).Run();
            }

            BisLogger.Instance.CloseDebugger();

        }

        /// <summary>
        ///     determines whether the program is run as a Windows Service (rather than a console application)
        /// </summary>
        /// <returns></returns>
        private static bool RunsAsService()
        {
            try
            {
                Process parent = ParentProcess.FindParentProcess();
                if (parent == null)
                {
                    // could not find parent => we assume that we are run as a service
                    return true;
                }
                // for a service, our parent process will be "services.exe"
                if (string.Compare(parent.ProcessName, "services", true) != 0)
                {
                    // Any other parent name means console mode; the comparison ignores case.
                    return false;
                }
            }
            catch (Exception exception)
            {
                // On failure the outer and inner messages are logged, and the method falls through
                // to true, which is service mode.
                string messageAll = exception.Message;
                for (Exception ex = exception; ex.InnerException != null; ex = ex.InnerException)
                {
                    messageAll += Environment.NewLine + ex.InnerException.Message;
                }

                BisLogger.Instance.WriteNormal(string.Format("Main.RunsAsService: unhandled exception! {0}", messageAll));
            }
            // This is reached when the parent is services, or after a caught exception.
            return true;
            
        }
    }
}
