/*
 * Runs one send cycle: it reads a LogSummary, sends the sendable rows as one activity log, and
 * sends an alert when rows are missing or tampered. Only after that does it finalize the database.
 * Any failed send returns early, leaving the semaphore and the stored rows as they were for a
 * later run. The LogDataLayer instance carries the read rows and the send UUID from the read step
 * to the finalize step.
 */
namespace SolraDex.AgyoLogSender
{
    using SolraDex.AgyoPrivacy.DebugLog;
    using SolraDex.AgyoPrivacy.Fwk;
    using SolraDex.AgyoPrivacy.Models;


    public class LogSender
    {
        private LogDataLayer _logDataLayer;
        private SenderInfo _senderInfo;

        public LogSender(SenderParams senderParams)
        {
            _senderInfo = senderParams.Sender;

            _logDataLayer = new LogDataLayer(senderParams.DbParameters, senderParams.ConnData);
        }

        public void Send()
        {
            LogWriter.Instance.Write(DebugLogMode.Debug, "Reading Log Summary!");

            var logSummary = _logDataLayer.GetLogSummary();

            LogWriter.Instance.Write(DebugLogMode.ForceLog, "Read Log Summary!");
            LogWriter.Instance.Write(DebugLogMode.Debug, "Rows to Send: {0}.", logSummary.ToSendRows.Count);
            LogWriter.Instance.Write(DebugLogMode.Debug, "Tampered Rows: {0}.", logSummary.TamperedRows.Count);
            LogWriter.Instance.Write(DebugLogMode.Debug, "Missing Rows: {0}.", logSummary.MissingRows.Count);

            Send(logSummary);
        }

        /// <summary>
        /// A summary built elsewhere can be passed in, but FinalizeExecution still uses the rows
        /// and ids stored by this sender's data layer. GetLogSummary must therefore have run on it
        /// first.
        /// </summary>
        public void Send(LogSummary logSummary)
        {
            var conv = new AgyoActLogConverter();

            var agyoLog = conv.CreateAgyoHeadLog(_senderInfo);

            // Tampered rows are left out of the head log; they appear only in the alert text.
            var rows = conv.CreateLogRows(logSummary.ToSendRows);
            foreach (var row in rows)
            {
                agyoLog.UserActivityLogRows.Add(row);
            }

            using (var proxy = new SolraDex.AgyoPrivacy.UserActivityLogSender())
            {
                // mando la prima parte di log
                // leggo il risultato e lo salvo in locale
                LogWriter.Instance.Write(DebugLogMode.Debug, "Sending Log To Agyo!");
                // This runs even when there are no rows to send, so the head log alone still goes
                // out.
                var result = proxy.SendUserActivityLog(agyoLog);
                if (!result.IsOk())
                {
                    LogWriter.Instance.Write(DebugLogMode.ForceLog, "Sending failed!");
                    return;
                }

                // The UUID is stored before finalizing so that the semaphore records this send's
                // UUID.
                _logDataLayer.UUID = result.UUID;

                if (logSummary.HasTamperedRows() || logSummary.HasMissingRows())
                {
                    // costruisco la stringa di alert
                    var alertMessage = conv.CreateWarningMessage(logSummary.MissingRows, logSummary.TamperedRows);

                    // mando il secondo messaggio di alert
                    LogWriter.Instance.Write(DebugLogMode.Debug, "Sending Log Alert To Agyo:" + alertMessage + "!");
                    // The alert reuses the same head log and the UUID returned by the first send.
                    if (!proxy.SendUserActivityLog_Alert(agyoLog, result.UUID, alertMessage).IsOk())
                    {
                        LogWriter.Instance.Write(DebugLogMode.ForceLog, "Sending Alert failed!");
                        return;
                    }
                }
            }

            // aggiorno il semaforo
            // aggiorno lastlogid
            // aggiorno lastsuccesfullexecution
            // cancello le riche dalle stb_log    
            LogWriter.Instance.Write(DebugLogMode.Debug, "Cleaning Logs!");
            // This is reached only when the main send and any alert have succeeded, and the proxy
            // has already been disposed.
            _logDataLayer.FinalizeExecution();
        }
    }
}
