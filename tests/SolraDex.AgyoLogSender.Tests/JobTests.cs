/*
 * Each test builds its own database from Schema.sql, inserts rows into STB_LOG and seals them with
 * a checksum. It then runs LogSender.Send the way the program's start runs it. Finally it checks
 * the semaphore row, the log rows that remain, and the files the sender writes into
 * UserActivityLogs. The cases are a clean send, gaps and altered rows, a store that fails, an
 * empty semaphore table, a semaphore table that can't be read, and a refused table name.
 */
namespace SolraDex.AgyoLogSender.Tests
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;

    using SolraDex.AgyoLogSender.Connections;
    using SolraDex.AgyoLogSender.DAL;
    using SolraDex.AgyoPrivacy.Models;

    using Xunit;

    /// <summary>
    /// Each job runs as the program's start runs it, on a database of its own in the SQL Server
    /// stand-in.
    /// </summary>
    public class JobTests : IClassFixture<SqlServerFixture>
    {
        /// <summary>
        /// Writes into DesControl, as text, the BINARY_CHECKSUM of the listed columns for every
        /// row. The tests run it after their inserts, so a column changed afterwards leaves the row
        /// out of step with its stored value, and that row is the one the tamper test expects in
        /// the alert.
        /// </summary>
        private const string Seal = @"UPDATE STB_LOG SET DesControl = CONVERT(varchar(40), BINARY_CHECKSUM(
                                        SolraDexId,LocalUser, Client, TimeStamp, Mode,
                                        Application , FunctionProgram, 
                                        Action, Operation, Message ))";

        /// <summary>
        /// Every test shares this folder, so a test finds its own files through the UUID that the
        /// sender leaves in the semaphore row.
        /// </summary>
        private static readonly string Stored = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserActivityLogs");
        private readonly string _params;

        public JobTests(SqlServerFixture server)
        {
            // The fields are split on '|' in this order: user, password, server with the fixture's
            // port after a comma, database, log table, semaphore table, then the eleven sender
            // fields. A new Guid in the database name keeps each test's data apart, since xUnit
            // builds a new instance per test.
            _params = string.Format(
                "sa|secret|127.0.0.1,{0}|job{1:N}|STB_LOG|STB_LOG_SEM|prod|vat|tax|lic|inst|env|comp|own|ten|sys|host",
                server.Port,
                Guid.NewGuid());
            // The tests rely on this leaving one semaphore row with LastSentLogId 0 and no
            // LastUUID, as RefusedSendKeepsRowsAndSemaphore checks after a send that changed
            // nothing.
            Execute(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql")));
        }

        /// <summary>
        /// Rows 1 to 3 follow LastSentLogId 0 with no gap and none is altered, so no alert file is
        /// expected.
        /// </summary>
        [Fact]
        public void SendStoresTheRowsAndEmptiesTheLog()
        {
            Insert(1, "Login", "in");
            Insert(2, "Print", "printed");
            Insert(3, "Logout", "out");
            Execute(Seal);
            // Taken one second early so that a time stored by the database with less precision
            // still falls inside the range.
            var before = DateTime.Now.AddSeconds(-1);

            new LogSender(SenderParams.CreateParams(_params)).Send();

            var sem = Read("SELECT * FROM STB_LOG_SEM").Rows[0];
            // The literal is a decimal because Assert.Equal compares it with the boxed column
            // value, which must be a decimal too for 3m to match.
            Assert.Equal(3m, sem["LastSentLogId"]);
            Assert.InRange((DateTime)sem["LastSuccesfullyExecution"], before, DateTime.Now.AddSeconds(1));
            var uuid = (string)sem["LastUUID"];
            var log = StoredLog(uuid);
            // The expected order follows the parameter string, so InstallationCode comes fifth,
            // after License.
            Assert.Equal(
                new[] { "prod", "vat", "tax", "lic", "inst", "env", "comp", "own", "ten", "sys", "host" },
                new[] { log.Product, log.VatCode, log.TaxId, log.License, log.InstallationCode, log.EnvironmentCode, log.CompanyCode, log.Owner, log.Tenant, log.SystemInstallation, log.Hostname });
            Assert.Equal(new[] { "in", "printed", "out" }, log.UserActivityLogRows.Select(r => r.Message));
            Assert.Equal(new[] { UserActivityAction.Login, UserActivityAction.Print, UserActivityAction.Logout }, log.UserActivityLogRows.Select(r => r.Action).ToArray());
            Assert.All(log.UserActivityLogRows, r => Assert.Equal(new DateTime(2026, 5, 6, 7, 8, 9), r.TimeStamp));
            Assert.False(File.Exists(Path.Combine(Stored, uuid + ".alert.txt")));
            Assert.Equal(0, Read("SELECT * FROM STB_LOG").Rows.Count);
        }

        [Fact]
        public void MissingAndTamperedRowsGoIntoTheAlert()
        {
            // With LastSentLogId at 1 the rows from 2 on are expected. Rows 3, 4 and 6 are
            // present, so 2 (below the lowest read) and 5 (a gap) are missing.
            Execute("UPDATE STB_LOG_SEM SET LastSentLogId = 1");
            Insert(3, "Access", "three");
            Insert(4, "Export", "four");
            Insert(6, "Access", "six");
            Execute(Seal);
            // The change comes after sealing, so row 4 no longer matches its checksum.
            Execute("UPDATE STB_LOG SET Message = 'changed' WHERE RowId = 4");

            new LogSender(SenderParams.CreateParams(_params)).Send();

            var sem = Read("SELECT * FROM STB_LOG_SEM").Rows[0];
            // The semaphore moves to 6, the highest row read, even though row 4 is held back as
            // tampered.
            Assert.Equal(6m, sem["LastSentLogId"]);
            var uuid = (string)sem["LastUUID"];
            // Only the untouched rows 3 and 6 are sent, and row 4 shows up as XML in the alert.
            Assert.Equal(new[] { "three", "six" }, StoredLog(uuid).UserActivityLogRows.Select(r => r.Message));
            var alert = File.ReadAllText(Path.Combine(Stored, uuid + ".alert.txt"));
            Assert.Contains("Mancano le seguenti righe di log: 2; 5.", alert);
            Assert.Contains("<RowId>4</RowId>", alert);
            Assert.Contains("<Message>changed</Message>", alert);
            // Every row is deleted, the tampered one included.
            Assert.Equal(0, Read("SELECT * FROM STB_LOG").Rows.Count);
        }

        [Fact]
        public void RefusedSendKeepsRowsAndSemaphore()
        {
            Insert(1, "Login", "in");
            Execute(Seal);
            // A folder that already exists is moved aside and restored afterwards, so files stored
            // by other tests survive.
            var aside = Stored + ".aside";
            if (Directory.Exists(Stored))
            {
                Directory.Move(Stored, aside);
            }

            // A file with the folder's name makes Directory.CreateDirectory fail with IOException,
            // which the sender stub turns into a result whose IsOk is false.
            File.WriteAllText(Stored, "the service can't store here");
            try
            {
                new LogSender(SenderParams.CreateParams(_params)).Send();
            }
            finally
            {
                // This runs in finally so that the blocking file is removed and the folder is
                // restored even if Send throws.
                File.Delete(Stored);
                if (Directory.Exists(aside))
                {
                    Directory.Move(aside, Stored);
                }
            }

            Assert.Equal(1, Read("SELECT * FROM STB_LOG").Rows.Count);
            var sem = Read("SELECT * FROM STB_LOG_SEM").Rows[0];
            // After a refused send nothing is deleted and the semaphore keeps its starting values.
            Assert.Equal(0m, sem["LastSentLogId"]);
            Assert.Equal(DBNull.Value, sem["LastUUID"]);
        }

        [Fact]
        public void EmptySemaphoreKeepsTheRows()
        {
            Insert(1, "Login", "in");
            Execute(Seal);
            // With no semaphore row, the test expects Send to delete nothing and not to add a row.
            Execute("DELETE FROM STB_LOG_SEM");

            new LogSender(SenderParams.CreateParams(_params)).Send();

            Assert.Equal(1, Read("SELECT * FROM STB_LOG").Rows.Count);
            Assert.Equal(0, Read("SELECT * FROM STB_LOG_SEM").Rows.Count);
        }

        [Fact]
        public void FailedSemaphoreReadSendsNothing()
        {
            Insert(1, "Login", "in");
            Execute(Seal);
            // Naming a semaphore table that doesn't exist makes the read fail. Send is expected to
            // let the SqlException out before any row is deleted.
            var badParams = _params.Replace("|STB_LOG_SEM|", "|STB_LOG_SEMAPHORE|");

            Assert.Throws<SqlException>(() => new LogSender(SenderParams.CreateParams(badParams)).Send());
            Assert.Equal(1, Read("SELECT * FROM STB_LOG").Rows.Count);
        }

        [Fact]
        public void TableNameOutsideThePatternIsRefused()
        {
            Insert(1, "Login", "in");
            // SQL text is appended to the table name. Send is expected to throw ArgumentException
            // and leave the row in place.
            var badParams = _params.Replace("|STB_LOG|", "|STB_LOG WHERE 1=0|");

            Assert.Throws<ArgumentException>(() => new LogSender(SenderParams.CreateParams(badParams)).Send());
            Assert.Equal(1, Read("SELECT * FROM STB_LOG").Rows.Count);
        }

        private static UserActivityLog StoredLog(string uuid)
        {
            // Reads back the <uuid>.xml that the sender stub writes with an XmlSerializer of the
            // same type.
            using (var reader = File.OpenText(Path.Combine(Stored, uuid + ".xml")))
            {
                return (UserActivityLog)new XmlSerializer(typeof(UserActivityLog)).Deserialize(reader);
            }
        }

        private void Insert(long rowId, string action, string message)
        {
            // Each row gets the same fixed values except RowId, Action and Message. The arguments
            // must stay in the order @P0 to @P10.
            Execute(
                @"INSERT INTO STB_LOG (RowId, Client, SolraDexId, LocalUser, Mode, Application, FunctionProgram, Action, Operation, Message, TimeStamp)
                  VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6, @P7, @P8, @P9, @P10)",
                rowId, "client", "sdx", "user", "L", "app", "function", action, "C", message, new DateTime(2026, 5, 6, 7, 8, 9));
        }

        private void Execute(string sql, params object[] pars)
        {
            // A new connection is opened for each statement, built from the same parameter string
            // the sender gets.
            using (var cn = ESqlConnectionBuilder.BuildConnection(SenderParams.CreateParams(_params).ConnData))
            {
                EDAL.ExecuteNonQuery(sql, pars, cn, null);
            }
        }

        private DataTable Read(string sql)
        {
            using (var cn = ESqlConnectionBuilder.BuildConnection(SenderParams.CreateParams(_params).ConnData))
            {
                return EDAL.ReadDataTable(sql, null, cn);
            }
        }
    }
}
