/*
 * Installer that registers the program as an automatically started Windows service that depends on
 * WinMgmt and is restarted 60000 ms after a failure.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Bis.Core;

namespace EventLogManager
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;

        private ServiceProcessInstaller serviceProcessInstaller;
        private WinServiceInstallerEx EventLogManagerServiceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
            // This overwrites the ServiceName set in InitializeComponent with
            // WinService.ManagerServiceName; both hold the same text here.
            EventLogManagerServiceInstaller.ServiceName = WinService.ManagerServiceName;
        }

        #region original generated code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller = new ServiceProcessInstaller();
            EventLogManagerServiceInstaller = new WinServiceInstallerEx();

            EventLogManagerServiceInstaller.Description = "Manager of EventLog database. Makes the databse backup, restore and size watching.";
            EventLogManagerServiceInstaller.DisplayName = "A1_EventLogManager";
            EventLogManagerServiceInstaller.ServiceName = "BIS EventLog Manager";
            EventLogManagerServiceInstaller.StartType = ServiceStartMode.Automatic;
            EventLogManagerServiceInstaller.ServicesDependedOn = new string[] { "WinMgmt" };
            EventLogManagerServiceInstaller.FailCountResetTime = 0;
            EventLogManagerServiceInstaller.FailureActions.Add(new FailureAction(RecoverAction.RestartService, 60000));

            Installers.AddRange(new Installer[] { serviceProcessInstaller,EventLogManagerServiceInstaller});        
        }
        #endregion

    }
}
