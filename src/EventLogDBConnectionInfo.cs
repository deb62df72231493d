/*
 * Builds the SQL connection settings for the event log database from registry values under the
 * platform key. It uses SQL authentication with a fixed writer user and encryption with
 * certificate checking. The password is read again each time a connection string or SMO connection
 * info is handed out. If the registry key is missing, the builder stays unset.
 */
using System.Data.SqlClient;
using BisBase.Core;
using Microsoft.SqlServer.Management.Common;
using Microsoft.Win32;


namespace EventLogManager
{
    internal class EventLogDBConnectionInfo
    {
        private readonly SqlConnectionStringBuilder _sqlBuilder;

        public EventLogDBConnectionInfo()
        {
            using (var main = Registry.LocalMachine.OpenSubKey(BisDeclares.BisRegistryPlatformPath))
            {
                if (main != null)
                {
                    // A missing value makes GetValue return null and ToString throw, so both
                    // values must exist.
                    var dbServer = main.GetValue(CommonDeclares.BisSqlServerInstanceName).ToString();
                    var logBookDb = main.GetValue(CommonDeclares.BisLogbookDatabaseName).ToString();

                    _sqlBuilder = new SqlConnectionStringBuilder
                                    {
                                        DataSource = dbServer, TrustServerCertificate = false, Encrypt = true
                                    };

                    // An empty name leaves InitialCatalog unset, so DatabaseName is empty and the
                    // login's default database is used.
                    if (!string.IsNullOrEmpty(logBookDb))
                    {
                        _sqlBuilder.InitialCatalog = logBookDb;
                    }

                    _sqlBuilder.UserID = BISEventLogDeclares.BISEventLog_WriterUserName;
                    UpdatePassword();

                    // With pooling off, each SqlConnection opens its own physical connection; the
                    // manager builds a new SqlConnection after every close.
                    _sqlBuilder["integrated security"] = false;
                    _sqlBuilder.Pooling = false;
                }
            }
        }
        
        public string SqlConnectionString
        {
            get
            {
                UpdatePassword();
                return _sqlBuilder.ConnectionString;
            }
        }

        public string DatabaseName { get { return _sqlBuilder.InitialCatalog; } }

        public SqlConnectionInfo SqlConnectionInfoToServer
        {
            get
            {
                UpdatePassword();
                return new SqlConnectionInfo(_sqlBuilder.DataSource, _sqlBuilder.UserID, _sqlBuilder.Password) {EncryptConnection = true , TrustServerCertificate = false };
            }
        }

        private void UpdatePassword()
        {
            // Takes element 1 of the array returned for the given user entry as the password.
            _sqlBuilder.Password = BisBase.Core.BISDBUserHelper.GetDBUserInfoFromFile("LogbuchWriter", new[] { Bis.SecureInfo.Declares.BIS_CRYPTO_DBUSER_PWHASH(), Bis.SecureInfo.Declares.BIS_CRYPTO_DBUSER_VIKEY() })[1];
        }
    }
}
