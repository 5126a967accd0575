namespace SolraDex.AgyoLogSender.DAL
{
    /// <summary>
    /// Pairs a property name with the database column name it maps to.
    /// </summary>
    public class FieldMetaData
    {
        public string Name { get; private set; }

        /// <summary>
        ///     Nome da attribuire alla colonna del DB.
        /// </summary>
        public string DbFieldName { get; set; }

        #region Clone

        public FieldMetaData(string name, string dbFieldName)
        {
            Name = name;
            DbFieldName = dbFieldName;
        }

        /// <summary>
        ///     Create a clone of the metadata
        /// </summary>
        public FieldMetaData Clone()
        {
            // A shallow copy of the two names. Any extra flags of a subclass are not copied.
            return new FieldMetaData(Name, DbFieldName);
        }

        #endregion
    }
}
