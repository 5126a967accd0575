namespace SolraDex.AgyoLogSender.DAL
{
    /// <summary>
    /// Marks a class that EDAL can load from a result row.
    /// </summary>
    public interface IEntity
    {
    }
}
