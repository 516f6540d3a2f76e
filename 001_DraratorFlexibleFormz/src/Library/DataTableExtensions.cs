using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Drarator.Library
{
    public static class DataTableExtensions
    {
        /// <summary>
        /// The table as CSV (RFC 4180): rows end with CRLF, and a field holding the delimiter, a
        /// double quote or a line break is put in double quotes with its quotes doubled. Null
        /// values are empty fields; values are written with the invariant culture.
        /// </summary>
        public static string ToCsv(this DataTable table, string delimiter, bool includeHeaders)
        {
            var csv = new StringBuilder();
            if (includeHeaders)
                csv.Append(string.Join(delimiter, table.Columns.Cast<DataColumn>().Select(c => CsvField(c.ColumnName, delimiter)))).Append("\r\n");

            foreach (DataRow row in table.Rows)
                csv.Append(string.Join(delimiter, row.ItemArray.Select(v => CsvField(Convert.ToString(v, CultureInfo.InvariantCulture), delimiter)))).Append("\r\n");

            return csv.ToString();
        }

        public static string ToCSV(this DataTable table, string delimiter, bool includeHeaders)
        {
            return table.ToCsv(delimiter, includeHeaders);
        }

        private static string CsvField(string value, string delimiter)
        {
            if (value.Contains(delimiter) || value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }
    }
}
