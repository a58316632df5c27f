// Stands in for SQL Server (the VSA database): T-SQL statement → SQLite text. Token passes for the statement
// forms (names, TOP, INSERT without INTO / with a parenthesised SELECT, UPDATE .. FROM, CREATE TABLE types,
// IDENTITY, ALTER TABLE ADD) and a table of function rewrites (ISNULL, DATEADD, CONVERT, SCOPE_IDENTITY).
// To add a form: a new pass in Prepare, or an entry in Rewrites.
using System.Text;

namespace SqlServerStandIn;

public static class Translator
{
    static string Q(string s) => "'" + s.Replace(" ", "").Replace("'", "''") + "'";

    /// <summary>T-SQL function → SQLite text, given the translated arguments.</summary>
    public static readonly Dictionary<string, Func<string[], string>> Rewrites = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ISNULL"] = a => $"ifnull({a[0]}, {a[1]})",
        ["DATEADD"] = a => $"dateadd({Q(a[0])}, {a[1]}, {a[2]})",
        ["DATEDIFF"] = a => $"datediff({Q(a[0])}, {a[1]}, {a[2]})",
        ["CONVERT"] = a => a.Length > 2 ? $"convert({Q(a[0])}, {a[1]}, {a[2]})" : $"convert({Q(a[0])}, {a[1]})",
        ["SCOPE_IDENTITY"] = _ => "last_insert_rowid()",
    };

    static readonly HashSet<string> Clause = new(StringComparer.OrdinalIgnoreCase)
    { "FROM", "INTO", "WHERE", "GROUP", "HAVING", "ORDER", "UNION", "LIMIT", "JOIN", "INNER", "LEFT", "CROSS", "OUTER", "ON", "AS",
      "END", "NULL", "SET", "VALUES", "SELECT", "AND", "OR", "NOT" };

    // ================= statement passes =================

    public static List<Tok> Prepare(List<Tok> t) => UpdateFrom(InsertFix(Top(DottedNames(t))));

    static List<Tok> DottedNames(List<Tok> t)
    {
        var r = new List<Tok>();
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            if (!x.Name || i + 1 >= t.Count || !t[i + 1].P(".")) { r.Add(x); continue; }
            var parts = new List<Tok> { x };
            int j = i + 1;
            while (j + 1 < t.Count && t[j].P(".") && (t[j + 1].Name || t[j + 1].P("*"))) { parts.Add(t[j + 1]); j += 2; }
            // the name resolved as Names does: dropped parts go, a joined "Hermes.x" becomes one quoted name
            var names = Names.Resolve(parts.Select(p => p.T).ToList());
            parts = parts.GetRange(parts.Count - names.Count, names.Count);
            if (parts[0].T != names[0]) parts[0] = new Tok('q', names[0]);
            for (int k = 0; k < parts.Count; k++)
            {
                if (k > 0) r.Add(new Tok('p', "."));
                r.Add(parts[k]);
            }
            i = j - 1;
        }
        return r;
    }

    /// <summary>SELECT TOP n / TOP (n) → LIMIT n at the end of that SELECT (statement or sub-query).</summary>
    static List<Tok> Top(List<Tok> t)
    {
        var r = new List<Tok>();
        var pend = new List<(int Depth, List<Tok> Limit)>();
        int d = 0;
        void Flush(int depth)
        {
            for (int k = pend.Count - 1; k >= 0; k--)
                if (pend[k].Depth == depth)
                {
                    r.Add(new Tok('w', "LIMIT"));
                    r.Add(new Tok('p', "("));
                    r.AddRange(pend[k].Limit);
                    r.Add(new Tok('p', ")"));
                    pend.RemoveAt(k);
                }
        }
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            if (x.P("(")) d++;
            else if (x.P(")")) { Flush(d); d--; }
            else if (x.Is("TOP") && r.Count > 0 && r[^1].Is("SELECT") && i + 1 < t.Count)
            {
                List<Tok> lim;
                // TOP n PERCENT and TOP n WITH TIES are not recognised: only the count becomes
                // LIMIT, and PERCENT or WITH TIES stay in the select list, whereas SQL Server
                // returns that share of the rows or the tied rows.
                if (t[i + 1].P("(")) { int c = Session.Match(t, i + 1); lim = t.GetRange(i + 2, c - i - 2); i = c; }
                else { lim = new List<Tok> { t[i + 1] }; i++; }
                pend.Add((d, lim));
                continue;
            }
            r.Add(x);
        }
        Flush(0);
        return r;
    }

    /// <summary>INSERT t → INSERT INTO t; INSERT INTO t (cols) (SELECT ...) → without the parentheses.</summary>
    static List<Tok> InsertFix(List<Tok> t)
    {
        if (!t[0].Is("INSERT")) return t;
        t = new List<Tok>(t);
        if (t.Count > 1 && !t[1].Is("INTO")) t.Insert(1, new Tok('w', "INTO"));
        int p = 3;
        if (p < t.Count && t[p].P("(") && !(p + 1 < t.Count && t[p + 1].Is("SELECT"))) p = Session.Match(t, p) + 1;
        if (p < t.Count && t[p].P("(") && p + 1 < t.Count && t[p + 1].Is("SELECT"))
        {
            int c = Session.Match(t, p);
            if (c == t.Count - 1) { t.RemoveAt(c); t.RemoveAt(p); }
        }
        return t;
    }

    /// <summary>UPDATE t SET .. FROM t a JOIN b ON cond [WHERE w] → UPDATE t AS a SET .. FROM b WHERE (cond) AND (w).</summary>
    static List<Tok> UpdateFrom(List<Tok> t)
    {
        if (!t[0].Is("UPDATE") || t.Count < 4) return t;
        int set = Session.TopLevel(t, 1, "SET"), from = set < 0 ? -1 : Session.TopLevel(t, set, "FROM");
        if (from < 0 || from + 3 >= t.Count || !t[from + 3].Is("JOIN") || !t[1].T.Equals(t[from + 1].T, StringComparison.OrdinalIgnoreCase)) return t;
        int on = Session.TopLevel(t, from, "ON"), where = Session.TopLevel(t, from, "WHERE"), end = where < 0 ? t.Count : where;
        if (on < 0) return t;
        var r = new List<Tok> { t[0], t[1], new Tok('w', "AS"), t[from + 2] };
        r.AddRange(t.GetRange(set, from - set));
        r.Add(new Tok('w', "FROM"));
        r.AddRange(t.GetRange(from + 4, on - from - 4));
        var conds = new List<List<Tok>> { t.GetRange(on + 1, end - on - 1) };
        if (where >= 0) conds.Add(t.GetRange(where + 1, t.Count - where - 1));
        for (int i = 0; i < conds.Count; i++)
        {
            r.Add(new Tok('w', i == 0 ? "WHERE" : "AND"));
            r.Add(new Tok('p', "("));
            r.AddRange(conds[i]);
            r.Add(new Tok('p', ")"));
        }
        return r;
    }

    // ================= emitting SQLite text =================

    public static string Statement(List<Tok> t, Func<string, bool> isVar, out HashSet<string> used)
    {
        used = new HashSet<string>();
        return Emit(t, isVar, used);
    }

    public static string Emit(List<Tok> t, Func<string, bool> isVar, HashSet<string> used)
    {
        var sb = new StringBuilder();
        Tok prev = null;
        bool prevText = false; // the operand before a '+' is text: '+' concatenates
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            string s = null;
            bool text = IsText(t, i);
            if (x.Name && i + 1 < t.Count && t[i + 1].P("("))
            {
                int close = Session.Match(t, i + 1);
                var args = Args(t, i + 2, close);
                if (Engine.Funcs.TryGetValue(x.T, out var fn)) s = Inline(fn, args.Select(a => Emit(a, isVar, used)).ToList(), isVar, used);
                else if (x.Is("CAST"))
                {
                    var inner = t.GetRange(i + 2, close - i - 2);
                    int asAt = Session.TopLevel(inner, 0, "AS");
                    s = $"convert({Q(string.Concat(inner.Skip(asAt + 1).Select(y => y.T)))}, {Emit(inner.GetRange(0, asAt), isVar, used)})";
                }
                else if (x.K == 'w' && Rewrites.TryGetValue(x.T, out var rw))
                    s = rw(args.Select(a => Emit(a, isVar, used)).ToArray());
                if (s != null) { Append(sb, prev, x, s); prev = x; prevText = text; i = close; continue; }
            }
            Tok next = i + 1 < t.Count ? t[i + 1] : null;
            s = x.K switch
            {
                'q' => "\"" + x.T.Replace("\"", "\"\"") + "\"",
                's' => "'" + x.T.Replace("'", "''") + "'",
                'v' => Variable(x.T, isVar, used),
                'w' => x.Is("CURRENT_TIMESTAMP") ? "getdate()" : x.T,
                'p' => x.T == "+" && (prevText || IsText(t, i + 1)) ? "||" : x.T,
                _ => x.T,
            };
            Append(sb, prev, x, s);
            prev = x;
            prevText = text;
        }
        return sb.ToString();
    }

    static readonly HashSet<string> TextFunctions = new(StringComparer.OrdinalIgnoreCase)
    { "REPLACE", "NEWID" };

    /// <summary>Whether the operand starting at t[i] is text (a string literal, a text function, CONVERT/CAST to a char type).</summary>
    static bool IsText(List<Tok> t, int i)
    {
        if (i >= t.Count) return false;
        if (t[i].K == 's') return true;
        if (t[i].K != 'w' || i + 1 >= t.Count || !t[i + 1].P("(")) return false;
        if (TextFunctions.Contains(t[i].T)) return true;
        string type = null;
        if (t[i].Is("CONVERT") && i + 2 < t.Count) type = t[i + 2].T;
        if (t[i].Is("CAST"))
        {
            int close = Session.Match(t, i + 1), a = t.FindLastIndex(close - 1, close - i - 1, y => y.Is("AS"));
            if (a > 0) type = t[a + 1].T;
        }
        return type != null && Values.TypeOf(type, out _) == SqlT.String;
    }

    static void Append(StringBuilder sb, Tok prev, Tok x, string s)
    {
        if (sb.Length > 0 && !x.P(".") && !(prev != null && prev.P("."))) sb.Append(' ');
        sb.Append(s);
    }

    static string Variable(string v, Func<string, bool> isVar, HashSet<string> used)
    {
        if (v == "@@rowcount") return "changes()";
        if (!isVar(v)) throw new SqlError(137, $"Must declare the scalar variable \"{v}\".", 15);
        used.Add(v);
        return v;
    }

    /// <summary>A user function call: its body with the arguments in place of its parameters, as a sub-query/expression.</summary>
    static string Inline(Routine fn, List<string> args, Func<string, bool> isVar, HashSet<string> used)
    {
        var body = fn.Body.Select(b =>
        {
            int k = b.K == 'v' ? fn.Params.FindIndex(p => p.Name == b.T) : -1;
            return k < 0 ? b : new Tok('r', "(" + (k < args.Count ? args[k] : "NULL") + ")");
        }).ToList();
        return "(" + Emit(Prepare(body), isVar, used) + ")";
    }

    public static List<List<Tok>> Args(List<Tok> t, int a, int b)
    {
        var l = new List<List<Tok>>();
        if (a >= b) return l;
        int d = 0, s = a;
        for (int i = a; i < b; i++)
        {
            if (t[i].P("(")) d++;
            else if (t[i].P(")")) d--;
            else if (d == 0 && t[i].P(",")) { l.Add(t.GetRange(s, i - s)); s = i + 1; }
        }
        l.Add(t.GetRange(s, b - s));
        return l;
    }

    // ================= DDL =================

    public static IEnumerable<string> Ddl(List<Tok> t, bool loading)
    {
        Func<string, bool> any = _ => true;
        string ifNot = loading ? "IF NOT EXISTS " : "";
        if (t[0].Is("CREATE") && t.Count > 1)
        {
            if (t[1].Is("TABLE")) { yield return CreateTable(t, ifNot); yield break; }
            // CREATE SCHEMA yields no statement, so no schema is made, whereas SQL Server creates
            // it.
            if (t[1].Is("SCHEMA")) yield break;
            if (t[1].Is("VIEW"))
            {
                int asAt = Session.TopLevel(t, 1, "AS");
                yield return $"CREATE VIEW {ifNot}{Emit(t.GetRange(2, asAt - 2), any, new())} AS {Emit(t.GetRange(asAt + 1, t.Count - asAt - 1), any, new())}";
                yield break;
            }
        }
        if (t[0].Is("ALTER") && t.Count > 3 && t[1].Is("TABLE") && t[3].Is("ADD"))
        {
            string table = Emit(t.GetRange(2, 1), any, new());
            foreach (var def in Args(t, 4, t.Count)) yield return $"ALTER TABLE {table} ADD COLUMN {ColumnDef(def)}";
            yield break;
        }
        if (t[0].Is("DROP") && t.Count > 2 && t[1].Is("TABLE"))
        {
            foreach (var name in Args(t, 2, t.Count)) yield return $"DROP TABLE {Emit(name, any, new())}";
            yield break;
        }
        yield return Emit(t, any, new());
    }

    static string CreateTable(List<Tok> t, string ifNot)
    {
        Func<string, bool> any = _ => true;
        int open = t.FindIndex(x => x.P("(")), close = Session.Match(t, open);
        string name = Emit(t.GetRange(2, open - 2), any, new());
        return $"CREATE TABLE {ifNot}{name} ({string.Join(", ", Args(t, open + 1, close).Select(ColumnDef))})";
    }

    static string ColumnDef(List<Tok> d)
    {
        Func<string, bool> any = _ => true;
        string name = Emit(d.GetRange(0, 1), any, new());
        int i = 1;
        string type = d[i++].T, args = "";
        if (i < d.Count && d[i].P("(")) { int c = Session.Match(d, i); args = string.Concat(d.GetRange(i + 1, c - i - 1).Select(x => x.T)); i = c + 1; }
        bool identity = false;
        var cons = new List<string>();
        while (i < d.Count)
        {
            var x = d[i++];
            // Column words other than IDENTITY, NOT, NULL, PRIMARY and DEFAULT are passed over
            // without output, so UNIQUE, CHECK, REFERENCES and similar constraints are not applied
            // here, unlike SQL Server.
            switch (x.Up)
            {
                // The seed and increment in parentheses are skipped: values come from SQLite's
                // AUTOINCREMENT, normally starting at 1 and stepping by 1, whereas SQL Server
                // starts at the seed and steps by the increment.
                case "IDENTITY": identity = true; if (i < d.Count && d[i].P("(")) i = Session.Match(d, i) + 1; break;
                case "NOT": cons.Add("NOT NULL"); i++; break;
                case "NULL": cons.Add("NULL"); break;
                case "PRIMARY": i++; cons.Add("PRIMARY KEY"); break;
                // Every token after DEFAULT becomes the default expression, so a constraint
                // written after it, as in DEFAULT 0 NOT NULL, which SQL Server accepts, ends up
                // inside the expression.
                case "DEFAULT": cons.Add("DEFAULT (" + Emit(Prepare(d.GetRange(i, d.Count - i)), any, new()) + ")"); i = d.Count; break; // the last of a column's words
            }
        }
        // An IDENTITY column is emitted as an INTEGER PRIMARY KEY whatever its declared type and
        // other constraints, whereas in SQL Server it keeps its type and is a key only when
        // declared as one.
        if (identity) return name + " INTEGER PRIMARY KEY AUTOINCREMENT";
        return (name + " " + SqliteType(type, args) + " " + string.Join(" ", cons)).TrimEnd();
    }

    /// <summary>A T-SQL column type as an SQLite declared type that keeps the T-SQL name (for result typing) and the right affinity.</summary>
    public static string SqliteType(string type, string args)
    {
        string t = type.ToLowerInvariant(), a = args.Equals("max", StringComparison.OrdinalIgnoreCase) ? "" : args;
        string withArgs = a == "" ? t : $"{t}({a})";
        switch (t)
        {
            case "numeric": return $"{t} text({a})";
            case "varchar": case "nchar": case "nvarchar": case "ntext": return withArgs + " COLLATE NOCASE";
            case "uniqueidentifier": return "uniqueidentifier COLLATE GUIDCMP";
            default: return withArgs;
        }
    }

    // ================= result shape =================

    /// <summary>The main SELECT's items: their names ("" for an unnamed expression), T-SQL type hints, and hidden
    /// columns added to learn the declared type of a column inside ISNULL/COALESCE/MAX/SUM (SUM of a bigint is a bigint).</summary>
    public sealed class ResultShape
    {
        public List<Tok> Tokens;
        public List<int> Hidden = new();
        public List<string> Hints = new(), Names = new();
        public int Prefix, Suffix;
        public bool Star;
        public int ItemOf(int col, int shown)
        {
            if (!Star) return col < Names.Count ? col : -1;
            if (col < Prefix) return col;
            int fromEnd = shown - col;
            return fromEnd <= Suffix ? Names.Count - fromEnd : -1;
        }
        public string Hint(int col, int shown) { int i = ItemOf(col, shown); return i >= 0 ? Hints[i] : null; }
        public string NameOf(int col, int shown) { int i = ItemOf(col, shown); return i >= 0 ? Names[i] : null; }
    }

    public static ResultShape Shape(List<Tok> t, Func<string, string> varType)
    {
        var shape = new ResultShape { Tokens = t };
        int sel = t[0].Is("SELECT") ? 0 : -1;
        if (t[0].Is("WITH")) sel = Session.TopLevel(t, 1, "SELECT");
        if (sel < 0) return shape;
        int p = sel + 1;
        bool distinct = p < t.Count && t[p].Is("DISTINCT");
        if (distinct) p++;
        int end = p, d = 0;
        for (; end < t.Count; end++)
        {
            if (t[end].P("(")) d++;
            else if (t[end].P(")")) d--;
            else if (d == 0 && t[end].K == 'w' && (t[end].Is("FROM") || t[end].Is("WHERE") || t[end].Is("GROUP") || t[end].Is("HAVING")
                     || t[end].Is("ORDER") || t[end].Is("UNION") || t[end].Is("LIMIT"))) break;
        }
        bool compound = Session.TopLevel(t, end, "UNION") >= 0;
        var items = Args(t, p, end);
        var outItems = new List<List<Tok>>();
        var hidden = new List<List<Tok>>();
        for (int k = 0; k < items.Count; k++)
        {
            var it = items[k];
            List<Tok> expr = it;
            string name = "";
            if (it.Count >= 3 && it[^2].Is("AS")) { name = it[^1].T; expr = it.GetRange(0, it.Count - 2); }
            else if (it.Count >= 2 && it[^1].Name && !it[^2].P(".") && !Clause.Contains(it[^1].T) && (it[^2].P(")") || it[^2].Name || it[^2].K is 'n' or 's' or 'v'))
            { name = it[^1].T; expr = it.GetRange(0, it.Count - 1); }
            else if (IsColumn(expr)) name = null;
            if (expr.Count > 0 && expr[^1].P("*")) { name = null; if (!shape.Star) shape.Prefix = k; shape.Star = true; shape.Suffix = -1; }
            shape.Suffix++;
            outItems.Add(it);
            string hint = HintOf(expr, varType);
            shape.Hints.Add(hint);
            shape.Names.Add(name);
            if (hint == null && !distinct && !compound && expr.Count > 3 && expr[0].K == 'w' && expr[1].P("(")
                && (expr[0].Is("ISNULL") || expr[0].Is("COALESCE") || expr[0].Is("MAX") || expr[0].Is("SUM")))
            {
                var first = Args(expr, 2, Session.Match(expr, 1))[0];
                if (first.Count > 3 && first[0].Is("SUM") && first[1].P("(")) first = Args(first, 2, Session.Match(first, 1))[0]; // ISNULL(SUM(col), 0)
                if (IsColumn(first)) { shape.Hidden.Add(k); hidden.Add(first); }
            }
        }
        // WITH x AS (SELECT ...) SELECT * FROM x: the columns are typed as the CTE's items (SQLite declares no type for an expression)
        if (shape.Star && items.Count == 1 && t[0].Is("WITH") && t.Count > 4 && t[2].Is("AS") && t[3].P("(") && Session.Match(t, 3) == sel - 1)
        {
            var cte = Shape(t.GetRange(4, sel - 5), varType);
            if (!cte.Star) { shape.Star = false; shape.Hints = cte.Hints; shape.Names = cte.Names; }
        }
        if (!shape.Star) shape.Prefix = items.Count;
        var r = t.GetRange(0, p);
        for (int k = 0; k < outItems.Count; k++) { if (k > 0) r.Add(new Tok('p', ",")); r.AddRange(outItems[k]); }
        foreach (var h in hidden) { r.Add(new Tok('p', ",")); r.AddRange(h); }
        r.AddRange(t.GetRange(end, t.Count - end));
        shape.Tokens = r;
        return shape;
    }

    static bool IsColumn(List<Tok> e) =>
        e.Count == 1 && e[0].Name && !Clause.Contains(e[0].T) && !e[0].Is("CURRENT_TIMESTAMP") || e.Count == 3 && e[0].Name && e[1].P(".") && e[2].Name;

    static string HintOf(List<Tok> e, Func<string, string> varType)
    {
        if (e.Count == 0) return null;
        if (e.Count == 1)
            return e[0].K switch
            {
                'v' => varType(e[0].T),
                's' => "varchar",
                'n' => e[0].T.All(char.IsDigit) ? (long.Parse(e[0].T) <= int.MaxValue ? "int" : "bigint") : null,
                'w' => e[0].Is("CURRENT_TIMESTAMP") ? "datetime" : null,
                _ => null,
            };
        if (e.Any(x => x.Is("OVER"))) return e[0].Is("ROW_NUMBER") ? "bigint" : null;
        if (e.Count >= 3 && e[0].P("(") && Session.Match(e, 0) == e.Count - 1) return HintOf(e.GetRange(1, e.Count - 2), varType);
        if (!(e[0].K == 'w' && e[1].P("(") && Session.Match(e, 1) == e.Count - 1)) return null;
        var args = Args(e, 2, e.Count - 1);
        switch (e[0].Up)
        {
            case "CAST":
                {
                    var inner = e.GetRange(2, e.Count - 3);
                    int asAt = Session.TopLevel(inner, 0, "AS");
                    return asAt < 0 ? null : string.Concat(inner.Skip(asAt + 1).Select(x => x.T));
                }
            case "CONVERT": return string.Concat(args[0].Select(x => x.T));
            case "COUNT": return "int";
            case "SCOPE_IDENTITY": return "numeric(38,0)";
            // DATEADD is always typed datetime here, whereas SQL Server returns the type of its
            // date argument, such as date or datetime2.
            case "GETDATE": case "GETUTCDATE": case "DATEADD": return "datetime";
            case "DATEDIFF": case "LEN": return "int";
            case "NEWID": return "uniqueidentifier";
            // COALESCE takes the type of its first argument here, whereas SQL Server gives it the
            // highest-precedence type among all its arguments.
            case "ISNULL": case "COALESCE": case "MAX": return HintOf(args[0], varType);
        }
        return null;
    }
}
