// Part of the SQL Server stand-in (see Program.cs): a small working replacement for SQL Server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// Splits a T-SQL batch into statements at semicolons and at keyword-led lines, outside
    /// literals and comments. It turns each statement into a USE or CREATE DATABASE command, a
    /// no-op for SET, or SQLite text rewritten from the T-SQL forms the doc comment lists.
    /// </summary>
    public enum StatementKind { Sql, Use, CreateDatabase, NoOp }

    public class Statement
    {
        public StatementKind Kind;
        public string Text;
        public string Database;
    }

    /// <summary>
    /// Turns the T-SQL that this project and its data libraries send into SQLite statements. It
    /// knows only the forms they use: bracketed names and [dbo]., N'' literals, TOP (n),
    /// SCOPE_IDENTITY() and @@IDENTITY, @@ROWCOUNT, CONVERT(type, x), IDENTITY(1,1) keys, SET
    /// IDENTITY_INSERT and other SET options, USE, CREATE DATABASE, IF DB_ID/OBJECT_ID ... IS NULL,
    /// DELETE and INSERT without FROM and INTO, and SERVERPROPERTY('EngineEdition').
    /// </summary>
    public static class Translator
    {
        private static readonly Regex StatementStart = new Regex(
            @"^(SELECT|INSERT|UPDATE|DELETE|DECLARE|USE|CREATE|DROP|ALTER|IF|EXEC|EXECUTE|TRUNCATE|SET\s+(IDENTITY_INSERT|NOCOUNT|XACT_ABORT|ANSI_\w+|QUOTED_IDENTIFIER|ARITHABORT|CONCAT_NULL_YIELDS_NULL|LANGUAGE|DATEFORMAT|TRANSACTION|TEXTSIZE|LOCK_TIMEOUT|NUMERIC_ROUNDABORT|IMPLICIT_TRANSACTIONS))\b",
            RegexOptions.IgnoreCase);

        public static List<Statement> Translate(string tsql)
        {
            return Split(tsql).Select(TranslateOne).Where(s => s != null).ToList();
        }

        /// <summary>
        /// Splits a batch at semicolons and at lines that start, at their first column, with a
        /// statement keyword: the libraries indent sub-queries and continue clauses with FROM,
        /// WHERE, VALUES or SET on their own lines.
        /// </summary>
        private static IEnumerable<string> Split(string tsql)
        {
            var current = new StringBuilder();
            bool lineStart = true;
            for (int i = 0; i < tsql.Length; i++)
            {
                char c = tsql[i];
                if (c == '\'')
                {
                    int end = LiteralEnd(tsql, i);
                    current.Append(tsql, i, end - i);
                    i = end - 1;
                    lineStart = false;
                    continue;
                }
                if (c == '-' && i + 1 < tsql.Length && tsql[i + 1] == '-')
                {
                    while (i < tsql.Length && tsql[i] != '\n') i++;
                    lineStart = true;
                    current.Append('\n');
                    continue;
                }
                if (c == ';')
                {
                    yield return current.ToString();
                    current.Clear();
                    continue;
                }
                if (lineStart && StatementStart.IsMatch(tsql.Substring(i, Math.Min(60, tsql.Length - i))) && current.ToString().Trim().Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }
                current.Append(c);
                lineStart = c == '\n';
            }
            yield return current.ToString();
        }

        private static int LiteralEnd(string text, int start)
        {
            int i = start + 1;
            while (i < text.Length)
            {
                if (text[i] == '\'')
                {
                    if (i + 1 < text.Length && text[i + 1] == '\'') { i += 2; continue; }
                    return i + 1;
                }
                i++;
            }
            return text.Length;
        }

        private static Statement TranslateOne(string text)
        {
            string sql = text.Trim();
            if (sql.Length == 0)
                return null;

            Match m = Regex.Match(sql, @"^USE\s+\[?([^\]\s;]+)\]?$", RegexOptions.IgnoreCase);
            if (m.Success)
                return new Statement { Kind = StatementKind.Use, Database = m.Groups[1].Value };

            m = Regex.Match(sql, @"^(IF\s+DB_ID\s*\(\s*N?'[^']*'\s*\)\s+IS\s+NULL\s+)?CREATE\s+DATABASE\s+\[?([^\]\s;]+)\]?", RegexOptions.IgnoreCase);
            if (m.Success)
                return new Statement { Kind = StatementKind.CreateDatabase, Database = m.Groups[2].Value };

            // Every SET statement, including SET IDENTITY_INSERT and SET NOCOUNT, is dropped and
            // has no effect, unlike in SQL Server.
            if (Regex.IsMatch(sql, @"^SET\s", RegexOptions.IgnoreCase))
                return new Statement { Kind = StatementKind.NoOp };

            return new Statement { Kind = StatementKind.Sql, Text = Rewrite(sql) };
        }

        private static string Rewrite(string sql)
        {
            // Work on the code between string literals only.
            var result = new StringBuilder();
            int i = 0;
            while (i < sql.Length)
            {
                int quote = sql.IndexOf('\'', i);
                string code = quote < 0 ? sql.Substring(i) : sql.Substring(i, quote - i);
                if (quote > 0 && code.EndsWith("N", StringComparison.OrdinalIgnoreCase) && (code.Length == 1 || !char.IsLetterOrDigit(code[code.Length - 2]) && code[code.Length - 2] != '_'))
                    code = code.Substring(0, code.Length - 1);
                result.Append(RewriteCode(code));
                if (quote < 0)
                    break;
                int end = LiteralEnd(sql, quote);
                result.Append(sql, quote, end - quote);
                i = end;
            }
            string rewritten = result.ToString();

            rewritten = Regex.Replace(rewritten, @"^IF\s+OBJECT_ID\s*\(\s*'[^']*'(\s*,\s*'U')?\s*\)\s+IS\s+NULL\s+CREATE\s+TABLE\b", "CREATE TABLE IF NOT EXISTS", RegexOptions.IgnoreCase);
            rewritten = Regex.Replace(rewritten, @"^DELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase);
            rewritten = Regex.Replace(rewritten, @"^INSERT\s+(?!INTO\b)", "INSERT INTO ", RegexOptions.IgnoreCase);
            rewritten = RewriteConvert(rewritten);

            // The engine edition always comes back as the fixed value 3, whatever the setup.
            rewritten = Regex.Replace(rewritten, @"\bSERVERPROPERTY\s*\(\s*'EngineEdition'\s*\)", "3", RegexOptions.IgnoreCase);

            Match top = Regex.Match(rewritten, @"^SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
            if (top.Success)
                rewritten = "SELECT " + rewritten.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            return rewritten;
        }

        private static string RewriteCode(string code)
        {
            code = Regex.Replace(code, @"\[dbo\]\.|\bdbo\.", "", RegexOptions.IgnoreCase);
            code = Regex.Replace(code, @"\bSCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY\b", "last_insert_rowid()", RegexOptions.IgnoreCase);
            code = Regex.Replace(code, @"@@ROWCOUNT\b", "changes()", RegexOptions.IgnoreCase);
            code = Regex.Replace(code, @"\(\s*MAX\s*\)", "", RegexOptions.IgnoreCase);
            code = Regex.Replace(code, @"\b0x([0-9A-Fa-f]*)\b", match => "X'" + (match.Groups[1].Length % 2 == 1 ? "0" : "") + match.Groups[1].Value + "'");
            code = Regex.Replace(code, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)(\s+NOT\s+NULL)?\s+PRIMARY\s+KEY\b", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            return code;
        }

        /// <summary>CONVERT(type, expr[, style]) becomes CAST(expr AS type).</summary>
        private static string RewriteConvert(string sql)
        {
            while (true)
            {
                Match convert = Regex.Match(sql, @"\bCONVERT\s*\(\s*(\w+(\s*\(\s*[\w\s,]*\))?)\s*,", RegexOptions.IgnoreCase);
                if (!convert.Success)
                    return sql;
                int depth = 1, i = convert.Index + convert.Length, exprStart = i, exprEnd = -1;
                for (; i < sql.Length && depth > 0; i++)
                {
                    if (sql[i] == '\'') { i = LiteralEnd(sql, i) - 1; continue; }
                    if (sql[i] == '(') depth++;
                    else if (sql[i] == ')') depth--;
                    if (exprEnd < 0 && (depth == 0 || (depth == 1 && sql[i] == ',')))
                        exprEnd = i;
                }
                string type = convert.Groups[1].Value, expr = sql.Substring(exprStart, exprEnd - exprStart);
                // SQLite keeps dates and times as text, which a CAST would turn into a number.
                string replacement = Regex.IsMatch(type, @"^(datetime2?|smalldatetime|date|time)\b", RegexOptions.IgnoreCase) ? expr : "CAST(" + expr + " AS " + type + ")";
                sql = sql.Substring(0, convert.Index) + replacement + sql.Substring(i);
            }
        }
    }
}
