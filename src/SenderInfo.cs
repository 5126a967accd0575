/*
 * Identifies the sending installation. SenderParams fills it from the launch string, and
 * AgyoActLogConverter copies each value into the head log.
 */
namespace SolraDex.AgyoLogSender
{
    public class SenderInfo
    {
        public SenderInfo()
        {

        }

        public string ProductName { get; set; }
        public string VatCode { get; set; }
        public string TaxId { get; set; }
        public string Licence { get; set; }
        /// <summary>
        /// The three TsId codes become the head log's installation, environment and company codes.
        /// </summary>
        public string TsIdInstallationCode { get; set; }
        public string TsIdEnvironmentCode { get; set; }
        public string TsIdCompanyCode { get; set; }
        public string Owner { get; set; }
        public string Tenant { get; set; }
        public string SystemInstallation { get; set; }
        public string Hostname { get; set; }
    }
}
