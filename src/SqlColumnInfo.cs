/*
 * Holds a column's name and data type, and tells whether that type can be sorted on.
 */
using System;
using System.Data.SqlClient;

namespace TELVANEX.Server
{
    public class SqlColumnInfo
    {
        public string COLUMN_NAME { get; set; }
        public string DATA_TYPE { get; set; }
        public static bool IsSortableType(string dataType)
        {
            // Only image and ntext are unsortable, matched ignoring case, so "NTEXT" also gives
            // false; a null type throws.
            return !(dataType.Equals("image", StringComparison.InvariantCultureIgnoreCase) || dataType.Equals("ntext", StringComparison.InvariantCultureIgnoreCase));
        }
        public bool IsSortableType()
        {
            return IsSortableType(DATA_TYPE);
        }
    }
}
