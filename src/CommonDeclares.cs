namespace EventLogManager
{
    internal class CommonDeclares
    {
        /// <summary>
        /// Registry value names for the platform settings, read by the two connection infos.
        /// </summary>
        public const string BisSqlServerInstanceName = "SQLServerInstanceName";
        public const string BisLogbookDatabaseName = "LogbookDatabaseName";
        public const string BisLogbookFilterDatabaseName = "LogbookFilterDatabaseName";
        /// <summary>
        /// Name of the scratch database that a restore writes into, so the live log database is
        /// never overwritten.
        /// </summary>
        public const string BisEventLogRestoreDB = "BISEventLogRestore";
    }
}
