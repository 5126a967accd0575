/*
 * Static ADO.NET helpers that run SQL text on a caller-supplied connection and optional
 * transaction. Each command binds its arguments by position as @P0, @P1 and so on, so the SQL must
 * use these names in array order. Results come back as a DataTable, a scalar, a one-column list or
 * IEntity objects: ReadEntities builds a SELECT from the entity metadata, ReadEntityRows runs it,
 * and SetEntityValues copies each column into the matching property by reflection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Data;
using System.Linq;
using System.Reflection;

namespace SolraDex.AgyoLogSender.DAL
{
    public class EDAL
    {
        public static DataTable ReadDataTable(string sql, object[] pars, SqlConnection connection)
        {
            return ReadDataTable(sql, pars, connection, null);
        }

        /// <summary>
        /// Fills a new DataTable through SqlDataAdapter, which opens the connection itself if it is
        /// closed and closes it again afterwards. A null pars array adds no parameters.
        /// </summary>
        public static DataTable ReadDataTable(string sql, object[] pars, SqlConnection connection, SqlTransaction transaction)
        {
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = connection;
            cmd.Transaction = transaction;

            if (pars != null)
            {
                int i = 0;
                foreach (var par in pars)
                {                   
                    cmd.Parameters.Add(CreateGenericParam(i, par));
                    ++i;
                }
            }

            cmd.CommandText = sql;

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataTable dt = new DataTable();
            da.Fill(dt);

            return dt;
        }

        /// <summary>
        /// Returns the row count reported by the server. The command is disposed in finally whether
        /// or not execution throws, and exceptions reach the caller.
        /// </summary>
        public static int ExecuteNonQuery(string sqlStatement, object[] pars, SqlConnection connection, SqlTransaction transaction)
        {
            SqlCommand cmd = new SqlCommand();

            cmd.Transaction = transaction;
            cmd.Connection = connection;

            if (pars != null)
            {
                int i = 0;
                foreach (var par in pars)
                {
                    cmd.Parameters.Add(CreateGenericParam(i, par));
                    ++i;
                }
            }
            cmd.CommandText = sqlStatement;

            int rowsAffected;
            try
            {
                rowsAffected = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                cmd.Dispose();
            }

            return rowsAffected;
        }

        public static T ExecuteScalar<T>(string sqlStatement, Object[] pars = null, T defaultValue = default(T), SqlConnection connection = null)
        {
            return ExecuteScalar<T>(sqlStatement, pars, defaultValue, connection, null);
        }

        /// <summary>
        /// Returns defaultValue in three cases: the query yields no rows (null), the value is NULL
        /// (DBNull), or the result cannot be cast to T. The cast unboxes, so the type must match
        /// exactly. For example, an int column read with T = long throws InvalidCastException
        /// inside the try and yields defaultValue, not the number.
        /// </summary>
        public static T ExecuteScalar<T>(string sqlStatement, Object[] pars, T defaultValue, SqlConnection connection, SqlTransaction transaction)
        {
            object result = ExecuteScalar(sqlStatement, pars, connection, transaction);

            if (result == null || result.Equals(DBNull.Value))
            {
                return defaultValue;
            }

            try
            {
                return (T)result;
            }
            catch
            {
                return defaultValue;
            }
        }
 
        /// <summary>
        /// Returns the first column of the first row, or null when there are no rows; the command
        /// is disposed in finally.
        /// </summary>
        private static object ExecuteScalar(string sql, Object[] pars, SqlConnection connection, SqlTransaction transaction)
        {
            SqlCommand cmd = new SqlCommand();

            cmd.Transaction = transaction;
            cmd.Connection = connection;

            if (pars != null)
            {
                int i = 0;
                foreach (var par in pars)
                {
                    cmd.Parameters.Add(CreateGenericParam(i, par));
                    ++i;
                }
            }
            cmd.CommandText = sql;

            object result = null;
            try
            {
                result = cmd.ExecuteScalar();
            }
            finally
            {
                cmd.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Throws unless the result has exactly one column, then casts each row's value to T. A
        /// single value that does not cast, such as DBNull for a value-type T, fails the whole
        /// call.
        /// </summary>
        public static List<T> ExecuteScalarList<T>(String sqlStatement, Object[] pars, SqlConnection connection, SqlTransaction transaction)
        {
            List<T> list = new List<T>();
            DataTable dt = ReadDataTable(sqlStatement, pars, connection, transaction);

            if (dt.Columns.Count != 1)
            {
                throw new Exception("Le colonne ritornate dal comando SQL sono troppe. Deve esserci una sola.");
            }

            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    list.Add((T)dr[0]);
                }
                catch
                {
                    throw new Exception("Conversione di tipo errata nella lista di valori ritornata dal comando SQL.");
                }
            }

            return list;
        }

        public static List<TRow> ReadEntityRows<TRow>(string select, object[] pars = null, SqlConnection connection = null) where TRow : IEntity, new()
        {
            return ReadEntityRows<TRow>(select, pars, connection, null);
        }


        /// <summary>
        /// Looks up TRow's metadata once and passes it down, so every row is mapped with the same
        /// field list.
        /// </summary>
        public static List<TRow> ReadEntityRows<TRow>(string select, object[] pars, SqlConnection connection, SqlTransaction transaction) where TRow : IEntity, new()
        {
            EntityMetaData entityMD = EntityMetaDataCache.GetDTOMetaData(typeof(TRow));

            return ReadEntityRows<TRow>(select, pars, entityMD, connection, transaction);
        }

        /// <summary>
        /// The SELECT must return a column for every mapped field, named by its DbFieldName,
        /// because SetEntityValues reads rows by those names.
        /// </summary>
        private static List<TRow> ReadEntityRows<TRow>(string select, object[] pars, EntityMetaData dtoMD, SqlConnection connection, SqlTransaction transaction) where TRow : IEntity, new()
        {
            List<TRow> entities = new List<TRow>();
           
            DataTable dt = ReadDataTable(select, pars, connection, transaction);
            foreach (DataRow dr in dt.Rows)
            {
                entities.Add(CreateEntityFromDRow<TRow>(dtoMD, dr));
            }            

            return entities;            
        }

        /// <summary>
        /// Returns default(TRow) when nothing matches, which is null for a class such as Log.
        /// Returns the entity when exactly one row matches, and throws when more than one does.
        /// </summary>
        public static TRow ReadEntity<TRow>(string where, object[] pars, SqlConnection connection, SqlTransaction transaction) where TRow : IEntity, new()
        {
            List<TRow> lst = ReadEntities<TRow>(null, where, pars, connection, transaction);

            if (lst.Count == 0)
            {
                return default(TRow);
            }
            else if (lst.Count == 1)
            {
                return lst[0];
            }

            throw new Exception(string.Format("There are more than one entities with this key. There are {0} occurencies.", lst.Count));
        }

        public static List<TRow> ReadEntities<TRow>(string where, object[] pars, SqlConnection connection, SqlTransaction transaction) where TRow : IEntity, new()
        {
            return ReadEntities<TRow>(null, where, pars, connection, transaction);
        }

        public static List<TRow> ReadEntities<TRow>(string join, string where, object[] pars, SqlConnection connection, SqlTransaction transaction) where TRow : IEntity, new()
        {
            EntityMetaData dtoMD = EntityMetaDataCache.GetDTOMetaData(typeof(TRow));

            StringBuilder select = new StringBuilder("SELECT ");
            select.Append(BuildSelectList(dtoMD));
            select.Append(" FROM ");
            select.Append(dtoMD.TableName);            
            select.Append(" ");
            select.Append(join);
            if (!string.IsNullOrEmpty(where))
            {
                select.Append(" WHERE ");
                select.Append(where);
            }

            return ReadEntityRows<TRow>(select.ToString(), pars, dtoMD, connection, transaction);
        }        

        public static string BuildSelectList<TRow>() where TRow : IEntity, new()
        {
            return BuildSelectList(EntityMetaDataCache.GetDTOMetaData(typeof(TRow)));
        }

        private static string BuildSelectList(EntityMetaData dtoMD)
        {
            // Qualifies each column with the table name so that same-named columns in joined
            // tables do not clash. The order follows dtoMD.Fields.
            string[] selectFields = (from f in dtoMD.Fields
                             select dtoMD.TableName + "." + f.DbFieldName).ToArray();

            return string.Join(", ", selectFields);
        }

        /// <summary>
        /// A null argument becomes DBNull.Value, so it is sent as SQL NULL; SqlParameter infers the
        /// parameter type from the value.
        /// </summary>
        private static SqlParameter CreateGenericParam(int index, object par)
        {
            object value = par == null ? DBNull.Value : par;
            return new SqlParameter("@P" + index, value);
        }        

        public static T CreateEntityFromDRow<T>(EntityMetaData dtoMD, DataRow dr) where T : IEntity, new()
        {
            T entity = new T();
            SetEntityValues(dtoMD.Fields, dr, entity);
            return entity;
        }

        /// <summary>
        /// Each field is matched to a property by its Name and to a column by its DbFieldName.
        /// </summary>
        private static void SetEntityValues(List<FieldMetaData> entityFields, DataRow dr, object dest)
        {
            
            foreach (FieldMetaData dtoField in entityFields)
            {
                PropertyInfo dtoProp = dest.GetType().GetProperty(dtoField.Name);
                // DBNull becomes null before conversion, so the Convert calls below turn a NULL
                // column into the type's default: '\0' for char, false for bool, DateTime.MinValue
                // for DateTime and 0 for int and long.
                object dbValue = (dr[dtoField.DbFieldName] == DBNull.Value) ? null : dr[dtoField.DbFieldName];

                object convertedValue = null;

                // Convert.ToChar accepts a string only when it is exactly one character long, so a
                // char property expects a one-character column.
                if (dtoProp.PropertyType == typeof(char))
                {
                    convertedValue = Convert.ToChar(dbValue);
                }
                else if (dtoProp.PropertyType == typeof(bool))
                {
                    convertedValue = Convert.ToBoolean(dbValue);
                }
                else if (dtoProp.PropertyType == typeof(DateTime?))
                {
                    // Only the nullable DateTime branch keeps NULL as null.
                    if (dbValue == null)
                    {
                        convertedValue = null;
                    }
                    else
                    {
                        convertedValue = Convert.ToDateTime(dbValue);
                    }
                }
                else if (dtoProp.PropertyType == typeof(DateTime))
                {
                    convertedValue = Convert.ToDateTime(dbValue);
                }
                else if (dtoProp.PropertyType == typeof(int))
                {
                    convertedValue = Convert.ToInt32(dbValue);
                }
                else if (dtoProp.PropertyType == typeof(long))
                {
                    convertedValue = Convert.ToInt64(dbValue);
                }
                else
                {
                    // Any other property type, such as string, receives the raw column value or
                    // null, so the column type must already be assignable to the property.
                    convertedValue = dbValue;
                }

                dtoProp.SetValue(dest, convertedValue, null);
            }
        }
    }
}
