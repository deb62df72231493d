/*
 * Moves event entries from pending entry files into the database through an IEventLogWriter. Run
 * takes files one at a time from EventlogFileReader, and the reader hands each entry to the writer
 * through EventLogEntrieReaderHandler. Run then opens a database connection and flushes the
 * writer; the first file to get that far also initializes the writer with the database collation.
 * The loop halts on a stop request, on a full or unopened database, or on a failed read, so backup
 * and deletion can run first. The class also serves the writer as its additional connection
 * source, returning filter database connections.
 */
using Bis.Core;
using EventlogFilesHandler;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Threading;

namespace EventLogManager
{
    internal class EventLogEntryWriter : EventLogManager.Common.IAdditionalConnection
    {
        /// <summary>
        /// Set once _writer.Init has run, so later files skip the SMO collation lookup.
        /// </summary>
        bool                _isInitialized      = false;
        /// <summary>
        /// Set after a missing write permission was reported, so the next successful flush sends
        /// ELM_PROCESSING once and clears the flag.
        /// </summary>
        bool                _bSetLogbookState   = false;

        const int           SqlServerTimeOut    = -2;           // Timeout-Ausnahme -2  SQL Server-Zeitlimit abgelaufen.

        readonly EventLogManager.Common.IEventLogWriter _writer;

        /// <summary>
        /// The writer gets this object as its additional connection before Run is ever called.
        /// </summary>
        public EventLogEntryWriter(EventLogManager.Common.IEventLogWriter writer)
        {
            _writer = writer;
            _writer.SetAdditionalConnection(this);
        }

        public void Run()
        {
            try
            {
                EventlogFileReader.EntryReadHandler callback = new EventlogFileReader.EntryReadHandler(EventLogEntrieReaderHandler);

                EventlogFileReader file = EventlogFileReader.GetNextFile();
                while (file != null)
                {
                    if (MainStorage.Instance.IsStoped)
                        return;

                    _writer.ClearCache(true);

                    //if DB is full the backup and delete procedures must be done first before continue 
                    if (EventLogDBMgr.Instance.IsDatabaseFull || !EventLogDBMgr.Instance.IsDBOpened)
                        break;
                
                    DateTime startCopy = DateTime.Now;

                    // Read passes each entry to the callback. A false result stops the whole run
                    // instead of skipping the file.
                    bool bRet = file.Read(callback);
                    if (!bRet)
                        break;

                    using (EventLogConnectionWrp eventLogDBConnection = EventLogDBMgr.Instance.GetEventLogDBConnection())
                    {
                        SqlTransaction transaction = null;
                        try
                        {
                            if (!_isInitialized)
                            {
                                ServerConnection serverConnection = new ServerConnection(eventLogDBConnection.Connection);
                                Server s = new Server(serverConnection);
                                // SMO reads the collation of the database that the connection is
                                // bound to.
                                string collation = s.Databases[eventLogDBConnection.Connection.Database].Collation;
                                _writer.Init(collation);

                                _isInitialized = true;
                            }

                            _writer.Flush(eventLogDBConnection.Connection, transaction);

                            if (_bSetLogbookState)
                            {
                                WcfServer.SendLogbookState(LogBookState.ELM_PROCESSING);
                                _bSetLogbookState = false;
                            }

                            // The span includes reading the file, since startCopy is taken before
                            // Read: 3000 events in 1500 ms give 3000 / 1.5 = 2000 per second.
                            TimeSpan deltaTime = DateTime.Now - startCopy;
                            int eventsPerSecond = (int)(file.CountOfEvents / (deltaTime.TotalMilliseconds / 1000));
                            BisLogger.Instance.WriteDebug("\t{0} events are written! {1} per second! Needed {2} ms.",
                                file.CountOfEvents,
                                eventsPerSecond,
                                deltaTime.TotalMilliseconds);

                            MainStorage.Instance.PerformanceCounters.EventlogManagerEventsPerSecond = file.CountOfEvents;

                            file.Finished(true, string.Empty);
                        }
                        catch (SqlException ex)
                        {
                            // A timeout ends the run without calling Finished or
                            // ClearCache(false), unlike other SQL errors.
                            if (ex.Number == SqlServerTimeOut) {
                                BisLogger.Instance.WriteNormal($"Timeout during writing to DB! Will be tried again later. {ex}");
                            }
                            else {
                                MainStorage.Instance.WriteLine($"EventLogEntryWriter: SqlException exception. LogEntry file will be moved to the backup folder!", ex);
                                file.Finished(false, ex.ToString());
                                _writer.ClearCache(false);
                            }

                            if (transaction != null)
                                transaction.Rollback();
                            break;
                        }
                        catch (EventLogManager.Common.EventWriterExc ex) {

                            // Writer errors end the run without marking the file finished. Only a
                            // missing write permission changes the logbook state.
                            BisLogger.Instance.WriteError(ex.Message);

                            if (ex.ExceptionType == EventLogManager.Common.EventWriterExc.EXC_TYPE.eve_no_permission) { 
                                _bSetLogbookState = true;
                                WcfServer.SendLogbookState(LogBookState.ELM_NO_WRITE_PERMISSION);
                            }

                            break;
                        }
                        catch (InvalidOperationException ex)                      
                        {
                            /* This Exception arises if table names changed during event log client is running and transfere events from bis events
                             */
                            MainStorage.Instance.WriteLine($"EventLogEntryWriter: InvalidOperationException exception. LogEntry file will not be moved to the backup folder! ", ex);
                        }
                        catch (EventLogDBConnectionExc ex)
                        {
                            // Unlike the catches that break, this one and the
                            // InvalidOperationException catch let the loop go on to the next file
                            // without calling Finished.
                            MainStorage.Instance.WriteLine($"EventLogEntryWriter: ", ex);

                        }
                        catch (Exception ex)
                        {
                            // Any other failure marks the file as finished with failure, passing
                            // the exception text, and ends the run.
                            MainStorage.Instance.WriteExceptionLine(ex);

                            file.Finished(false, ex.ToString());
                            _writer.ClearCache(false);

                            if (transaction != null)
                                transaction.Rollback();
                            break;
                        }
                    } // using EventLogDBConnectionWrp eventLogDBConnection

                    // Reached only when no catch broke out, including after the two catches that
                    // only log.
                    file = EventlogFileReader.GetNextFile();
                }
            }
            catch (EventLogDBConnectionClosedExc ex)
            {
                // A closed connection is written only to the console, and the method ends.
                Console.WriteLine("EventLogEntryWriter: " + ex.Message);
            }
            catch (EventLogDBConnectionExc ex)
            {
                MainStorage.Instance.WriteLine($"EventLogEntryWriter: ", ex);
            }
            catch (Exception ex)
            {
                MainStorage.Instance.WriteExceptionLine(ex);
                return;               
            }
        }

        private void EventLogEntrieReaderHandler(EventLogManager.Common.BisEventLogEntry entry)
        {
           _writer.CollectEvent(entry);
        }

        /// <summary>
        /// Each call yields a new, unopened SqlConnection to the filter database, built from a
        /// freshly read connection string. The caller is responsible for disposing it.
        /// </summary>
        public SqlConnection GetConnection()
        {
            return EventLogFilterDBMgr.Instance.Connection;
        }

        public void ClearCacheForDBBackupAndDelete()
        {
            _writer.ClearCacheForDBBackupAndDelete();
        }
    }
}
