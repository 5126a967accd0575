namespace SolraDex.AgyoLogSender.DAL
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    ///     Cache locale dei metadati delle entity.
    /// </summary>
    public static class EntityMetaDataCache
    {
        private static void Add(string name, EntityMetaData md)
        {
            if (innerCache == null)
            {
                innerCache = new Dictionary<string, EntityMetaData>();
            }

            innerCache.Add(name, md);
        }


        private static bool IsCached(string name)
        {
            if (innerCache == null)
            {
                return false;
            }

            return innerCache.ContainsKey(name);
        }

        public static EntityMetaData GetDTOMetaData(Type t)
        {
            // The type needs a public parameterless constructor and must implement IEntity, or
            // this throws.
            return GetDTOMetaData((IEntity)Activator.CreateInstance(t));
        }

        public static EntityMetaData GetDTOMetaData(IEntity dto)
        {
            // The lock makes lookup and insert one step, so two threads cannot both add the same
            // name and trigger a duplicate-key exception.
            lock (sync)
            {
                // The key is the full type name, so two entity types with the same name in
                // different namespaces keep their own entries.
                string typeName = dto.GetType().FullName;

                if (IsCached(typeName))
                {
                    return innerCache[typeName];
                }

                var md = new EntityMetaData();
                md.SetMetaData(dto);
                Add(typeName, md);
                return md;
            }
        }

        public static void Reset()
        {
            // Sets the cache to null under the lock, so no lookup sees it vanish midway; the next
            // lookup rebuilds it.
            lock (sync)
            {
                innerCache = null;
            }
        }

        #region Private Fields

        private static Dictionary<string, EntityMetaData> innerCache = null;
        private static object sync = new object();

        #endregion
    }
}
