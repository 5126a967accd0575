/*
 * Holds the three row groups built by LogDataLayer.GetLogSummary. The Has methods return false for
 * a null or empty list, so callers need no null checks of their own.
 */
namespace SolraDex.AgyoLogSender
{
    using System.Collections.Generic;

    using DAL;

    public class LogSummary
    {
        public List<long> MissingRows { get; set; }
        public List<Log> TamperedRows { get; set; }
        public List<Log> ToSendRows { get; set; }

        public bool HasTamperedRows()
        {
            return TamperedRows != null && TamperedRows.Count > 0;
        }

        public bool HasMissingRows()
        {
            return MissingRows != null && MissingRows.Count > 0;
        }

        public bool HasRowsToSend()
        {
            return ToSendRows != null && ToSendRows.Count > 0;
        }
    }
}
