namespace SolraDex.AgyoLogSender.DAL
{
    /// <summary>
    /// Field metadata plus key, read-only and timestamp flags. These flags are set only through the
    /// constructor.
    /// </summary>
    public class EntityFieldMetaData : FieldMetaData
    {
        #region Public Properties

        /// <summary>
        ///     Inidica che il campo è una chiave.
        /// </summary>
        public bool IsKey { get; private set; }

        /// <summary>
        ///     Indica che il campo è a sola lettura.
        /// </summary>
        public bool IsReadOnly { get; private set; }

        /// <summary>
        ///     Indica che il campo è un campo timestamp.
        /// </summary>
        public bool IsTimeStamp { get; private set; }

        /// <summary>
        ///     Indica la decodifica per una Foreign Key.
        /// </summary>
        public string InternalLink { get; set; }

        #endregion

        public EntityFieldMetaData(
            string name,
            string dbFieldName,
            bool isKey,
            bool isReadOnly,
            bool isTimeStamp)
            : base(name, dbFieldName)
        {
            IsKey = isKey;
            IsReadOnly = isReadOnly;
            IsTimeStamp = isTimeStamp;
        }
    }
}
