/*
 * Service host around an IWorker. OnStart runs the worker's blocking OnStart on a new thread so
 * the service's start call can return. OnStop asks the worker to stop and then joins that thread,
 * so the service reports stopped only after the worker loop has ended.
 */
using System.ComponentModel;
using System.ServiceProcess;
using Bis.Core;

using BisLogger = Bis.Core.BisLogger;
using IWorker = Bis.Core.IWorker;

namespace EventLogManager
{
    public class WinService : ServiceBase
    {
        private readonly IWorker _worker;
        private System.Threading.Thread _workerThread;
        private IContainer components;

        public WinService(IWorker worker)
        {
            _worker = worker;
            InitializeComponent();
        }

        public static string ManagerServiceName { get { return "BIS EventLog Manager"; } }

        #region base methods
        protected override void OnStart(string[] args)
        {
            // Init runs before the worker thread starts, so the exit event exists before OnStart
            // or OnStop can use it.
            _worker.Init();
            _workerThread = new System.Threading.Thread(ServiceWorkerMethod);
            _workerThread.Start();
        }

        private void ServiceWorkerMethod()
        {
            BisLogger.Instance.WriteNormal("WinService::ServiceWorkerMethod");
            _worker.OnStart();
        }

        protected override void OnStop()
        {
            BisLogger.Instance.WriteNormal("WinService::OnStop");
            _worker.OnStop();
            BisLogger.Instance.WriteNormal("WinService::OnStop after OnStop");
            // Join has no timeout, so OnStop does not return until the worker thread ends.
            _workerThread.Join();
            BisLogger.Instance.WriteNormal("WinService::OnStop after Join");
        }
        #endregion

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
            components = new Container();
            // 
            // WinService
            // 
            ServiceName = "BIS EventLog Manager";
        }
        #endregion
    }
}
