// Replacement of the maker's SolraDex.AgyoPrivacy library: the header of a user-activity log and
// its rows.
namespace SolraDex.AgyoPrivacy.Models
{
    using System.Collections.Generic;

    public class UserActivityLog
    {
        public UserActivityLog()
        {
            UserActivityLogRows = new List<UserActivityLogRow>();
        }

        public string Product { get; set; }
        public string VatCode { get; set; }
        public string TaxId { get; set; }
        public string License { get; set; }
        public string Owner { get; set; }
        public string Tenant { get; set; }
        public string SystemInstallation { get; set; }
        public string Hostname { get; set; }
        public string CompanyCode { get; set; }
        public string EnvironmentCode { get; set; }
        public string InstallationCode { get; set; }

        public List<UserActivityLogRow> UserActivityLogRows { get; set; }
    }
}
