// Stand-in for EntityFramework6.Npgsql's SQL generation: turns what SQL Server's generator writes into PostgreSQL.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EF6Npgsql
{
    public static class SqlTranslator
    {
        public static string Translate(string sql, bool concat)
        {
            var literals = new List<string>();
            sql = Regex.Replace(sql, @"N?'(?:[^']|'')*'", m =>
            {
                literals.Add(m.Value.TrimStart('N'));
                return "\u0001" + (literals.Count - 1) + "\u0001";
            });

            sql = sql.Replace("[dbo].", "");
            sql = Regex.Replace(sql, @"\[([^\]]*)\]", "\"$1\"");
            sql = Regex.Replace(sql, @"(?is)^DECLARE @generated_keys[^\n]*\n(INSERT .*?)\s+OUTPUT [^\n]*\n(.*?)\s+SELECT (.*?)\s+FROM @generated_keys.*$", m => m.Groups[1].Value + " " + m.Groups[2].Value + " RETURNING " + m.Groups[3].Value.Replace("t.", ""));
            sql = Regex.Replace(sql, @"(?is)^(INSERT .*?)\s+SELECT (.*?)\s+FROM .*scope_identity\(\)\s*$", m => m.Groups[1].Value + " RETURNING " + Regex.Replace(m.Groups[2].Value, @"\bt0\.", ""));
            sql = Regex.Replace(sql, @"^INSERT ", "INSERT INTO ");
            sql = Regex.Replace(sql, @"^DELETE ", "DELETE FROM ");

            sql = Regex.Replace(sql, @"(?i)\bcast\(1 as bit\)", "true");
            sql = Regex.Replace(sql, @"(?i)\bcast\(0 as bit\)", "false");
            sql = Regex.Replace(sql, @"(?i) AS bit\)", " AS boolean)");
            sql = Regex.Replace(sql, @"(?i) AS n?varchar\(max\)\)", " AS text)");
            sql = Regex.Replace(sql, @"(?i) AS nvarchar\(", " AS varchar(");
            sql = Regex.Replace(sql, @"(?i) AS datetime2?\)", " AS timestamp)");
            sql = Regex.Replace(sql, @"(?i) AS uniqueidentifier\)", " AS uuid)");
            sql = Regex.Replace(sql, @"(?i) AS varbinary\((max|\d+)\)\)", " AS bytea)");
            sql = Regex.Replace(sql, @"\bLIKE\b", "ILIKE");
            if (concat)
            {
                sql = sql.Replace(" + ", " || ");
            }
            sql = Charindex(sql);
            sql = Top(sql);
            sql = Apply(sql);

            return Regex.Replace(sql, "\u0001(\\d+)\u0001", m => literals[int.Parse(m.Groups[1].Value)]);
        }

        // Index of the ')' closing the scope that holds position from (or the end of the text).
        private static int End(string sql, int from)
        {
            int depth = 0;
            for (int i = from; i < sql.Length; i++)
            {
                if (sql[i] == '(') depth++;
                if (sql[i] == ')' && depth-- == 0) return i;
            }
            return sql.Length;
        }

        private static string Top(string sql)
        {
            Match m;
            while ((m = Regex.Match(sql, @"TOP \(([^)]*)\) ")).Success)
            {
                sql = sql.Insert(End(sql, m.Index), " LIMIT " + m.Groups[1].Value).Remove(m.Index, m.Length);
            }
            return sql;
        }

        private static string Apply(string sql)
        {
            sql = sql.Replace("CROSS APPLY", "CROSS JOIN LATERAL");
            int at;
            while ((at = sql.IndexOf("OUTER APPLY")) >= 0)
            {
                sql = sql.Remove(at, 11).Insert(at, "LEFT JOIN LATERAL");
                var alias = new Regex("\\s+AS \"[^\"]*\"").Match(sql, End(sql, sql.IndexOf('(', at) + 1) + 1);
                sql = sql.Insert(alias.Index + alias.Length, " ON TRUE");
            }
            return sql;
        }

        private static string Charindex(string sql)
        {
            int at;
            while ((at = sql.IndexOf("CHARINDEX(")) >= 0)
            {
                int open = at + 9;
                int end = End(sql, open + 1);
                int depth = 0;
                int comma = open + 1;
                for (; comma < end; comma++)
                {
                    if (sql[comma] == '(') depth++;
                    if (sql[comma] == ')') depth--;
                    if (sql[comma] == ',' && depth == 0) break;
                }
                var a = sql.Substring(open + 1, comma - open - 1);
                var b = sql.Substring(comma + 1, end - comma - 1);
                sql = sql.Substring(0, at) + "strpos(lower(" + b.Trim() + "), lower(" + a + "))" + sql.Substring(end + 1);
            }
            return sql;
        }
    }
}
