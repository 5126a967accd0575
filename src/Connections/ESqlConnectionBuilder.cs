/*
 * Builds and opens SQL Server connections from a ConnectionData holder. BuildConnection joins the
 * four values into a connection string, writes the user, server and database (not the password) to
 * the technical debug log, and returns the opened connection.
 */
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using SolraDex.AgyoPrivacy.DebugLog;
using SolraDex.AgyoLogSender.DAL;

namespace SolraDex.AgyoLogSender.Connections
{
    /// <summary>
    /// Holds the four values that GetSPConnectionString joins; every setter is private, so they are
    /// fixed once constructed.
    /// </summary>
    public class ConnectionData
    {
        public string User { get; private set; }
        public string Pwd { get; private set; }
        public string DbServer { get; private set; }
        public string DataBase { get; private set; }

        public ConnectionData(string user, string pwd, string dbServer, string dataBase)
        {
            this.User = user;
            this.Pwd = pwd;
            this.DbServer = dbServer;
            this.DataBase = dataBase;
        }
    }

    internal sealed class ESqlConnectionBuilder
    {
        /// <summary>
        /// Returns a connection that is already open, so the caller owns it and must close or
        /// dispose it; a failure in Open propagates to the caller.
        /// </summary>
        internal static SqlConnection BuildConnection(ConnectionData connData)
        {
            SqlConnection conn = new SqlConnection(GetSPConnectionString(connData));
            conn.Open();
            return conn;
        }

        /// <summary>
        /// For user u, password p, server s and database d the result is "user
        /// id=u;password=p;server=s; database=d; ".
        /// </summary>
        private static string GetSPConnectionString(ConnectionData connData)
        {
            LogWriter.Instance.Write(DebugLogMode.Technical,  "user id=" + connData.User);
            StringBuilder sb = new StringBuilder("user id=");
            sb.Append(connData.User);

            sb.Append(";");

            sb.Append("password=");
            sb.Append(connData.Pwd);

            sb.Append(";");

            LogWriter.Instance.Write(DebugLogMode.Technical, "server=" + connData.DbServer);
            sb.Append("server=");
            sb.Append(connData.DbServer);            
            
            sb.Append(";");

            LogWriter.Instance.Write(DebugLogMode.Technical, "database=" + connData.DataBase);
            sb.Append(" database=");
            sb.Append(connData.DataBase);

            sb.Append("; ");

            return sb.ToString();
        }        
    }
}
