/*
 * Builds table and column metadata for an entity type by reflection; EntityMetaDataCache calls it
 * once per type. SetMetaData reads the type name, the optional table attribute and each property
 * marked with Field.
 */
namespace SolraDex.AgyoLogSender.DAL
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public class EntityMetaData
    {
        public EntityMetaData()
        {
            Fields = new List<FieldMetaData>();
            TableName = null;
        }

        public string TableName { get; set; }
        public string Name { get; set; }

        public List<FieldMetaData> Fields { get; set; }

        #region Initialize

        public void SetMetaData(IEntity entity)
        {
            Name = entity.GetType().Name;

            // When the class has no table attribute, the table name falls back to the class name.
            var tableAttrs = (TableAttr[])entity.GetType().GetCustomAttributes(typeof(TableAttr), true);
            if (tableAttrs != null && tableAttrs.Length > 0)
            {
                TableName = tableAttrs[0].Table;
            }
            else
            {
                TableName = Name;
            }

            foreach (var item in entity.GetType().GetProperties())
            {
                if (!item.IsDefined(typeof(Field), true))
                {
                    continue;
                }

                // A property with more than one Field attribute makes Single throw, and a blank
                // DbFieldName falls back to the property name. Fields is appended to and never
                // cleared, so a second call on the same instance adds duplicates.
                var field = item.GetCustomAttributes(typeof(Field), false).Cast<Field>().Single();
                var dbFieldName = string.IsNullOrWhiteSpace(field.DbFieldName)
                                      ? item.Name
                                      : field.DbFieldName;

                Fields.Add(new FieldMetaData(item.Name, dbFieldName));
            }
        }

        #endregion
    }
}
