// Replacement of the maker's SolraDex.AgyoPrivacy library: the operation of a log row.
namespace SolraDex.AgyoPrivacy.Models
{
    public enum UserActivityOperation
    {
        Create,
        Read,
        Update,
        Delete
    }
}
