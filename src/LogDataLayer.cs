/*
 * Reads the stored log rows and the last sent id, then sorts them into missing, tampered and
 * sendable rows. After a successful send it records the new last id and deletes the rows it read.
 * GetLogSummary must run before FinalizeExecution, because it fills the row list and the two id
 * fields that the update and the deletes rely on. Table names are written into the SQL text, so
 * each one passes CheckTableName first, while values go in as parameters.
 */
namespace SolraDex.AgyoLogSender
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Text.RegularExpressions;

    using DAL;

    using SolraDex.AgyoPrivacy.DebugLog;
    using SolraDex.AgyoPrivacy.Fwk;

    public class LogDataLayer
    {
        private readonly DbParams _dbPars;
        private readonly Connections.ConnectionData _connData;
        /// <summary>
        /// These are the rows read by GetLogSummary. FinalizeExecution deletes rows by these RowIds
        /// only, so rows written after the read stay in the table.
        /// </summary>
        private List<Log> _readLogRows;
        /// <summary>
        /// This holds the highest RowId read, or 0 when nothing was read. _prevMaxLogId holds the
        /// last id stored in the semaphore table.
        /// </summary>
        private long _currentMaxLogId;
        private long _prevMaxLogId;


        /// <summary>
        /// LogSender sets this from the send result, and FinalizeExecution writes it to the
        /// semaphore table.
        /// </summary>
        public string UUID { get; set; }

        public LogDataLayer(DbParams dbPars, Connections.ConnectionData connData)
        {
            _dbPars = dbPars;
            _connData = connData;
        }

        public LogSummary GetLogSummary()
        {
            using (var cn = Connections.ESqlConnectionBuilder.BuildConnection(_connData))
            {
                // Both reads share one connection, which closes before the summary is built from
                // the rows in memory.
                _readLogRows = GetRowsFromDB(cn);
                _prevMaxLogId = GetLastSentId(cn);
            }

            if (_readLogRows.Count > 0)
            {
                _currentMaxLogId = _readLogRows.Max(r => r.RowId);
            }
            else
            {
                _currentMaxLogId = 0;
            }

            // MissingRows lists the ids after the last sent id that were not read. TamperedRows
            // holds the read rows that fail IsTampered, and ToSendRows holds the rows left once
            // those are removed.
            var summary = new LogSummary();

            //───────────────────────La sequenza dei rowid è divisa in:───────────────────────

            //─── Righe mancanti
            summary.MissingRows = GetMissingRows(_prevMaxLogId, _readLogRows.Select(x => x.RowId).ToList());


            //─── Righe manomesse

            summary.TamperedRows = _readLogRows.Where(x => x.IsTampered()).ToList();

            //─── Righe da mandare
            summary.ToSendRows = _readLogRows.Where(x => !summary.TamperedRows.Contains(x)).ToList();

            return summary;
        }

        private static string CheckTableName(string tableName)
        {
            // Only word characters, dots, square brackets, #, $ and @ are allowed. A qualified
            // name such as dbo.[Logs] passes, while spaces, quotes or semicolons throw. A null
            // name is returned without the check.
            if (tableName != null && !Regex.IsMatch(tableName, @"^[\w\.\[\]#$@]*$"))
            {
                throw new ArgumentException("Nome tabella non valido: " + tableName);
            }

            return tableName;
        }

        private List<Log> GetRowsFromDB(SqlConnection connection)
        {
            // Every stored column is read along with a BINARY_CHECKSUM of the listed columns,
            // which comes back as text in CurrentChecksum for each row.
            return
                EDAL.ReadEntityRows<Log>(
                    string.Format(
                        @"SELECT *, 
                                 CONVERT(varchar(40), BINARY_CHECKSUM(
                                        SolraDexId,LocalUser, Client, TimeStamp, Mode,
                                        Application , FunctionProgram, 
                                        Action, Operation, Message ))  As CurrentChecksum
                        FROM {0} ",
                        CheckTableName(_dbPars.LogsTableName))
                        ,
                    connection: connection);
        }

        private long GetLastSentId(SqlConnection connection)
        {
            // The scalar is read as decimal and then cast to long. An empty semaphore table or a
            // NULL value reads as 0.
            return
                (long)
                EDAL.ExecuteScalar<decimal>(
                    string.Format(@"SELECT LastSentLogId FROM {0} ", CheckTableName(_dbPars.SemaphoreTableName)),
                    connection: connection);
        }

        /// <summary>
        /// The semaphore update and the deletes run in one transaction. Any failure rolls both back
        /// and is only logged, so the caller never sees it and the rows stay for the next run.
        /// </summary>
        public void FinalizeExecution()
        {
            using (var cn = Connections.ESqlConnectionBuilder.BuildConnection(_connData))
            {
                using (SqlTransaction tr = cn.BeginTransaction())
                {
                    try
                    {
                        UpdateSem(cn, tr, this.UUID);

                        DeleteManagedSentRows(cn, tr);

                        tr.Commit();
                    }
                    catch (Exception ex)
                    {
                        tr.Rollback();
                        LogWriter.Instance.Write("FinalizeExecution", ex);
                    }
                }
            }
        }

        private void UpdateSem(SqlConnection connection, SqlTransaction transaction, string uuid)
        {
            // With no rows read, the previous id is written back, so an empty run doesn't reset it
            // to 0. For example, a previous id of 120 with no rows keeps 120.
            var logIdToWrite = _currentMaxLogId == 0 ? _prevMaxLogId : _currentMaxLogId;
            var queryToExecute = string.Format(
                @"UPDATE {0} SET LastSentLogId =@P0, LastSuccesfullyExecution = @P1, LastUUID = @P2 ",
                CheckTableName(_dbPars.SemaphoreTableName));

            // The UPDATE has no WHERE clause, so it changes every row of the semaphore table. Zero
            // affected rows means the table is empty; that throws, which rolls back the
            // transaction.
            var affectedRows = EDAL.ExecuteNonQuery(
                    queryToExecute,
                    new object[] { logIdToWrite, DateTime.Now, uuid },
                    connection,
                    transaction);
            if (affectedRows == 0)
            {
                throw new Exception(@"Impossibile aggiornare il semaforo: " + _dbPars.SemaphoreTableName);
            }
        }

        private void DeleteManagedSentRows(SqlConnection connection, SqlTransaction transaction)
        {
            // One DELETE runs for each row read, tampered rows included, all inside the caller's
            // transaction.
            foreach (var row in _readLogRows)
            {
                var queryToExecute = string.Format(@"DELETE FROM {0} WHERE RowId=@P0", CheckTableName(_dbPars.LogsTableName));
                EDAL.ExecuteNonQuery(
                    queryToExecute,
                    new object[] { row.RowId },
                    connection,
                    transaction);
            }
        }

        /// <summary>
        /// Ids missing before the lowest read id come from the last sent id, and gaps within the
        /// read ids come from GetMissingNumbers. Example: a last sent id of 2 and rows 5, 6 and 8
        /// give 3 and 4, then 7, so the result is 3, 4, 7. An empty row list gives an empty result,
        /// even when ids after the last sent one are gone.
        /// </summary>
        public static List<long> GetMissingRows(long lastSentLogId, List<long> rows)
        {
            if (rows.Count == 0)
            {
                return new List<long>();
            }

            var minRowIdFound = rows.Min();

            var genMissingRows = new List<long>();

            for (var i = lastSentLogId + 1; i < minRowIdFound; i++)
            {
                genMissingRows.Add(i);
            }

            genMissingRows.AddRange(GetMissingNumbers(rows));

            return genMissingRows;
        }

        /// <summary>
        ///     Return the numbers missing between the lowest and the highest of the given numbers.
        /// </summary>
        /// <param name="numbers">Sequence of numbers.</param>
        /// <returns>A new list of missing numbers.</returns>
        private static IEnumerable<long> GetMissingNumbers(IEnumerable<long> numbers)
        {
            var min = numbers.Min();
            var max = numbers.Max();
            // Range(min, max - min) yields min up to max - 1; the max is present anyway, so it
            // needs no check. For 5, 6 and 8 it yields 5, 6 and 7, and Except leaves 7.
            return Range(min, max - min).Except(numbers);
        }

        private static IEnumerable<long> Range(long start, long count)
        {
            // Values are produced lazily as Except enumerates them. A count of 0, as with a single
            // id, yields nothing.
            for (long i = 0; i < count; i++)
            {
                yield return start++;
            }
        }
    }
}
