// Replacement of the maker's SolraDex.AgyoPrivacy library: the action names that log rows carry.
namespace SolraDex.AgyoPrivacy.Models
{
    public enum UserActivityAction
    {
        Login,
        Logout,
        Access,
        Print,
        Export
    }
}
