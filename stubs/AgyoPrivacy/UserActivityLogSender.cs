// Stand-in of the client of the remote user-activity service, which can't be had: it stores what
// it is sent in the folder UserActivityLogs in the program's folder, each log as <UUID>.xml and
// its alert as <UUID>.alert.txt.
namespace SolraDex.AgyoPrivacy
{
    using System;
    using System.IO;
    using System.Xml.Serialization;

    using SolraDex.AgyoPrivacy.Models;

    public class UserActivityLogSender : IDisposable
    {
        private readonly string _folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserActivityLogs");

        /// <summary>
        /// Stores the log under a new UUID, which the result carries.
        /// </summary>
        public UserActivityLogResult SendUserActivityLog(UserActivityLog log)
        {
            var uuid = Guid.NewGuid().ToString();
            return Store(uuid, ".xml", writer => new XmlSerializer(typeof(UserActivityLog)).Serialize(writer, log));
        }

        /// <summary>
        /// Stores the alert message under the UUID of the log that it belongs to.
        /// </summary>
        public UserActivityLogResult SendUserActivityLog_Alert(UserActivityLog log, string uuid, string message)
        {
            return Store(uuid, ".alert.txt", writer => writer.Write(message));
        }

        private UserActivityLogResult Store(string uuid, string extension, Action<TextWriter> write)
        {
            try
            {
                Directory.CreateDirectory(_folder);
                using (var writer = new StreamWriter(Path.Combine(_folder, uuid + extension)))
                {
                    write(writer);
                }

                return new UserActivityLogResult(true, uuid);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return new UserActivityLogResult(false, null);
            }
        }

        public void Dispose()
        {
        }
    }
}
