// 替身：FacPUB 在执行时把项目的 T-SQL 改写成 MariaDB 语句；只改代码记号，字符串字面量原样保留。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FacPUB
{
    internal static class TSql
    {
        private enum K { Word, Str, Var, Num, Sym }

        private class Tok
        {
            public K Kind;
            public string Text;
            public Tok(K kind, string text) { Kind = kind; Text = text; }
            public string U { get { return Kind == K.Word ? Text.ToUpperInvariant() : null; } }
            public bool Is(string s) { return (Kind == K.Word || Kind == K.Sym) && string.Equals(Text, s, StringComparison.OrdinalIgnoreCase); }
        }

        private static readonly Dictionary<string, string> Functions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ISNULL", "IFNULL" }, { "GETDATE", "NOW" }, { "NEWID", "UUID" }
        };

        /// <summary>
        /// 改写一段 T-SQL；procParams 给出存储过程的参数名（按顺序），用于命名参数的排序。
        /// </summary>
        public static string Rewrite(string sql, Func<string, IList<string>> procParams)
        {
            var toks = Lex(sql);
            int i = 0;
            var output = new List<string>();
            Block(toks, ref i, output, false, procParams);
            return string.Join("\n", output);
        }

        private static List<Tok> Lex(string s)
        {
            var list = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 2; continue; }
                if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; c = '\''; }
                int st = i;
                if (c == '\'')
                {
                    i++;
                    while (i < s.Length && !(s[i] == '\'' && (i + 1 >= s.Length || s[i + 1] != '\''))) i += s[i] == '\'' ? 2 : 1;
                    i++;
                    list.Add(new Tok(K.Str, s.Substring(st, Math.Min(i, s.Length) - st)));
                }
                else if (c == '[')
                {
                    int e = s.IndexOf(']', i);
                    i = e < 0 ? s.Length : e + 1;
                    list.Add(new Tok(K.Word, s.Substring(st + 1, i - st - 2)));
                }
                else if (c == '#' || c == '@' || char.IsLetter(c) || c == '_')
                {
                    i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '$' || s[i] == '@')) i++;
                    string w = s.Substring(st, i - st);
                    if (c == '#') list.Add(new Tok(K.Word, "tmp_" + w.Substring(1)));
                    else list.Add(new Tok(c == '@' ? K.Var : K.Word, w));
                }
                else if (char.IsDigit(c))
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    list.Add(new Tok(K.Num, s.Substring(st, i - st)));
                }
                else
                {
                    string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                    int n = two == "<>" || two == ">=" || two == "<=" || two == "!=" ? 2 : 1;
                    list.Add(new Tok(K.Sym, s.Substring(i, n)));
                    i += n;
                }
            }
            return list;
        }

        private static readonly string[] Starts = { "DECLARE", "EXEC", "EXECUTE", "CREATE", "DROP", "INSERT", "UPDATE", "DELETE", "IF", "SELECT", "SET" };

        private static void Block(List<Tok> t, ref int i, List<string> output, bool untilEnd, Func<string, IList<string>> procParams)
        {
            while (i < t.Count)
            {
                if (t[i].Is(";")) { i++; continue; }
                if (untilEnd && t[i].Is("END")) { i++; return; }
                if (t[i].Is("IF"))
                {
                    int c = i + 1;
                    while (c < t.Count && !t[c].Is("BEGIN")) c++;
                    string cond = Join(Common(t.GetRange(i + 1, c - i - 1), procParams));
                    i = c + 1;
                    var body = new List<string>();
                    Block(t, ref i, body, true, procParams);
                    output.Add("BEGIN NOT ATOMIC IF " + cond + " THEN " + string.Join(" ", body) + " END IF; END;");
                    continue;
                }
                int j = i + 1, depth = 0;
                string kind = t[i].U;
                bool setSeen = false, valuesSeen = false, selectSeen = false;
                for (; j < t.Count; j++)
                {
                    var k = t[j];
                    if (k.Is("(")) depth++;
                    else if (k.Is(")")) depth--;
                    if (depth > 0) continue;
                    if (k.Is(";") || (untilEnd && k.Is("END"))) break;
                    if (k.Is("VALUES")) valuesSeen = true;
                    if (k.Kind != K.Word || !Starts.Contains(k.U)) continue;
                    if (k.U == "SET" && kind == "UPDATE" && !setSeen) { setSeen = true; continue; }
                    if (k.U == "SELECT" && kind == "INSERT" && !valuesSeen && !selectSeen) { selectSeen = true; continue; }
                    break;
                }
                output.Add(Statement(t.GetRange(i, j - i), procParams) + ";");
                i = j;
            }
        }

        private static string Statement(List<Tok> s, Func<string, IList<string>> procParams)
        {
            string kind = s[0].U;
            if (kind == "EXEC" || kind == "EXECUTE") return Exec(s, procParams);
            s = Common(s, procParams);
            if (kind == "DECLARE") return "SET " + string.Join(", ", Split(s.GetRange(1, s.Count - 1)).Select(Declare));
            if (kind == "SELECT" && s.Count > 2 && s[1].Kind == K.Var && s[2].Is("="))
            {
                int from = Find(s, "FROM");
                if (from < 0) return "SET " + Join(s.GetRange(1, s.Count - 1));
                var parts = Split(s.GetRange(1, from - 1));
                return "SELECT " + string.Join(", ", parts.Select(p => Join(p.Skip(2)))) + " INTO " + string.Join(", ", parts.Select(p => p[0].Text))
                    + " " + Join(s.Skip(from)) + " LIMIT 1";
            }
            if (kind == "SELECT" && s.Count > 2 && s[1].Is("TOP"))
                return "SELECT " + Join(s.Skip(3)) + " LIMIT " + s[2].Text;
            if (kind == "UPDATE")
            {
                int set = Find(s, "SET"), from = Find(s, "FROM"), where = Find(s, "WHERE");
                if (from > set && set > 0)
                {
                    if (where < 0) where = s.Count;
                    return "UPDATE " + Join(s.GetRange(from + 1, where - from - 1)) + " " + Join(s.GetRange(set, from - set)) + " " + Join(s.Skip(where));
                }
            }
            if (kind == "DELETE" && !s[1].Is("FROM") && Find(s, "FROM") < 0) return "DELETE FROM " + Join(s.Skip(1));
            if (kind == "CREATE" && s.Count > 2 && s[1].Is("TABLE") && s[2].Text.StartsWith("tmp_"))
            {
                for (int k = 3; k < s.Count; k++)
                {
                    if (s[k].Is("uniqueidentifier")) s[k] = new Tok(K.Word, "CHAR(36)");
                    if (k + 3 < s.Count && (s[k].Is("VARCHAR") || s[k].Is("NVARCHAR")) && s[k + 2].Is("MAX"))
                    {
                        s[k] = new Tok(K.Word, "LONGTEXT");
                        s.RemoveRange(k + 1, 3);
                    }
                }
                return "DROP TEMPORARY TABLE IF EXISTS " + s[2].Text + "; CREATE TEMPORARY " + Join(s.Skip(1));
            }
            return Join(s);
        }

        /// <summary>
        /// 每条语句都做的记号改写：dbo.、WITH(NOLOCK)、函数名、DATEDIFF(d,a,b)、AS N'x'、'文字' + @v。
        /// </summary>
        private static List<Tok> Common(List<Tok> s, Func<string, IList<string>> procParams)
        {
            var r = new List<Tok>();
            for (int k = 0; k < s.Count; k++)
            {
                var x = s[k];
                if (x.Is("dbo") && k + 1 < s.Count && s[k + 1].Is(".")) { k++; continue; }
                if (x.Is("WITH") && k + 3 < s.Count && s[k + 1].Is("(") && s[k + 2].Is("NOLOCK") && s[k + 3].Is(")")) { k += 3; continue; }
                if (x.Kind == K.Word && Functions.ContainsKey(x.Text) && k + 1 < s.Count && s[k + 1].Is("(")) x = new Tok(K.Word, Functions[x.Text]);
                if (x.Is("DATEDIFF") && k + 1 < s.Count && s[k + 1].Is("("))
                {
                    int close = Close(s, k + 1);
                    var args = Split(Common(s.GetRange(k + 2, close - k - 2), procParams));
                    // The datepart in the first argument is dropped and the result is always a
                    // difference in days (later date first, as in MariaDB), unlike T-SQL, where
                    // DATEDIFF(month, a, b) or DATEDIFF(year, a, b) counts boundaries of that
                    // unit.
                    r.Add(new Tok(K.Word, "DATEDIFF(" + Join(args[2]) + ", " + Join(args[1]) + ")"));
                    k = close;
                    continue;
                }
                if (x.Kind == K.Str && r.Count > 0 && r[r.Count - 1].Is("AS")) x = new Tok(K.Word, "`" + x.Text.Substring(1, x.Text.Length - 2) + "`");
                if (x.Is("+") && r.Count > 0 && k + 1 < s.Count && (r[r.Count - 1].Kind == K.Str || s[k + 1].Kind == K.Str))
                {
                    r[r.Count - 1] = new Tok(K.Str, "CONCAT(" + r[r.Count - 1].Text + ", " + s[k + 1].Text + ")");
                    k++;
                    continue;
                }
                r.Add(x);
            }
            return r;
        }

        private static string Declare(List<Tok> d)
        {
            int eq = d.FindIndex(x => x.Is("="));
            return d[0].Text + " = " + (eq < 0 ? "NULL" : Join(d.Skip(eq + 1)));
        }

        private static string Exec(List<Tok> s, Func<string, IList<string>> procParams)
        {
            s = Common(s, procParams);
            int k = 1;
            string rv = null;
            if (s[k].Kind == K.Var && s[k + 1].Is("=")) { rv = s[k].Text; k += 2; }
            string proc = s[k++].Text;
            var positional = new List<string>();
            var named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in Split(s.Skip(k).ToList()))
            {
                var arg = a.Where(x => !x.Is("OUT") && !x.Is("OUTPUT")).ToList();
                if (arg.Count > 2 && arg[0].Kind == K.Var && arg[1].Is("=")) named[arg[0].Text.TrimStart('@')] = Join(arg.Skip(2));
                else if (arg.Count > 0) positional.Add(Join(arg));
            }
            if (named.Count > 0)
                positional = procParams(proc).Select(p => named.ContainsKey(p) ? named[p] : "NULL").ToList();
            // The return-status variable is always set to 0 after the CALL, unlike T-SQL, where
            // EXEC @rv = proc stores the value the procedure passes to RETURN.
            return "CALL " + proc + "(" + string.Join(", ", positional) + ")" + (rv == null ? "" : "; SET " + rv + " = 0");
        }

        private static int Find(List<Tok> s, string word)
        {
            int depth = 0;
            for (int k = 0; k < s.Count; k++)
            {
                if (s[k].Is("(")) depth++;
                else if (s[k].Is(")")) depth--;
                else if (depth == 0 && s[k].Is(word)) return k;
            }
            return -1;
        }

        private static int Close(List<Tok> s, int open)
        {
            int depth = 0;
            for (int k = open; k < s.Count; k++)
            {
                if (s[k].Is("(")) depth++;
                else if (s[k].Is(")") && --depth == 0) return k;
            }
            return s.Count - 1;
        }

        /// <summary>
        /// 按第 0 层的逗号分开。
        /// </summary>
        private static List<List<Tok>> Split(List<Tok> s)
        {
            var parts = new List<List<Tok>> { new List<Tok>() };
            int depth = 0;
            foreach (var x in s)
            {
                if (x.Is("(")) depth++;
                else if (x.Is(")")) depth--;
                if (depth == 0 && x.Is(",")) parts.Add(new List<Tok>());
                else parts[parts.Count - 1].Add(x);
            }
            return parts;
        }

        private static string Join(IEnumerable<Tok> s)
        {
            var sb = new StringBuilder();
            Tok prev = null;
            foreach (var x in s)
            {
                bool glue = prev == null || x.Is(".") || prev.Is(".") || (x.Is("(") && prev.Kind == K.Word);
                if (!glue) sb.Append(' ');
                sb.Append(x.Text);
                prev = x;
            }
            return sb.ToString();
        }
    }
}
