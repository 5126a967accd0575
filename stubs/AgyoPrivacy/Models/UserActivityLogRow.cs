// Replacement of the maker's SolraDex.AgyoPrivacy library: one row of a user-activity log.
namespace SolraDex.AgyoPrivacy.Models
{
    using System;

    public class UserActivityLogRow
    {
        public UserActivityAction Action { get; set; }
        public string Application { get; set; }
        public string Client { get; set; }
        public string Function { get; set; }
        public string LocalUser { get; set; }
        public string Message { get; set; }
        public UserActivityOperation Operation { get; set; }
        public string SolraDexID { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}
