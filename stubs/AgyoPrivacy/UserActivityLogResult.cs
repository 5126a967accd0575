// Replacement of the maker's SolraDex.AgyoPrivacy library: the answer of the user-activity
// service to one send.
namespace SolraDex.AgyoPrivacy
{
    public class UserActivityLogResult
    {
        private readonly bool _ok;

        public UserActivityLogResult(bool ok, string uuid)
        {
            _ok = ok;
            UUID = uuid;
        }

        public string UUID { get; private set; }

        public bool IsOk()
        {
            return _ok;
        }
    }
}
