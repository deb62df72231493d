/*
 * Lazily creates one shared manager whose connection info is built on first access to Instance.
 * Connection then returns a new SqlConnection from that info on every read.
 */
using Microsoft.Data.SqlClient;

namespace EventLogManager
{
    internal class EventLogFilterDBMgr
    {
        private static EventLogFilterDBMgr _instance;
        private EventLogFilterDBConnectionInfo _dbConnectionInfo;

        private EventLogFilterDBMgr()
        {
        }

        // singleton instance
        public static EventLogFilterDBMgr Instance
        {
            get
            {
                if (_instance == null) {
                    _instance = new EventLogFilterDBMgr();
                    _instance.Init();
                }

                return _instance;
            }
        }

        public SqlConnection Connection
        {
            // Not cached: each read creates a connection the caller owns.
            get { return new SqlConnection(_dbConnectionInfo.SqlConnectionString); }
        }

        private void Init()
        {
            _dbConnectionInfo = new EventLogFilterDBConnectionInfo();
        }
    }
}
