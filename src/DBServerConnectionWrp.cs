/*
 * Opens an SMO server connection from the event log connection settings, for use in a using block,
 * and closes it on Dispose.
 */
using System;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

namespace EventLogManager
{
    /// <summary>
    /// Wrapper for ServerConnection.
    /// </summary>
    internal class DBServerConnectionWrp : IDisposable
    {
        private readonly ServerConnection _srvConn;

        public DBServerConnectionWrp()
        {
            // StatementTimeout 0 removes the time limit, so long server operations such as a
            // restore are not cut off.
            _srvConn = new ServerConnection(EventLogDBMgr.Instance.ConnectionInfo.SqlConnectionInfoToServer)
            {
                StatementTimeout = 0
            };

            Server = new Server(_srvConn);
            // Connects at construction, so a server that cannot be reached makes the constructor
            // throw.
            _srvConn.Connect();
        }

        public Server Server { get; private set; }

        public void Dispose()
        {
            if (_srvConn.IsOpen)
            {
                _srvConn.Disconnect();
            }
        }
    }
}
