/*
 * Renders a SqlCommand as one script that runs on its own. Each parameter becomes a DECLARE, typed
 * by SqlTypeName and set by SqlLiteral. The unchanged command text follows, so its @names resolve
 * to those variables.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Drarator.Library
{
    public static class SqlCommandExtensions
    {
        /// <summary>
        /// The command as SQL text that runs on its own: one DECLARE per parameter holding its
        /// value, then the command text, e.g.
        /// DECLARE @Id int = 5; ... SELECT Name FROM Name WHERE ID = @Id
        /// </summary>
        public static string CommandAsSql(this SqlCommand command)
        {
            var sql = new StringBuilder();
            foreach (SqlParameter parameter in command.Parameters)
            {
                // A name given without "@" gets one, so "Id" and "@Id" both declare @Id.
                var name = parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName;
                sql.AppendLine("DECLARE " + name + " " + SqlTypeName(parameter) + " = " + SqlLiteral(parameter.Value) + ";");
            }

            return sql.Append(command.CommandText).ToString();
        }

        private static string SqlTypeName(SqlParameter parameter)
        {
            switch (parameter.SqlDbType)
            {
                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.VarChar:
                case SqlDbType.NVarChar:
                case SqlDbType.Binary:
                case SqlDbType.VarBinary:
                    // A Size of 0 or less, or above 4000, falls back to max: VarChar with Size 50
                    // gives varchar(50), and Size -1 gives varchar(max).
                    return parameter.SqlDbType.ToString().ToLowerInvariant() + "(" + (parameter.Size > 0 && parameter.Size <= 4000 ? parameter.Size.ToString(CultureInfo.InvariantCulture) : "max") + ")";
                case SqlDbType.Decimal:
                    // Precision and scale come from the value, not from the parameter: 12.50m
                    // gives decimal(4, 2).
                    var value = parameter.Value is decimal ? new SqlDecimal((decimal)parameter.Value) : new SqlDecimal(0m);
                    return "decimal(" + value.Precision + ", " + value.Scale + ")";
                case SqlDbType.Variant:
                    return "sql_variant";
                default:
                    return parameter.SqlDbType.ToString().ToLowerInvariant();
            }
        }

        private static string SqlLiteral(object value)
        {
            if (value == null || value == DBNull.Value) return "NULL";
            if (value is bool) return (bool)value ? "1" : "0";
            // Written as ISO 8601 with milliseconds, so ticks finer than a millisecond are
            // dropped.
            if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            if (value is DateTimeOffset) return "'" + ((DateTimeOffset)value).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture) + "'";
            // Uppercase hex: bytes 0x0A, 0xFF give 0x0AFF.
            if (value is byte[]) return "0x" + string.Concat(((byte[])value).Select(b => b.ToString("X2")));
            if (value is Guid || value is TimeSpan) return "'" + value + "'";
            // Quotes are doubled: O'Neil gives N'O''Neil'.
            if (value is string || value is char) return "N'" + value.ToString().Replace("'", "''") + "'";
            // Invariant culture keeps 1.5 as "1.5" whatever the server's locale.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
