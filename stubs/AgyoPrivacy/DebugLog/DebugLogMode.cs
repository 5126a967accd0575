// Replacement of the maker's SolraDex.AgyoPrivacy library: the kinds of debug log line.
namespace SolraDex.AgyoPrivacy.DebugLog
{
    public enum DebugLogMode
    {
        /// <summary>Always written.</summary>
        ForceLog,

        /// <summary>Written only in debug mode.</summary>
        Debug,

        /// <summary>Technical detail, written only in debug mode.</summary>
        Technical
    }
}
