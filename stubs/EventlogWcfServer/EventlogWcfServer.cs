// Stand-in for the platform's WCF library (EventlogWcfServer): the client interface is served over
// plain HTTP on http://localhost:<EventLogServerPort>/ instead.
//   GET /backup?path=...&deleteEntries=true|false  progress lines, then OK or the error's message
//   GET /restore?path=...                         the same for a restore
//   GET /state                                    the last logbook state the manager sent
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Bis.Core;
using BisBase.Core;
using Microsoft.Win32;

namespace EventlogWcfServer
{
    public interface IEventLogServerImplementation
    {
        void OnStartBackup(EventLogServerBackupCallbacks callbacks, string path, bool deleteEntries);
        void OnStartRestore(EventLogServerRestoreCallbacks callbacks, string path);
    }

    /// <summary>
    /// Each call writes a line to the client that asked, and answers false once that client is
    /// gone.
    /// </summary>
    public class EventLogServerCallbacks
    {
        private readonly TextWriter _client;

        public EventLogServerCallbacks(TextWriter client)
        {
            _client = client;
        }

        public bool Report(string line)
        {
            try
            {
                _client.WriteLine(line);
                _client.Flush();
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is HttpListenerException)
            {
                return false;
            }
        }
    }

    public class EventLogServerBackupCallbacks : EventLogServerCallbacks
    {
        public EventLogServerBackupCallbacks(TextWriter client) : base(client) { }

        public bool OnBackupPercentComplete(int percent) { return Report("Backup " + percent + " %"); }

        public bool OnBackupFinished() { return Report("Backup finished"); }

        public bool OnDeletingEntries() { return Report("Deleting entries"); }
    }

    public class EventLogServerRestoreCallbacks : EventLogServerCallbacks
    {
        public EventLogServerRestoreCallbacks(TextWriter client) : base(client) { }

        public bool OnRestorePercentComplete(int percent) { return Report("Restore " + percent + " %"); }
    }

    public static class EventLogServerStateCallbacks
    {
        public static int LastState { get; private set; }

        public static void OnLogbookState(int state)
        {
            BisLogger.Instance.WriteNormal("EventLogServerStateCallbacks: logbook state {0}.", state);
            LastState = state;
        }
    }

    public static class EventLogServerInterface
    {
        private static HttpListener _listener;
        private static IEventLogServerImplementation _implementation;

        public static void Start(IEventLogServerImplementation implementation)
        {
            _implementation = implementation;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BisDeclares.BisRegistryPlatformPath))
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add(string.Format("http://localhost:{0}/", key.GetValue("EventLogServerPort")));
            }
            _listener.Start();
            BisLogger.Instance.WriteNormal("EventLogServerInterface: listening on {0}", string.Join(" ", _listener.Prefixes));
            _listener.BeginGetContext(OnRequest, _listener);
        }

        public static void Stop()
        {
            _listener?.Close();
            _listener = null;
        }

        private static void OnRequest(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, listener);
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is HttpListenerException)
            {
                return; // stopped
            }
            new Thread(() => Serve(context)).Start();
        }

        private static void Serve(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            context.Response.SendChunked = true;
            context.Response.ContentType = "text/plain; charset=utf-8";
            var client = new StreamWriter(context.Response.OutputStream, new UTF8Encoding(false));
            try
            {
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/backup":
                        _implementation.OnStartBackup(new EventLogServerBackupCallbacks(client), query["path"], query["deleteEntries"] == "true");
                        client.WriteLine("OK");
                        break;
                    case "/restore":
                        _implementation.OnStartRestore(new EventLogServerRestoreCallbacks(client), query["path"]);
                        client.WriteLine("OK");
                        break;
                    case "/state":
                        client.WriteLine(EventLogServerStateCallbacks.LastState);
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        client.WriteLine("Unknown request");
                        break;
                }
            }
            catch (Exception ex)
            {
                client.WriteLine(ex.Message);
            }

            try
            {
                client.Dispose();
            }
            catch (Exception ex) when (ex is IOException || ex is HttpListenerException || ex is ObjectDisposedException)
            {
                // the client is gone
            }
        }
    }
}
