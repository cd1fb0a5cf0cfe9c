// Part of the SQL Server stand-in (PostgreSQL back end): sp_executesql parameters → typed Npgsql parameters.
using System;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace Sunucular
{
    /// <summary>
    /// Turns a declared T-SQL parameter type such as "nvarchar(50) output" into an NpgsqlDbType and
    /// converts the value to the matching CLR type.
    /// </summary>
    internal static class PgTurEslemesi
    {
        /// <summary>A positional ($n) parameter with the PostgreSQL type matching the declared T-SQL type, so that a
        /// parameter PostgreSQL cannot infer (@x IS NULL, a bare @x in a select list, -@x) still has a type.</summary>
        public static NpgsqlParameter Parametre(SqlParametresi p)
        {
            string bildirim = (p.TurBildirimi ?? "").Trim().ToLowerInvariant();
            int ac = bildirim.IndexOf('(');
            string tur = (ac >= 0 ? bildirim.Substring(0, ac) : bildirim).Trim();
            string arg = ac >= 0 ? bildirim.Substring(ac + 1).TrimEnd(')', ' ') : null;
            if (tur.EndsWith(" output")) tur = tur.Substring(0, tur.Length - 7).Trim();
            object v = p.Deger;
            var np = new NpgsqlParameter();
            bool bos = v == null || v is DBNull;
            switch (tur)
            {
                case "int": case "integer":
                    np.NpgsqlDbType = NpgsqlDbType.Integer; if (!bos) v = Convert.ToInt32(v, CultureInfo.InvariantCulture); break;
                case "bigint":
                    np.NpgsqlDbType = NpgsqlDbType.Bigint; if (!bos) v = Convert.ToInt64(v, CultureInfo.InvariantCulture); break;
                case "smallint": case "tinyint":
                    // tinyint is sent as a PostgreSQL smallint, so values outside 0–255 are
                    // accepted here, although SQL Server rejects them.
                    np.NpgsqlDbType = NpgsqlDbType.Smallint; if (!bos) v = Convert.ToInt16(v, CultureInfo.InvariantCulture); break;
                case "bit":
                    np.NpgsqlDbType = NpgsqlDbType.Boolean; if (!bos) v = Convert.ToBoolean(v, CultureInfo.InvariantCulture); break;
                case "decimal": case "numeric": case "money": case "smallmoney":
                    np.NpgsqlDbType = NpgsqlDbType.Numeric; if (!bos) v = Convert.ToDecimal(v, CultureInfo.InvariantCulture); break;
                case "float":
                    np.NpgsqlDbType = NpgsqlDbType.Double; if (!bos) v = Convert.ToDouble(v, CultureInfo.InvariantCulture); break;
                case "real":
                    np.NpgsqlDbType = NpgsqlDbType.Real; if (!bos) v = Convert.ToSingle(v, CultureInfo.InvariantCulture); break;
                case "datetime": case "datetime2": case "smalldatetime":
                    np.NpgsqlDbType = NpgsqlDbType.Timestamp;
                    if (!bos) v = DateTime.SpecifyKind(v is DateTimeOffset o ? o.DateTime : Convert.ToDateTime(v, CultureInfo.InvariantCulture), DateTimeKind.Unspecified);
                    break;
                case "date":
                    np.NpgsqlDbType = NpgsqlDbType.Date;
                    if (!bos) v = DateTime.SpecifyKind(Convert.ToDateTime(v, CultureInfo.InvariantCulture).Date, DateTimeKind.Unspecified);
                    break;
                case "datetimeoffset":
                    np.NpgsqlDbType = NpgsqlDbType.TimestampTz;
                    // A datetimeoffset is sent as its UTC instant and its offset is dropped,
                    // unlike SQL Server, which stores the offset with the value.
                    if (!bos) v = v is DateTimeOffset d2 ? d2.UtcDateTime : DateTime.SpecifyKind(Convert.ToDateTime(v, CultureInfo.InvariantCulture), DateTimeKind.Local).ToUniversalTime();
                    break;
                case "time":
                    np.NpgsqlDbType = NpgsqlDbType.Time;
                    if (!bos) v = v is TimeSpan ts ? ts : Convert.ToDateTime(v, CultureInfo.InvariantCulture).TimeOfDay;
                    break;
                case "uniqueidentifier":
                    np.NpgsqlDbType = NpgsqlDbType.Uuid; if (!bos && !(v is Guid)) v = Guid.Parse(Convert.ToString(v, CultureInfo.InvariantCulture)); break;
                case "varbinary": case "binary": case "image": case "timestamp": case "rowversion":
                    np.NpgsqlDbType = NpgsqlDbType.Bytea; break;
                case "nvarchar": case "varchar": case "nchar": case "char": case "sysname":
                    np.NpgsqlDbType = arg == "max" ? NpgsqlDbType.Text : NpgsqlDbType.Varchar;
                    if (!bos) v = Metin(v);
                    break;
                case "text": case "ntext": case "xml": case "sql_variant":
                    np.NpgsqlDbType = NpgsqlDbType.Text; if (!bos) v = Metin(v); break;
                default:
                    if (bos) np.NpgsqlDbType = NpgsqlDbType.Text;
                    break;
            }
            np.Value = bos ? DBNull.Value : v;
            return np;
        }

        private static string Metin(object v) => v switch
        {
            string s => s,
            char[] c => new string(c),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString()
        };
    }
}
