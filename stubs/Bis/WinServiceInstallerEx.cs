// Stand-in for the platform's service installer (Bis.Core.WinServiceInstallerEx): a plain
// ServiceInstaller that holds the recovery settings. Mono has no service control manager to give
// them to.
using System.Collections.Generic;
using System.ServiceProcess;

namespace Bis.Core
{
    public enum RecoverAction
    {
        None,
        RestartService,
        Reboot,
        RunCommand
    }

    public class FailureAction
    {
        public FailureAction(RecoverAction action, int delay)
        {
            Action = action;
            Delay = delay;
        }

        public RecoverAction Action { get; private set; }

        /// <summary>
        /// In milliseconds.
        /// </summary>
        public int Delay { get; private set; }
    }

    public class WinServiceInstallerEx : ServiceInstaller
    {
        public int FailCountResetTime { get; set; }

        public List<FailureAction> FailureActions { get; } = new List<FailureAction>();
    }
}
