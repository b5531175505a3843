// Part of the SQL Server stand-in (see PostgresClient.cs): turns the T-SQL that EF's SQL Server
// provider writes for queries, changes and migrations into PostgreSQL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public static class TSqlTranslator
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Multiline;

        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "uniqueidentifier", "uuid" }, { "datetime", "timestamp" }, { "datetime2", "timestamp" }, { "datetimeoffset", "timestamptz" },
            { "date", "date" }, { "time", "time" }, { "bit", "boolean" }, { "tinyint", "smallint" }, { "smallint", "smallint" },
            { "int", "integer" }, { "bigint", "bigint" }, { "float", "double precision" }, { "real", "real" }, { "decimal", "numeric" },
            { "nvarchar", "varchar" }, { "varchar", "varchar" }, { "nchar", "char" }, { "char", "char" }, { "varbinary", "bytea" }
        };

        private static readonly string TypeNames = string.Join("|", Types.Keys.OrderByDescending(k => k.Length));

        public static string QuoteName(string name) => "[" + name.Replace("]", "]]") + "]";

        public static string Translate(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql;

            // The default-constraint look-up that precedes DROP COLUMN and ALTER COLUMN.
            if (sql.StartsWith("DECLARE @var", StringComparison.OrdinalIgnoreCase))
            {
                sql = sql.Substring(sql.LastIndexOf("ALTER TABLE", StringComparison.OrdinalIgnoreCase));
            }
            // Guards of DROP INDEX and DROP CONSTRAINT.
            sql = Regex.Replace(sql, @"^IF (object_id\(|EXISTS \(SELECT name FROM sys\.indexes).*\r?\n\s*", "", Options);
            sql = Regex.Replace(sql, @"\bDROP (INDEX|CONSTRAINT) (?!IF EXISTS)", "DROP $1 IF EXISTS ", Options);
            sql = Regex.Replace(sql, @"EXECUTE sp_rename @objname = N'([^.']+)\.([^.']+)\.([^']+)', @newname = N'([^']+)', @objtype = N'COLUMN'",
                "ALTER TABLE [$1].[$2] RENAME COLUMN [$3] TO [$4]", Options);
            sql = Regex.Replace(sql, @"^create database (\[(?:[^\]]|\]\])+\]) COLLATE (\S+)", "CREATE DATABASE $1 TEMPLATE template0 LC_COLLATE '$2' LC_CTYPE '$2'", Options);

            sql = Regex.Replace(sql, $@"\[({TypeNames})\](\s*\((max|\d+(?:,\s*\d+)?)\))?", TranslateType, Options);
            sql = Regex.Replace(sql, $@"(?<=\bAS\s+)({TypeNames})\b(\s*\((max|\d+(?:,\s*\d+)?)\))?", TranslateType, Options);
            sql = Regex.Replace(sql, @"\s+(NON)?CLUSTERED\b", "", Options);

            sql = Regex.Replace(sql, @"^(INSERT) (?=\[)", "INSERT INTO ", Options);
            sql = Regex.Replace(sql, @"^(DELETE) (?=\[)", "DELETE FROM ", Options);
            sql = Regex.Replace(sql, @"^ALTER TABLE (\S+) ALTER COLUMN (\[[^\]]+\]) (.+?)( NOT NULL| NULL)?\s*$",
                m => $"ALTER TABLE {m.Groups[1].Value} ALTER COLUMN {m.Groups[2].Value} TYPE {m.Groups[3].Value}, ALTER COLUMN {m.Groups[2].Value} "
                     + (m.Groups[4].Value == " NOT NULL" ? "SET NOT NULL" : "DROP NOT NULL"), Options);
            // PostgreSQL index names are unique per schema, SQL Server's per table.
            sql = Regex.Replace(sql, @"^CREATE (UNIQUE )?INDEX \[([^\]]+)\] ON (\[[^\]]+\])\.\[([^\]]+)\]", "CREATE $1INDEX [$4.$2] ON $3.[$4]", Options);
            sql = Regex.Replace(sql, @"DROP INDEX IF EXISTS \[([^\]]+)\] ON (\[[^\]]+\])\.\[([^\]]+)\]", "DROP INDEX IF EXISTS $2.[$3.$1]", Options);

            return QuoteNamesAndLiterals(MoveTopToLimit(sql));
        }

        private static string TranslateType(Match match)
        {
            var name = Types[match.Groups[1].Value];
            var size = match.Groups[3].Value;
            if (name == "bytea" || size.Equals("max", StringComparison.OrdinalIgnoreCase))
            {
                return name == "varchar" || name == "char" ? "text" : name;
            }
            return size.Length > 0 ? $"{name}({size})" : name;
        }

        /// <summary>
        /// "SELECT TOP (n) ..." becomes "SELECT ... LIMIT n" at the end of the same query, which
        /// ends at the parenthesis that encloses it or at the end of the text.
        /// </summary>
        private static string MoveTopToLimit(string sql)
        {
            var top = new Regex(@"\bSELECT\s+(DISTINCT\s+)?TOP\s*\((\d+)\)\s*", RegexOptions.IgnoreCase);
            for (var match = top.Match(sql); match.Success; match = top.Match(sql))
            {
                var head = "SELECT " + match.Groups[1].Value;
                sql = sql.Substring(0, match.Index) + head + sql.Substring(match.Index + match.Length);
                var end = EndOfQuery(sql, match.Index + head.Length);
                sql = sql.Substring(0, end).TrimEnd() + " LIMIT " + match.Groups[2].Value + (end < sql.Length ? " " : "") + sql.Substring(end);
            }
            return sql;
        }

        private static int EndOfQuery(string sql, int from)
        {
            var depth = 0;
            for (var i = from; i < sql.Length; i++)
            {
                switch (sql[i])
                {
                    case '\'':
                        i = sql.IndexOf('\'', i + 1);
                        if (i < 0) return sql.Length;
                        break;
                    case '(':
                        depth++;
                        break;
                    case ')':
                        if (depth-- == 0) return i;
                        break;
                    case ';':
                        if (depth == 0) return i;
                        break;
                }
            }
            return sql.Length;
        }

        /// <summary>
        /// [name] becomes "name", N'text' becomes 'text' and 0x0A0B becomes a bytea literal;
        /// string literals are copied as they are.
        /// </summary>
        private static string QuoteNamesAndLiterals(string sql)
        {
            var result = new StringBuilder(sql.Length);
            for (var i = 0; i < sql.Length; i++)
            {
                var c = sql[i];
                var previous = i > 0 ? sql[i - 1] : ' ';
                var startsWord = !char.IsLetterOrDigit(previous) && previous != '_' && previous != '@';
                if (c == '\'')
                {
                    var end = i;
                    do
                    {
                        end = sql.IndexOf('\'', end + 1);
                        if (end < 0) end = sql.Length - 1;
                        else if (end + 1 < sql.Length && sql[end + 1] == '\'') { end++; continue; }
                        break;
                    } while (true);
                    result.Append(sql, i, end - i + 1);
                    i = end;
                }
                else if (c == '[')
                {
                    var name = new StringBuilder();
                    for (i++; i < sql.Length; i++)
                    {
                        if (sql[i] == ']' && i + 1 < sql.Length && sql[i + 1] == ']') { name.Append(']'); i++; }
                        else if (sql[i] == ']') break;
                        else name.Append(sql[i]);
                    }
                    result.Append('"').Append(name.Replace("\"", "\"\"")).Append('"');
                }
                else if ((c == 'N' || c == 'n') && startsWord && i + 1 < sql.Length && sql[i + 1] == '\'')
                {
                    // the literal follows
                }
                else if (c == '0' && startsWord && i + 1 < sql.Length && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                {
                    var end = i + 2;
                    while (end < sql.Length && Uri.IsHexDigit(sql[end])) end++;
                    result.Append("'\\x").Append(sql, i + 2, end - i - 2).Append("'::bytea");
                    i = end - 1;
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }
}
