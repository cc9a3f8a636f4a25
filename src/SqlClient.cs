/*
 * Plain property holders that describe a database index with its columns, and a table's schema as
 * a DataTable plus per-column metadata.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Dynamic;

namespace TELVANEX.Server
{
    public class SqlIndexInfo
    {
        public string INDEX_NAME { get; set; }
        public string TYPE_DESC { get; set; }
        public bool IS_UNIQUE { get; set; }
        public string FILEGROUP_OR_PARTITION_SCHEME { get; set; }
        public string FILEGROUP_OR_PARTITION_SCHEME_NAME { get; set; }
        public bool IGNORE_DUP_KEY { get; set; }
        public bool IS_PRIMARY_KEY { get; set; }
        public bool IS_UNIQUE_CONSTRAINT { get; set; }
        public byte FILL_FACTOR { get; set; }
        public bool IS_PADDED { get; set; }
        public bool IS_DISABLED { get; set; }
        public bool ALLOW_ROW_LOCKS { get; set; }
        public bool ALLOW_PAGE_LOCKS { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add columns without first checking for null.
        /// </summary>
        public List<SqlIndexColumnInfo> Columns { get; set; } = new List<SqlIndexColumnInfo>();
    }

    public class SqlIndexColumnInfo
    {
        public string COLUMN_NAME { get; set; }
        public int INDEX_COLUMN { get; set; }
        public bool IS_DESCENDING_KEY { get; set; }
        public byte KEY_ORDINAL { get; set; }
        public bool IS_INCLUDED_COLUMN { get; set; }
    }

    public class SqlTableInfo
    {
        public DataTable DataSchema { get; set; }
        /// <summary>
        /// Starts empty and uses the default string comparer, so key lookups are case-sensitive.
        /// </summary>
        public Dictionary<string, SqlColumnInfo> DataSchemaColumns { get; set; } = new Dictionary<string, SqlColumnInfo>();
    }
}
