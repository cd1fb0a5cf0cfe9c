// Part of the SQL Server stand-in (PostgreSQL back end): PostgreSQL errors → SQL Server error numbers and messages.
using System.Text.RegularExpressions;
using Npgsql;

namespace Sunucular
{
    internal static class PgHataEslemesi
    {
        private static string Ad(string mesaj)
        {
            var m = Regex.Match(mesaj ?? "", "\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        public static SqlHatasi Cevir(PostgresException e, CevrilmisDeyim d)
        {
            string m = e.MessageText ?? "";
            // functions in uyum.sql raise errors with HINT 'tsql:<number>'
            if (e.Hint != null && e.Hint.StartsWith("tsql:") && int.TryParse(e.Hint.Substring(5), out int no))
                return new SqlHatasi(no, m, 16);
            switch (e.SqlState)
            {
                case "42703":
                {
                    var k = Regex.Match(m, "column (?:\"?([^\" ]+)\"?\\.)?\"?([^\" ]+)\"? does not exist");
                    string ad = k.Success ? k.Groups[2].Value : Ad(m);
                    // SQL Server quotes the column name as the query wrote it. This stub always
                    // upper-cases it, and it does the same for ambiguous column names and for
                    // object names apart from a dbo prefix.
                    return new SqlHatasi(207, "Invalid column name '" + ad.ToUpperInvariant() + "'.", 16);
                }
                case "42P01":
                    return new SqlHatasi(208, "Invalid object name '" + Ad(m).ToUpperInvariant().Replace("DBO.", "dbo.") + "'.", 16);
                case "42601":
                {
                    var k = Regex.Match(m, "at or near \"([^\"]*)\"");
                    return new SqlHatasi(102, "Incorrect syntax near '" + (k.Success ? k.Groups[1].Value : "") + "'. (" + m + ")", 15);
                }
                case "42883":
                    if (m.StartsWith("operator does not exist"))
                        return new SqlHatasi(402, "The data types in the operator are incompatible: " + m, 16);
                    {
                        var k = Regex.Match(m, "function ([^\\(]+)\\(");
                        return new SqlHatasi(195, "'" + (k.Success ? k.Groups[1].Value : Ad(m)) + "' is not a recognized built-in function name. (" + m + ")", 15);
                    }
                case "42702": return new SqlHatasi(209, "Ambiguous column name '" + Ad(m).ToUpperInvariant() + "'.", 16);
                case "42803": return new SqlHatasi(8120, "Column is invalid in the select list because it is not contained in either an aggregate function or the GROUP BY clause. (" + m + ")", 16);
                case "42804": case "42846": return new SqlHatasi(206, "Operand type clash: " + m, 16);
                case "42725": return new SqlHatasi(8144, m, 16);
                case "42501": return new SqlHatasi(229, "The permission was denied. (" + m + ")", 14);
                case "55P03": return new SqlHatasi(1222, "Lock request time out period exceeded.", 16);
                case "40P01":
                case "40001":
                    // The session number in this message is always 52, whereas SQL Server reports
                    // the actual session of the victim. Serialization failures (40001) get this
                    // same deadlock error.
                    return new SqlHatasi(1205, "Transaction (Process ID 52) was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction.", 13);
                case "23505": return new SqlHatasi(2627, "Violation of PRIMARY KEY or UNIQUE KEY constraint '" + e.ConstraintName + "'. Cannot insert duplicate key. (" + e.Detail + ")", 14);
                case "23502": return new SqlHatasi(515, "Cannot insert the value NULL into column '" + (e.ColumnName ?? "").ToUpperInvariant() + "', table '" + (e.TableName ?? "").ToUpperInvariant() + "'; column does not allow nulls.", 16);
                case "23503": case "23514": return new SqlHatasi(547, "The statement conflicted with the constraint \"" + e.ConstraintName + "\".", 16);
                case "22012": return new SqlHatasi(8134, "Divide by zero error encountered.", 16);
                case "22P02":
                case "22018":
                    return new SqlHatasi(245, "Conversion failed: " + m, 16);
                case "22007": case "22008": return new SqlHatasi(241, "Conversion failed when converting date and/or time from character string. (" + m + ")", 16);
                case "22003": return new SqlHatasi(8115, "Arithmetic overflow error converting expression to data type. (" + m + ")", 16);
                case "22001": return new SqlHatasi(8152, "String or binary data would be truncated.", 16);
                case "25P02": return new SqlHatasi(3930, "The current transaction cannot be committed and cannot support operations that write to the log file. Roll back the transaction.", 16);
                case "57014": return new SqlHatasi(3617, "Query was canceled.", 16);
                case "3D000": return new SqlHatasi(4060, "Cannot open database requested by the login. (" + m + ")", 11);
                case "21000": return new SqlHatasi(512, "Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression.", 16);
            }
            if (e.SqlState.StartsWith("53")) return new SqlHatasi(701, "There is insufficient system memory or resources to run this query. (" + m + ")", 17);
            if (e.SqlState.StartsWith("08") || e.SqlState.StartsWith("57")) return new SqlHatasi(233, m, 20);
            return new SqlHatasi(50000, m + " [" + e.SqlState + "]", 16);
        }
    }
}
