// Part of the SQL Server stand-in, written for this project: turns the T-SQL forms that EF's SQL
// Server generator and TorriTra's own SQL use into PostgreSQL. Nothing beyond those forms.
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerOnPostgres
{
    /// <summary>
    /// Rewrites T-SQL for PostgreSQL on a token list, leaving string literals alone:
    /// [name] and bare names become "name" with their case kept (keywords and function names
    /// stay), N'..' becomes '..', ISNULL becomes COALESCE, GETDATE() LOCALTIMESTAMP,
    /// SCOPE_IDENTITY() lastval(), CAST(.. AS bit) casts to smallint (bit columns are smallint),
    /// TOP n becomes LIMIT n, INSERT and DELETE get INTO and FROM, EF's identity select after an
    /// insert becomes RETURNING, and UPDATE alias SET .. FROM table alias becomes
    /// UPDATE table AS alias SET ...
    /// </summary>
    public static class TSqlRewriter
    {
        private enum Kind
        {
            Space,
            Str,
            Ident,
            Word,
            Param,
            Num,
            Punct
        }

        private sealed class Tok
        {
            public Kind Kind;
            public string Text;

            public Tok(Kind kind, string text)
            {
                Kind = kind;
                Text = text;
            }

            public bool Is(string word)
            {
                return Kind == Kind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
            }

            public bool IsPunct(string p)
            {
                return Kind == Kind.Punct && Text == p;
            }
        }

        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "select", "from", "where", "and", "or", "not", "null", "is", "as", "join", "inner", "left",
            "right", "outer", "full", "cross", "on", "order", "by", "asc", "desc", "union", "all",
            "insert", "into", "values", "update", "set", "delete", "case", "when", "then", "else",
            "end", "in", "exists", "distinct", "group", "having", "like", "escape", "between", "top",
            "offset", "fetch", "next", "rows", "row", "only", "first", "limit", "returning", "true",
            "false", "default", "with", "over", "partition", "except", "intersect", "localtimestamp"
        };

        /// <summary>
        /// The PostgreSQL text of one T-SQL command (one or more statements).
        /// </summary>
        public static string Rewrite(string sql)
        {
            if (string.IsNullOrEmpty(sql))
            {
                return sql;
            }
            List<Tok> toks = Tokenize(sql);
            MapWords(toks);
            toks = FixStatements(toks);
            FixTop(toks);
            var sb = new StringBuilder(sql.Length + 32);
            foreach (Tok t in toks)
            {
                // Names come out double-quoted, so PostgreSQL matches them with their case kept,
                // whereas SQL Server under a case-insensitive collation takes [Name], [name] and
                // name as the same; every name in the SQL must be spelt as the table or column was
                // created.
                sb.Append(t.Kind == Kind.Ident ? "\"" + t.Text.Replace("\"", "\"\"") + "\"" : t.Text);
            }
            return sb.ToString();
        }

        private static List<Tok> Tokenize(string s)
        {
            var list = new List<Tok>();
            int n = s.Length;
            int i = 0;
            while (i < n)
            {
                char c = s[i];
                char d = i + 1 < n ? s[i + 1] : '\0';
                int j = i + 1;
                if (char.IsWhiteSpace(c))
                {
                    while (j < n && char.IsWhiteSpace(s[j])) j++;
                    list.Add(new Tok(Kind.Space, s.Substring(i, j - i)));
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && d == '\''))
                {
                    int start = c == '\'' ? i : i + 1;
                    j = start + 1;
                    while (j < n)
                    {
                        if (s[j] == '\'')
                        {
                            if (j + 1 < n && s[j + 1] == '\'') { j += 2; continue; }
                            j++;
                            break;
                        }
                        j++;
                    }
                    list.Add(new Tok(Kind.Str, s.Substring(start, j - start)));
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    var name = new StringBuilder();
                    while (j < n)
                    {
                        if (s[j] == close)
                        {
                            if (j + 1 < n && s[j + 1] == close) { name.Append(close); j += 2; continue; }
                            j++;
                            break;
                        }
                        name.Append(s[j++]);
                    }
                    list.Add(new Tok(Kind.Ident, name.ToString()));
                }
                else if (c == '@')
                {
                    if (d == '@') j++;
                    while (j < n && IsNameChar(s[j])) j++;
                    list.Add(new Tok(d == '@' ? Kind.Word : Kind.Param, s.Substring(i, j - i)));
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(d)))
                {
                    while (j < n && (char.IsDigit(s[j]) || s[j] == '.')) j++;
                    if (j < n && (s[j] == 'e' || s[j] == 'E'))
                    {
                        j++;
                        if (j < n && (s[j] == '+' || s[j] == '-')) j++;
                        while (j < n && char.IsDigit(s[j])) j++;
                    }
                    list.Add(new Tok(Kind.Num, s.Substring(i, j - i)));
                }
                else if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    while (j < n && IsNameChar(s[j])) j++;
                    list.Add(new Tok(Kind.Word, s.Substring(i, j - i)));
                }
                else
                {
                    string two = s.Substring(i, Math.Min(2, n - i));
                    if (two == "<>" || two == "<=" || two == ">=" || two == "!=")
                    {
                        j = i + 2;
                    }
                    list.Add(new Tok(Kind.Punct, s.Substring(i, j - i)));
                }
                i = j;
            }
            return list;
        }

        private static bool IsNameChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '#';
        }

        private static bool Significant(Tok t)
        {
            return t.Kind != Kind.Space;
        }

        private static int NextSig(List<Tok> toks, int i)
        {
            for (int k = i + 1; k < toks.Count; k++)
            {
                if (Significant(toks[k])) return k;
            }
            return -1;
        }

        private static int PrevSig(List<Tok> toks, int i)
        {
            for (int k = i - 1; k >= 0; k--)
            {
                if (Significant(toks[k])) return k;
            }
            return -1;
        }

        /// <summary>
        /// Functions, CAST types and names: keywords and function names stay words, every other
        /// name becomes a quoted identifier.
        /// </summary>
        private static void MapWords(List<Tok> toks)
        {
            var castStack = new Stack<bool>();
            for (int i = 0; i < toks.Count; i++)
            {
                Tok t = toks[i];
                int prev = PrevSig(toks, i);
                if (t.IsPunct("("))
                {
                    castStack.Push(prev >= 0 && toks[prev].Is("cast"));
                    continue;
                }
                if (t.IsPunct(")"))
                {
                    if (castStack.Count > 0) castStack.Pop();
                    continue;
                }
                if (t.Kind != Kind.Word || t.Text.StartsWith("@@", StringComparison.Ordinal))
                {
                    continue;
                }
                int next = NextSig(toks, i);
                bool call = next >= 0 && toks[next].IsPunct("(");
                string lower = t.Text.ToLowerInvariant();
                if (castStack.Count > 0 && castStack.Peek() && prev >= 0 && toks[prev].Is("as"))
                {
                    // A type in CAST(.. AS type): bit columns are smallint here, int stays.
                    if (lower == "bit")
                    {
                        // SQL Server's bit holds only 0, 1 or NULL and turns any nonzero value
                        // into 1 on conversion, while smallint keeps the value as it is, so CAST(2
                        // AS bit) gives 2 here rather than 1.
                        t.Text = "smallint";
                    }
                }
                else if (Keywords.Contains(lower))
                {
                    // Keywords stay as written.
                }
                else if (call && lower == "isnull")
                {
                    t.Text = "COALESCE";
                }
                else if (call && (lower == "getdate" || lower == "scope_identity"))
                {
                    int close = NextSig(toks, next);
                    if (close >= 0 && toks[close].IsPunct(")"))
                    {
                        if (lower == "getdate")
                        {
                            // PostgreSQL's LOCALTIMESTAMP gives the start time of the current
                            // transaction, whereas SQL Server's GETDATE gives the time of the
                            // call, so two calls in one transaction return the same value here.
                            t.Text = "LOCALTIMESTAMP";
                            toks.RemoveRange(i + 1, close - i);
                        }
                        else
                        {
                            // PostgreSQL's lastval gives the last sequence value taken anywhere in
                            // the session, including by triggers, and raises an error if none has
                            // been taken, whereas SQL Server's SCOPE_IDENTITY is limited to the
                            // current scope and gives NULL when there is none.
                            t.Text = "lastval";
                        }
                    }
                }
                else if (call && !(prev >= 0 && toks[prev].Is("into")))
                {
                    // A function call; a name after INTO is the table of an insert instead.
                }
                else
                {
                    t.Kind = Kind.Ident;
                }
            }
        }

        /// <summary>
        /// Statement forms: INSERT INTO, DELETE FROM, EF's identity select after an insert, and
        /// UPDATE with an aliased FROM. Statements are split at top-level semicolons.
        /// </summary>
        private static List<Tok> FixStatements(List<Tok> toks)
        {
            var result = new List<Tok>();
            var stmt = new List<Tok>();
            int depth = 0;
            foreach (Tok t in toks)
            {
                if (t.IsPunct("(")) depth++;
                if (t.IsPunct(")")) depth--;
                if (depth == 0 && t.IsPunct(";"))
                {
                    result.AddRange(FixStatement(stmt));
                    result.Add(t);
                    stmt = new List<Tok>();
                }
                else
                {
                    stmt.Add(t);
                }
            }
            result.AddRange(FixStatement(stmt));
            return result;
        }

        private static List<Tok> FixStatement(List<Tok> s)
        {
            int first = NextSig(s, -1);
            if (first < 0)
            {
                return s;
            }
            int second = NextSig(s, first);
            if (s[first].Is("insert"))
            {
                if (second >= 0 && !s[second].Is("into"))
                {
                    s.Insert(first + 1, new Tok(Kind.Word, " INTO"));
                }
                FixIdentitySelect(s);
            }
            else if (s[first].Is("delete"))
            {
                if (second >= 0 && !s[second].Is("from"))
                {
                    s.Insert(first + 1, new Tok(Kind.Word, " FROM"));
                }
            }
            else if (s[first].Is("update"))
            {
                return FixUpdateAlias(s, first);
            }
            return s;
        }

        /// <summary>
        /// INSERT .. VALUES (..) SELECT cols FROM t WHERE @@ROWCOUNT > 0 AND key = scope_identity()
        /// becomes INSERT .. VALUES (..) RETURNING cols.
        /// </summary>
        private static void FixIdentitySelect(List<Tok> s)
        {
            int depth = 0;
            bool values = false;
            int select = -1;
            for (int i = 0; i < s.Count; i++)
            {
                Tok t = s[i];
                if (t.IsPunct("(")) depth++;
                else if (t.IsPunct(")")) depth--;
                else if (depth == 0 && (t.Is("values") || t.Is("default"))) values = true;
                else if (depth == 0 && values && t.Is("select")) { select = i; break; }
            }
            if (select < 0)
            {
                return;
            }
            bool rowcount = false;
            int from = -1;
            for (int i = select; i < s.Count; i++)
            {
                if (from < 0 && s[i].Is("from")) from = i;
                if (s[i].Is("@@ROWCOUNT")) rowcount = true;
            }
            if (!rowcount || from < 0)
            {
                return;
            }
            var columns = new List<Tok>();
            for (int i = select + 1; i < from; i++)
            {
                int next = NextSig(s, i);
                if (s[i].Kind == Kind.Ident && next >= 0 && next < from && s[next].IsPunct("."))
                {
                    i = next;
                    continue;
                }
                columns.Add(s[i]);
            }
            s.RemoveRange(select, s.Count - select);
            s.Add(new Tok(Kind.Word, "RETURNING"));
            s.AddRange(columns);
        }

        /// <summary>
        /// UPDATE a SET a.x = .. FROM t a WHERE .. becomes UPDATE t AS a SET x = .. WHERE ..
        /// </summary>
        private static List<Tok> FixUpdateAlias(List<Tok> s, int update)
        {
            int alias = NextSig(s, update);
            int set = alias < 0 ? -1 : NextSig(s, alias);
            if (set < 0 || s[alias].Kind != Kind.Ident || !s[set].Is("set"))
            {
                return s;
            }
            int depth = 0;
            int from = -1;
            for (int i = set + 1; i < s.Count; i++)
            {
                if (s[i].IsPunct("(")) depth++;
                else if (s[i].IsPunct(")")) depth--;
                else if (depth == 0 && s[i].Is("from")) { from = i; break; }
            }
            if (from < 0)
            {
                return s;
            }
            // The table may be schema-qualified; the alias follows it, with or without AS.
            int k = NextSig(s, from);
            int tableStart = k;
            int tableEnd = k;
            while (k >= 0)
            {
                int dot = NextSig(s, k);
                if (dot >= 0 && s[dot].IsPunct(".")) { k = NextSig(s, dot); tableEnd = k; }
                else break;
            }
            int a = tableEnd < 0 ? -1 : NextSig(s, tableEnd);
            if (a >= 0 && s[a].Is("as")) a = NextSig(s, a);
            if (a < 0 || s[a].Kind != Kind.Ident || !string.Equals(s[a].Text, s[alias].Text, StringComparison.OrdinalIgnoreCase))
            {
                return s;
            }
            int rest = NextSig(s, a);
            if (rest >= 0 && !s[rest].Is("where"))
            {
                return s;
            }

            var result = new List<Tok>();
            result.AddRange(s.GetRange(0, update + 1));
            result.Add(new Tok(Kind.Space, " "));
            result.AddRange(s.GetRange(tableStart, tableEnd - tableStart + 1));
            result.Add(new Tok(Kind.Word, " AS "));
            result.Add(s[alias]);
            result.Add(new Tok(Kind.Space, " "));
            // SET list: drop the alias qualifier from each assigned column.
            depth = 0;
            bool atTarget = true;
            for (int i = set; i < from; i++)
            {
                Tok t = s[i];
                if (t.IsPunct("(")) depth++;
                if (t.IsPunct(")")) depth--;
                if (depth == 0 && t.IsPunct(",")) atTarget = true;
                if (atTarget && t.Kind == Kind.Ident)
                {
                    int dot = NextSig(s, i);
                    if (dot >= 0 && s[dot].IsPunct(".") && string.Equals(t.Text, s[alias].Text, StringComparison.OrdinalIgnoreCase))
                    {
                        i = dot;
                        continue;
                    }
                    atTarget = false;
                }
                result.Add(t);
            }
            if (rest >= 0)
            {
                result.Add(new Tok(Kind.Space, " "));
                result.AddRange(s.GetRange(rest, s.Count - rest));
            }
            return result;
        }

        /// <summary>
        /// SELECT [DISTINCT] TOP (n) .. loses the TOP and gets LIMIT n at the end of its own
        /// query level.
        /// </summary>
        private static void FixTop(List<Tok> toks)
        {
            for (int i = 0; i < toks.Count; i++)
            {
                if (!toks[i].Is("top"))
                {
                    continue;
                }
                int prev = PrevSig(toks, i);
                if (prev < 0 || !(toks[prev].Is("select") || toks[prev].Is("distinct")))
                {
                    continue;
                }
                int k = NextSig(toks, i);
                int end;
                string count;
                if (k >= 0 && toks[k].IsPunct("("))
                {
                    int num = NextSig(toks, k);
                    end = NextSig(toks, num);
                    count = toks[num].Kind == Kind.Ident ? "\"" + toks[num].Text + "\"" : toks[num].Text;
                }
                else
                {
                    end = k;
                    count = toks[k].Text;
                }
                toks.RemoveRange(i, end - i + 1);
                int depth = 0;
                int at = toks.Count;
                for (int j = i; j < toks.Count; j++)
                {
                    if (toks[j].IsPunct("(")) depth++;
                    else if (toks[j].IsPunct(")"))
                    {
                        if (depth == 0) { at = j; break; }
                        depth--;
                    }
                    else if (depth == 0 && toks[j].IsPunct(";")) { at = j; break; }
                }
                toks.Insert(at, new Tok(Kind.Word, " LIMIT " + count + " "));
            }
        }
    }
}
