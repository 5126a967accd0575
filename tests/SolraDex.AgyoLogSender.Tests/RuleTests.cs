/*
 * These tests run the sender's rules without a database: finding missing row ids, converting Log
 * rows, wording the alert and splitting the parameter string.
 */
namespace SolraDex.AgyoLogSender.Tests
{
    using System;
    using System.Collections.Generic;

    using SolraDex.AgyoLogSender.DAL;
    using SolraDex.AgyoPrivacy.Models;

    using Xunit;

    public class RuleTests
    {
        [Fact]
        public void MissingRowsAreBeforeTheLowestReadAndInsideTheReadRange()
        {
            // With 3 already sent and ids 8 and 6 read, 4 and 5 lie before the lowest read and 7
            // lies between reads; the order of the read ids doesn't matter. Reading 4 and 5 leaves
            // no gap, and reading nothing reports nothing missing.
            Assert.Equal(new List<long> { 4, 5, 7 }, LogDataLayer.GetMissingRows(3, new List<long> { 8, 6 }));
            Assert.Empty(LogDataLayer.GetMissingRows(3, new List<long> { 4, 5 }));
            Assert.Empty(LogDataLayer.GetMissingRows(3, new List<long>()));
        }

        [Fact]
        public void LogRowIsMappedWithItsActionTrimmed()
        {
            // The padded action must lose its trailing spaces to match Print, and the operation
            // 'U' must become Update.
            var log = NewLog(7, "Print     ", 'U');

            var row = Assert.Single(new AgyoActLogConverter().CreateLogRows(new List<Log> { log }));

            Assert.Equal(UserActivityAction.Print, row.Action);
            Assert.Equal(UserActivityOperation.Update, row.Operation);
            Assert.Equal("app", row.Application);
            Assert.Equal("client", row.Client);
            Assert.Equal("function", row.Function);
            Assert.Equal("user", row.LocalUser);
            Assert.Equal("message 7", row.Message);
            Assert.Equal("sdx", row.SolraDexID);
            Assert.Equal(log.TimeStamp, row.TimeStamp);
        }

        [Fact]
        public void UnknownOperationOrActionStopsTheConversion()
        {
            var converter = new AgyoActLogConverter();

            // An unknown operation 'X' and an unknown action "Logon" must each throw exactly
            // Exception, since Assert.Throws rejects subtypes.
            Assert.Throws<Exception>(() => converter.CreateLogRows(new List<Log> { NewLog(1, "Login", 'X') }));
            Assert.Throws<Exception>(() => converter.CreateLogRows(new List<Log> { NewLog(1, "Logon", 'C') }));
        }

        [Fact]
        public void WarningNamesMissingIdsAndHoldsTamperedRows()
        {
            var converter = new AgyoActLogConverter();
            var tampered = new List<Log> { NewLog(9, "Access", 'R') };

            var missingOnly = converter.CreateWarningMessage(new List<long> { 4, 5 }, new List<Log>());
            var tamperedOnly = converter.CreateWarningMessage(new List<long>(), tampered);
            // The combined text must be the missing-ids part followed directly by the tampered
            // part, with nothing between them.
            var both = converter.CreateWarningMessage(new List<long> { 4, 5 }, tampered);

            Assert.Equal("Mancano le seguenti righe di log: 4; 5.", missingOnly);
            Assert.StartsWith("Le seguenti righe di log sono state manomesse: ", tamperedOnly);
            Assert.Contains("<RowId>9</RowId>", tamperedOnly);
            Assert.Equal(missingOnly + tamperedOnly, both);
        }

        [Fact]
        public void ParamsTakeEachFieldInItsPlace()
        {
            // Seventeen fields are given, and in the sender fields inst, env and comp come right
            // after lic.
            var p = SenderParams.CreateParams("u|p|s|d|log|sem|prod|vat|tax|lic|inst|env|comp|own|ten|sys|host");

            Assert.Equal(new[] { "u", "p", "s", "d", "log", "sem" }, new[] { p.ConnData.User, p.ConnData.Pwd, p.ConnData.DbServer, p.ConnData.DataBase, p.DbParameters.LogsTableName, p.DbParameters.SemaphoreTableName });
            var s = p.Sender;
            Assert.Equal(
                new[] { "prod", "vat", "tax", "lic", "inst", "env", "comp", "own", "ten", "sys", "host" },
                new[] { s.ProductName, s.VatCode, s.TaxId, s.Licence, s.TsIdInstallationCode, s.TsIdEnvironmentCode, s.TsIdCompanyCode, s.Owner, s.Tenant, s.SystemInstallation, s.Hostname });
            // With only sixteen fields the parser is expected to index past the end of the split
            // array and throw IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => SenderParams.CreateParams("u|p|s|d|log|sem|prod|vat|tax|lic|inst|env|comp|own|ten|sys"));
        }

        private static Log NewLog(long rowId, string action, char operation)
        {
            // The message is built from rowId so that converted rows can be told apart.
            return new Log
                       {
                           RowId = rowId,
                           Action = action,
                           Operation = operation,
                           Application = "app",
                           Client = "client",
                           FunctionProgram = "function",
                           LocalUser = "user",
                           Message = "message " + rowId,
                           SolraDexId = "sdx",
                           Mode = 'L',
                           TimeStamp = new DateTime(2026, 3, 4, 5, 6, 7)
                       };
        }
    }
}
