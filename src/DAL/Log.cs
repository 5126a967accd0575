/*
 * Defines the Log entity that the generic readers fill. Each property marked [Field] is one mapped
 * column, RowId alone gives identity for equality and hashing, and IsTampered compares the stored
 * control value with the current checksum.
 */
using System;

namespace SolraDex.AgyoLogSender.DAL
{
    public class Log : IEntity
    {
        [Field]
        public long RowId
        {
            get;
            set;
        }
        [Field]
        public string Client
        {
            get;
            set;
        }
        [Field]
        public string SolraDexId
        {
            get;
            set;
        }
        [Field]
        public string LocalUser
        {
            get;
            set;
        }
        /// <summary>
        /// Read through Convert.ToChar, so the column must hold a single character, and NULL
        /// becomes '\0'.
        /// </summary>
        [Field]
        public char Mode
        {
            get;
            set;
        }
        [Field]
        public string Application
        {
            get;
            set;
        }
        [Field]
        public string FunctionProgram
        {
            get;
            set;
        }
        [Field]
        public string Action
        {
            get;
            set;
        }
        [Field]
        public char Operation
        {
            get;
            set;
        }
        [Field]
        public string Message
        {
            get;
            set;
        }
        /// <summary>
        /// NULL becomes DateTime.MinValue because this property is not nullable.
        /// </summary>
        [Field]
        public DateTime TimeStamp
        {
            get;
            set;
        }
        [Field]
        public string DesControl
        {
            get;
            set;
        }
        [Field]
        public string CurrentChecksum
        {
            get;
            set;
        }

        /// <summary>
        /// Two Log objects are equal when their RowId values match, whatever their other fields.
        /// GetHashCode also uses RowId, which keeps hash-based collections consistent.
        /// </summary>
        public override bool Equals(object obj)
        {
            Log sObj = obj as Log;
            return sObj != null && RowId == sObj.RowId;
        }

        public override int GetHashCode()
        {
            return RowId.GetHashCode();
        }

        /// <summary>
        /// Case-sensitive string comparison: true when the values differ, including when only one
        /// is null, and false when both are null.
        /// </summary>
        public bool IsTampered()
        {
            return this.DesControl != this.CurrentChecksum;
        }
    }
}
