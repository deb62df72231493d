// Stand-in for the platform's console host (Bis.Core.IWorker, Bis.Core.WinConsole).
using System;
using System.Threading;

namespace Bis.Core
{
    public interface IWorker
    {
        void Init();
        void OnStart();
        void OnStop();
    }

    /// <summary>
    /// Runs a worker in the console until a line is typed, standard input ends or Ctrl+C comes.
    /// </summary>
    public class WinConsole
    {
        private readonly IWorker _worker;

        public WinConsole(IWorker worker)
        {
            _worker = worker;
        }

        public void Run()
        {
            _worker.Init();
            Thread workerThread = new Thread(_worker.OnStart);
            workerThread.Start();

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { Console.In.ReadLine(); stop.Set(); }) { IsBackground = true }.Start();
            BisLogger.Instance.WriteNormal("Press Enter or Ctrl+C to stop.");
            stop.WaitOne();

            BisLogger.Instance.WriteNormal("Stopping...");
            _worker.OnStop();
            workerThread.Join();
        }
    }
}
