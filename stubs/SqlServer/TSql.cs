// Stand-in for SQL Server: turns the T-SQL that the project's code sends into PostgreSQL SQL.
// A plain stand-in so the project's code can run; not a SQL Server. It rewrites only what
// PostgreSQL cannot read as it is (brackets, N'' literals, TOP, table hints, T-SQL type names,
// CONVERT, DATEADD's date part, UPDATE alias ... FROM, DELETE without FROM, batches without ';');
// T-SQL functions and operators that PostgreSQL lacks come from setup.sql instead.
using System.Text;

namespace SqlServerStandIn;

enum K { Space, Word, Ident, Str, Num, Var, Op }

/// <summary>One token. Ident holds the bare name of a [bracketed] or "quoted" identifier; Str holds
/// the text between the quotes, with '' left doubled.</summary>
readonly record struct Tok(K Kind, string Text)
{
    public bool Is(string word) => Kind == K.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string op) => Kind == K.Op && Text == op;
}

/// <summary>An error the stand-in raises itself, with SQL Server's error number.</summary>
sealed class TSqlException(int number, string message) : Exception(message)
{
    public int Number => number;
}

static class TSql
{
    static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase)
    {
        "select", "insert", "update", "delete", "declare", "set", "if", "while", "begin", "commit",
        "rollback", "exec", "execute", "merge", "truncate", "create", "alter", "drop", "print", "use",
    };

    /// <summary>T-SQL type names and keywords PostgreSQL spells otherwise; LIKE ignores case, as
    /// under SQL Server's default collation.</summary>
    static readonly Dictionary<string, string> Renamed = new()
    {
        ["bit"] = "boolean", ["tinyint"] = "smallint", ["datetime"] = "timestamp(3)", ["datetime2"] = "timestamp",
        ["smalldatetime"] = "timestamp(0)", ["uniqueidentifier"] = "uuid", ["like"] = "ilike",
    };

    public static Tok W(string text) => new(K.Word, text);
    static readonly Tok Blank = new(K.Space, " ");

    public static List<Tok> Tokenize(string s)
    {
        var list = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int start = i;
            if (char.IsWhiteSpace(c))
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                list.Add(new(K.Space, s[start..i]));
            }
            else if (c == '-' && At(s, i + 1) == '-')
            {
                while (i < s.Length && s[i] != '\n') i++;
                list.Add(new(K.Space, s[start..i]));
            }
            else if (c == '/' && At(s, i + 1) == '*')
            {
                int depth = 0;
                do
                {
                    if (s[i] == '/' && At(s, i + 1) == '*') { depth++; i += 2; }
                    else if (s[i] == '*' && At(s, i + 1) == '/') { depth--; i += 2; }
                    else i++;
                } while (depth > 0 && i < s.Length);
                list.Add(new(K.Space, s[start..i]));
            }
            else if (c == '\'' || (c is 'N' or 'n' && At(s, i + 1) == '\''))
            {
                if (c != '\'') i++;
                i = Quoted(s, i, '\'', out string text);
                list.Add(new(K.Str, text));
            }
            else if (c is '[' or '"')
            {
                char close = c == '[' ? ']' : '"';
                i = Quoted(s, i, close, out string text);
                list.Add(new(K.Ident, text.Replace($"{close}{close}", $"{close}")));
            }
            else if (c == '@')
            {
                i++;
                while (i < s.Length && (IsWordChar(s[i]) || s[i] == '@')) i++;
                list.Add(new(K.Var, s[start..i]));
            }
            else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(s, i + 1))))
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '.'
                       || (s[i] is '+' or '-' && s[i - 1] is 'e' or 'E'))) i++;
                list.Add(new(K.Num, s[start..i]));
            }
            else if (char.IsLetter(c) || c is '_' or '#')
            {
                while (i < s.Length && IsWordChar(s[i])) i++;
                list.Add(new(K.Word, s[start..i]));
            }
            else
            {
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                i += two is "<>" or "!=" or "<=" or ">=" or "!<" or "!>" ? 2 : 1;
                list.Add(new(K.Op, s[start..i]));
            }
        }
        return list;
    }

    static char At(string s, int i) => i < s.Length ? s[i] : '\0';
    static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '#' or '$';

    /// <summary>Reads a quoted run starting at the opening quote; a doubled closing quote is part of the text.</summary>
    static int Quoted(string s, int i, char close, out string text)
    {
        int start = ++i;
        while (i < s.Length && (s[i] != close || At(s, i + 1) == close)) i += s[i] == close ? 2 : 1;
        text = s[start..Math.Min(i, s.Length)];
        return i + 1;
    }

    /// <summary>Splits a batch into statements: at ';' and, as SQL Server does without ';', where a
    /// keyword at the top level starts a new statement.</summary>
    public static List<List<Tok>> Split(List<Tok> toks)
    {
        var stmts = new List<List<Tok>>();
        var cur = new List<Tok>();
        string? first = null;
        bool values = false, select = false, set = false;
        Tok prev = default;
        int depth = 0;
        foreach (var t in toks)
        {
            if (t.IsOp("(")) depth++;
            else if (t.IsOp(")")) depth--;
            if (depth == 0 && t.IsOp(";")) { Flush(); continue; }
            if (depth == 0 && t.Kind == K.Word && first != null && Starters.Contains(t.Text) && StartsNew(t.Text.ToLowerInvariant())) Flush();
            if (t.Kind != K.Space)
            {
                first ??= t.Kind == K.Word ? t.Text.ToLowerInvariant() : "";
                if (depth == 0)
                {
                    values |= t.Is("values");
                    select |= t.Is("select");
                    set |= t.Is("set");
                }
                prev = t;
            }
            cur.Add(t);
        }
        Flush();
        return stmts;

        bool StartsNew(string w)
        {
            if (first is "create" or "alter" || prev.Is("union") || prev.Is("all") || prev.Is("except") || prev.Is("intersect")) return false;
            return w switch
            {
                "select" => !(first is "insert" or "with" && !values && !select),
                "set" => !(first == "update" && !set),
                _ => true,
            };
        }

        void Flush()
        {
            if (cur.Any(t => t.Kind != K.Space)) stmts.Add(cur);
            cur = new();
            first = null;
            values = select = set = false;
            prev = default;
        }
    }

    /// <summary>Index of the next token after i that is not space, or Count.</summary>
    public static int Next(List<Tok> t, int i)
    {
        do i++; while (i < t.Count && t[i].Kind == K.Space);
        return i;
    }

    static int Prev(List<Tok> t, int i)
    {
        do i--; while (i >= 0 && t[i].Kind == K.Space);
        return i;
    }

    static bool IsAt(List<Tok> t, int i, Func<Tok, bool> test) => i >= 0 && i < t.Count && test(t[i]);

    /// <summary>Index of the ')' that closes the '(' at open.</summary>
    public static int Match(List<Tok> t, int open)
    {
        int depth = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].IsOp("(")) depth++;
            else if (t[i].IsOp(")") && --depth == 0) return i;
        }
        throw new TSqlException(102, "Incorrect syntax: missing ')'.");
    }

    /// <summary>The comma-separated arguments between the parentheses at open and close.</summary>
    static List<List<Tok>> Args(List<Tok> t, int open, int close)
    {
        var args = new List<List<Tok>> { new() };
        int depth = 0;
        for (int i = open + 1; i < close; i++)
        {
            if (t[i].IsOp("(")) depth++;
            else if (t[i].IsOp(")")) depth--;
            if (depth == 0 && t[i].IsOp(",")) args.Add(new());
            else args[^1].Add(t[i]);
        }
        return args;
    }

    /// <summary>The spelling each identifier has in the statement, by its lower-case form, so result
    /// columns keep the names the code wrote even though PostgreSQL folds them.</summary>
    public static Dictionary<string, string> Names(List<Tok> t)
    {
        var names = new Dictionary<string, string>();
        foreach (var x in t)
            if (x.Kind is K.Word or K.Ident) names.TryAdd(x.Text.ToLowerInvariant(), x.Text);
        return names;
    }

    /// <summary>Rewrites one statement in place into PostgreSQL.</summary>
    public static List<Tok> Rewrite(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].Kind != K.Word) continue;
            int n = Next(t, i);
            bool call = IsAt(t, n, x => x.IsOp("("));
            switch (t[i].Text.ToLowerInvariant())
            {
                case var w when Renamed.TryGetValue(w, out string? pg): t[i] = W(pg); break;
                case "clustered" or "nonclustered": t[i] = Blank; break;
                case "nvarchar" or "varchar" or "varbinary":
                    bool binary = t[i].Is("varbinary");
                    bool max = call && IsAt(t, Next(t, n), x => x.Is("max"));
                    t[i] = W(binary ? "bytea" : max ? "text" : "varchar");
                    if (call && (max || binary)) t.RemoveRange(n, Match(t, n) - n + 1);
                    break;
                case "identity":
                    t[i] = W("generated by default as identity");
                    if (call) t.RemoveRange(n, Match(t, n) - n + 1);
                    break;
                case "convert" when call: // CONVERT(type, expr[, style]) -> cast(expr as type)
                {
                    int close = Match(t, n);
                    var args = Args(t, n, close);
                    var cast = new List<Tok> { W("cast("), W("(") };
                    cast.AddRange(args[1]);
                    cast.Add(W(") as "));
                    cast.AddRange(args[0]);
                    cast.Add(W(")"));
                    t.RemoveRange(i, close - i + 1);
                    t.InsertRange(i, cast);
                    break;
                }
                case "dateadd" when call: // the date part is a keyword
                {
                    int part = Next(t, n);
                    if (IsAt(t, part, x => x.Kind == K.Word)) t[part] = new(K.Str, t[part].Text.ToLowerInvariant());
                    break;
                }
                case "count" when call: // COUNT is int in SQL Server, bigint in PostgreSQL
                    t.Insert(Match(t, n) + 1, W(" as int)"));
                    t[i] = W("cast(count");
                    break;
                case "top" when IsAt(t, Prev(t, i), x => x.Is("select") || x.Is("distinct") || x.Is("all")):
                {
                    int end = call ? Match(t, n) : n;
                    var limit = t.GetRange(n, end - n + 1);
                    t.RemoveRange(i, end - i + 1);
                    int j = i, depth = 0;
                    for (; j < t.Count; j++)
                    {
                        if (t[j].IsOp("(")) depth++;
                        else if (t[j].IsOp(")") && depth-- == 0) break;
                    }
                    t.Insert(j, W(" limit "));
                    t.InsertRange(j + 1, limit);
                    i--;
                    break;
                }
                case "nolock" when IsAt(t, Prev(t, i), x => x.IsOp("(")) && IsAt(t, n, x => x.IsOp(")")):
                {
                    int from = Prev(t, i);
                    if (IsAt(t, Prev(t, from), x => x.Is("with"))) from = Prev(t, from);
                    t.RemoveRange(from, n - from + 1);
                    t.Insert(from, Blank);
                    i = from;
                    break;
                }
            }
        }
        FixUpdateDeleteInsert(t);
        return t;
    }

    /// <summary>UPDATE alias SET ... FROM table alias WHERE -> UPDATE table alias SET ... WHERE;
    /// DELETE table -> DELETE FROM table; DELETE alias FROM table alias -> DELETE FROM table alias;
    /// INSERT table -> INSERT INTO table.</summary>
    static void FixUpdateDeleteInsert(List<Tok> t)
    {
        int verb = Next(t, -1), a = Next(t, verb);
        if (a >= t.Count) return;
        if (t[verb].Is("insert") && !t[a].Is("into")) t.Insert(a, W("into "));
        if (t[verb].Is("delete") && !t[a].Is("from"))
        {
            if (IsAt(t, Next(t, a), x => x.Is("from"))) t[a] = Blank;
            else t.Insert(a, W("from "));
        }
        if (!t[verb].Is("update") || t[a].Kind is not (K.Word or K.Ident) || !IsAt(t, Next(t, a), x => x.Is("set"))) return;
        int from = -1, depth = 0;
        for (int i = a; i < t.Count && from < 0; i++)
        {
            if (t[i].IsOp("(")) depth++;
            else if (t[i].IsOp(")")) depth--;
            else if (depth == 0 && t[i].Is("from")) from = i;
        }
        if (from < 0) return;
        int first = Next(t, from), last = first;
        while (IsAt(t, Next(t, last), x => x.IsOp("."))) last = Next(t, Next(t, last));
        int alias = Next(t, last);
        if (IsAt(t, alias, x => x.Is("as"))) alias = Next(t, alias);
        if (!IsAt(t, alias, x => x.Text.Equals(t[a].Text, StringComparison.OrdinalIgnoreCase))) return;
        if (Next(t, alias) < t.Count && !t[Next(t, alias)].Is("where")) return; // joins: left as they are
        var table = t.GetRange(first, last - first + 1);
        t.RemoveRange(from, alias - from + 1);
        t.Insert(a, Blank);
        t.InsertRange(a, table);
    }

    /// <summary>PostgreSQL text of a rewritten statement; var turns each @name into SQL text.</summary>
    public static string Render(IEnumerable<Tok> t, Func<Tok, string> var)
    {
        var sb = new StringBuilder();
        foreach (var x in t)
            sb.Append(x.Kind switch
            {
                K.Ident => "\"" + x.Text.ToLowerInvariant().Replace("\"", "\"\"") + "\"",
                K.Str => "'" + x.Text + "'",
                K.Var => var(x),
                _ => x.Text,
            });
        return sb.ToString();
    }
}
