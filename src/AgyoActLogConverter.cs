/*
 * Turns sender details and stored log rows into the head log and row objects that LogSender sends,
 * and builds the alert text for missing or tampered rows. CreateAgyoHeadLog and CreateLogRows are
 * called first to fill one UserActivityLog. CreateWarningMessage is used afterwards, only when a
 * summary reports gaps or tampering. The converter keeps no state between calls, so one instance
 * serves a whole send.
 */
namespace SolraDex.AgyoLogSender
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml.Serialization;

    using DAL;

    using SolraDex.AgyoPrivacy.Models;

    internal class AgyoActLogConverter
    {
        /// <summary>
        /// Copies each SenderInfo value across, and the three TsId codes land in CompanyCode,
        /// EnvironmentCode and InstallationCode. No rows are added here; the caller adds them to
        /// UserActivityLogRows.
        /// </summary>
        internal UserActivityLog CreateAgyoHeadLog(SenderInfo si)
        {
            // installlazione 
            // VatCode + codice Fiscale + Licenza + Ambiente
            return new UserActivityLog
                       {
                           Product = si.ProductName,
                           VatCode = si.VatCode,
                           TaxId = si.TaxId,
                           License = si.Licence,
                           Owner = si.Owner,
                           Tenant = si.Tenant,
                           SystemInstallation = si.SystemInstallation,
                           Hostname = si.Hostname,

                           CompanyCode = si.TsIdCompanyCode,
                           EnvironmentCode = si.TsIdEnvironmentCode,
                           InstallationCode = si.TsIdInstallationCode
                       };
        }

        internal List<UserActivityLogRow> CreateLogRows(List<Log> logs)
        {
            // Rows are mapped one by one in input order. A single unknown action or operation
            // throws, and then no list is returned.
            return logs.Select(x => MapLog(x)).ToList();
        }

        private UserActivityLogRow MapLog(Log log)
        {
            return new UserActivityLogRow
                       {
                           Action = ConvertAction(log.Action),
                           Application = log.Application,
                           Client = log.Client,
                           Function = log.FunctionProgram,
                           LocalUser = log.LocalUser,
                           Message = log.Message,
                           Operation = ConvertOperation(log.Operation),
                           SolraDexID = log.SolraDexId,
                           TimeStamp = log.TimeStamp
                       };
        }

        private UserActivityOperation ConvertOperation(char operation)
        {
            // Only the upper-case letters C, R, U and D are accepted, so 'c' or a blank char
            // reaches the default branch and throws.
            switch (operation)
            {
                case 'C':
                    return UserActivityOperation.Create;
                case 'R':
                    return UserActivityOperation.Read;
                case 'U':
                    return UserActivityOperation.Update;
                case 'D':
                    return UserActivityOperation.Delete;
                default:
                    throw new Exception("Operation non prevista!");
            }
        }

        private UserActivityAction ConvertAction(string action)
        {
            UserActivityAction outAction;
            // Surrounding spaces are trimmed before parsing, so a padded member name still
            // matches. The parse is case-sensitive, and Enum.TryParse also accepts numeric
            // strings. A null action fails at Trim before any parse.
            if (Enum.TryParse(action.Trim(), out outAction))
                return outAction;

            throw new Exception(string.Format("Operation {0} non prevista!", action));
        }

        internal string CreateWarningMessage(
            List<long> missingRows,
            List<Log> tamperedRows)
        {
            var alertMessage = new StringBuilder();
            // Each section is added only when its list is non-empty, so with both lists empty the
            // result is an empty string. The two sentences follow each other with no space between
            // them.
            if (missingRows.Count > 0)
            {
                // Missing ids are joined with "; ", so ids 3, 4 and 7 read as "3; 4; 7".
                alertMessage.AppendFormat(
                    "Mancano le seguenti righe di log: {0}.",
                    string.Join("; ", missingRows));
            }

            if (tamperedRows.Count > 0)
            {
                alertMessage.AppendFormat(
                    "Le seguenti righe di log sono state manomesse: {0}.",
                    Serialize(tamperedRows));
            }

            return alertMessage.ToString();
        }

        private string Serialize(List<Log> tamperedRows)
        {
            using (var stringWriter = new System.IO.StringWriter())
            {
                // The whole list of tampered rows is written into the message as one XML document.
                var sf = new XmlSerializer(typeof(List<Log>));
                sf.Serialize(stringWriter, tamperedRows);
                return stringWriter.ToString();
            }
        }
    }
}
