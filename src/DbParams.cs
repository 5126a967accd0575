/*
 * Holds the names of the log table and the semaphore table that LogDataLayer reads, updates and
 * deletes from.
 */
namespace SolraDex.AgyoLogSender
{
    public class DbParams
    {
        public string LogsTableName { get; private set; }
        public string SemaphoreTableName { get; private set; }

        public DbParams(string logsTableName, string semaphoreTableName)
        {
            LogsTableName = logsTableName;
            SemaphoreTableName = semaphoreTableName;
        }
    }
}
