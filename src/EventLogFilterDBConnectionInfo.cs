/*
 * Builds the connection string for the logbook filter database from settings under
 * HKEY_LOCAL_MACHINE. The constructor reads the SQL Server instance and database names and sets up
 * SQL Server authentication with a fixed writer user, encryption with certificate validation, and
 * no pooling. The password comes from a file through BISDBUserHelper and is read again each time
 * the connection string is requested.
 */
using BisBase.Core;
using Microsoft.Win32;
using System.Data.SqlClient;

namespace EventLogManager
{
    /// <summary>
    /// Provides information about the filter database connection
    /// </summary>
    internal class EventLogFilterDBConnectionInfo
    {
        /// <summary>
        /// Assigned only when the registry key opens; otherwise it stays null.
        /// </summary>
        private readonly SqlConnectionStringBuilder _sqlBuilder;

        public EventLogFilterDBConnectionInfo()
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(BisDeclares.BisRegistryPlatformPath))
            {
                if (regKey != null)
                {
                    string serverName = regKey.GetValue(CommonDeclares.BisSqlServerInstanceName).ToString();
                    string databaseName = regKey.GetValue(CommonDeclares.BisLogbookFilterDatabaseName).ToString();

                    _sqlBuilder = new SqlConnectionStringBuilder
                    {
                        DataSource = serverName,
                        InitialCatalog = databaseName,
                        Pooling = false,
                        UserID = BISEventLogDeclares.BISEventLog_WriterUserName,
                        Password = BISDBUserHelper.GetDBUserInfoFromFile("LogbuchWriter", new string[] { Bis.SecureInfo.Declares.BIS_CRYPTO_DBUSER_PWHASH(), Bis.SecureInfo.Declares.BIS_CRYPTO_DBUSER_VIKEY() })[1],
                        TrustServerCertificate = false,
                        Encrypt = true
                    };

                    // Turns Windows authentication off so that the user name and password are
                    // used.
                    _sqlBuilder["integrated security"] = false;
                }
            }
        }

        public string SqlConnectionString
        {
            get
            {
                _sqlBuilder.Password = BISDBUserHelper.GetDBUserInfoFromFile("LogbuchWriter", new string[] { Bis.SecureInfo.Declares.BIS_CRYPTO_DBUSER_PWHASH(), Bis.SecureInfo.Declares.BIS_CRYPTO_DBUSER_VIKEY() })[1];
                return _sqlBuilder.ConnectionString;
            }
        }
    }
}
