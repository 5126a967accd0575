/*
 * Declares the mapping attributes. Field marks a property as a column and takes a column name that
 * defaults to an empty string; TableAttr carries a table name.
 */
using System.Runtime.CompilerServices;
using SolraDex.AgyoLogSender.DAL;
using System;


namespace SolraDex.AgyoLogSender.DAL
{
    public class Field : Attribute
    {
        public string DbFieldName;

        public Field() : this(string.Empty)
        {
        }

        public Field(string dbFieldName)
        {
            this.DbFieldName = dbFieldName;
        }
    }

    public class TableAttr : Attribute
    {
        public string Table;

        public TableAttr(string table)
        {
            this.Table = table;
        }
    }
}
