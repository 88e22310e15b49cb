using System;
using System.Data;

namespace ZENLEVIO.SiO.Common.Database
{
    /// <summary>
    /// Reads the columns of a DataRow, giving null for a database null; the row itself may be null
    /// (no row found), and then every column reads as null.
    /// </summary>
    public class DataRowEx
    {
        private readonly DataRow row;

        public DataRowEx(DataRow row)
        {
            this.row = row;
        }

        public object this[string column]
        {
            get { return row == null || NullableConvert.IsNullValue(row[column]) ? null : row[column]; }
        }

        public bool HasColumn(string column)
        {
            return row != null && row.Table.Columns.Contains(column);
        }

        public string ToString(string column)
        {
            object value = this[column];
            return value == null ? null : value.ToString();
        }

        public long ToLong(string column)
        {
            return Convert.ToInt64(this[column]);
        }

        public bool ToBool(string column)
        {
            return NullableConvert.ToBoolean(this[column], false);
        }
    }
}
