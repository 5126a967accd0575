// Replacement of the maker's SolraDex.AgyoPrivacy library: appends time-stamped lines to
// DebugLog.txt in the program's folder.
namespace SolraDex.AgyoPrivacy.DebugLog
{
    using System;
    using System.IO;

    using SolraDex.AgyoPrivacy.Fwk;

    public class LogWriter : Singleton<LogWriter>
    {
        private readonly object _sync = new object();
        private readonly string _path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DebugLog.txt");

        /// <summary>
        /// ForceLog lines are always written, the others only in debug mode. The text is formatted
        /// only when arguments are given.
        /// </summary>
        public void Write(DebugLogMode mode, string format, params object[] args)
        {
            if (mode != DebugLogMode.ForceLog && !AgyoPrivacyParamsReader.Instance.IsDebugModeOn)
            {
                return;
            }

            Append(mode + " " + (args.Length > 0 ? string.Format(format, args) : format));
        }

        public void Write(string where, Exception ex)
        {
            Append("Exception in " + where + ": " + ex);
        }

        private void Append(string text)
        {
            lock (_sync)
            {
                File.AppendAllText(_path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + text + Environment.NewLine);
            }
        }
    }
}
