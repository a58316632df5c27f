// Stands in for SQL Server (the VSA database): the T-SQL side of the stand-in. Splits a batch into statements,
// runs the control flow itself (DECLARE, SET @v =, SELECT @v =, IF/ELSE, BEGIN/END, EXEC, RETURN), keeps the
// client's transactions and translates each statement to SQLite. Only the T-SQL forms the project's statements
// use are translated; a new form goes into Translate (token passes) or into Rewrites (a function call → SQLite text).
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>A token: w word, q quoted name, s string, n number, v @variable, p punctuation, r raw SQLite text.</summary>
public sealed class Tok
{
    public readonly char K;
    public readonly string T;
    public Tok(char k, string t) { K = k; T = t; }
    public bool Is(string w) => K == 'w' && T.Equals(w, StringComparison.OrdinalIgnoreCase);
    public bool P(string p) => K == 'p' && T == p;
    public bool Name => K == 'w' || K == 'q';
    public string Up => K == 'w' ? T.ToUpperInvariant() : "";
    public override string ToString() => T;

    public static List<Tok> Lex(string s)
    {
        var l = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
            if (c == '\'' || (c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'')
            {
                if (c != '\'') i++;
                l.Add(new Tok('s', Quoted(s, ref i, '\'')));
                continue;
            }
            if (c == '[' || c == '"') { l.Add(new Tok('q', Quoted(s, ref i, c == '[' ? ']' : '"'))); continue; }
            int j = i + 1;
            if (c == '@')
            {
                while (j < n && (char.IsLetterOrDigit(s[j]) || "_@#$".IndexOf(s[j]) >= 0)) j++;
                l.Add(new Tok('v', s.Substring(i, j - i).ToLowerInvariant()));
            }
            else if (char.IsDigit(c) || c == '.' && j < n && char.IsDigit(s[j]))
            {
                while (j < n && (char.IsDigit(s[j]) || s[j] == '.' || (s[j] == 'e' || s[j] == 'E') && j + 1 < n && (char.IsDigit(s[j + 1]) || s[j + 1] == '-' || s[j + 1] == '+') || (s[j] == '-' || s[j] == '+') && (s[j - 1] == 'e' || s[j - 1] == 'E'))) j++;
                string num = s.Substring(i, j - i);
                // a whole number past 64 bits (a 26-digit agent GUID) is kept exact as the parameters are: as text
                l.Add(num.Length > 18 && num.All(char.IsDigit) ? new Tok('s', num) : new Tok('n', num));
            }
            else if (char.IsLetter(c) || c == '_')
            {
                while (j < n && (char.IsLetterOrDigit(s[j]) || "_@#$".IndexOf(s[j]) >= 0)) j++;
                l.Add(new Tok('w', s.Substring(i, j - i)));
            }
            else
            {
                string two = j < n ? s.Substring(i, 2) : "";
                if (two is "<>" or "!=" or "<=" or ">=") j++;
                l.Add(new Tok('p', s.Substring(i, j - i)));
            }
            i = j;
        }
        return l;
    }

    static string Quoted(string s, ref int i, char close)
    {
        var sb = new StringBuilder();
        i++;
        while (i < s.Length)
        {
            if (s[i] == close)
            {
                if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                i++;
                return sb.ToString();
            }
            sb.Append(s[i++]);
        }
        throw new SqlError(105, "Unclosed quotation mark after the character string '" + sb + "'.", 15);
    }
}

/// <summary>Object names: database and dbo parts dropped, the Hermes schema kept in the name ("Hermes.Event").</summary>
public static class Names
{
    public static string Normalize(string name)
    {
        var parts = Tok.Lex(name).Where(t => !t.P(".")).Select(t => t.T).ToList();
        var r = Resolve(parts);
        return string.Join(".", r);
    }

    /// <summary>Parts of a dotted name, resolved.</summary>
    public static List<string> Resolve(List<string> parts)
    {
        var p = new List<string>(parts);
        // The tempdb and dbo parts are dropped, so a tempdb object shares one namespace with the
        // other objects in the same SQLite database. In SQL Server, tempdb is a separate database.
        if (p.Count >= 3 && p[0].Equals("tempdb", StringComparison.OrdinalIgnoreCase)) p.RemoveAt(0);
        if (p.Count >= 2 && p[0].Equals("dbo", StringComparison.OrdinalIgnoreCase)) p.RemoveAt(0);
        if (p.Count >= 2 && p[0].Equals("Hermes", StringComparison.OrdinalIgnoreCase)) { p[1] = "Hermes." + p[1]; p.RemoveAt(0); }
        return p;
    }
}

/// <summary>One batch's statements, run against one SQLite connection.</summary>
public sealed class Session : IDisposable
{
    sealed class Var { public string Type; public object Value; }
    sealed class ReturnSignal : Exception { public object Value; }
    abstract record Node;
    sealed record Sql(List<Tok> T) : Node;
    sealed record Block(List<Node> Body) : Node;
    sealed record If(List<Tok> Cond, Node Then, Node Else) : Node;
    sealed record Declare(List<(string Name, string Type)> Vars) : Node;
    sealed record Assign(List<(string Var, List<Tok> Expr)> Items, List<Tok> Rest) : Node;
    sealed record Exec(string Ret, string Proc, List<(string Name, List<Tok> Expr)> Args, List<Tok> Dynamic) : Node;
    sealed record Return(List<Tok> Expr) : Node;
    sealed record Define(List<Tok> T) : Node;

    public bool Loading;
    readonly SqliteConnection db;
    readonly IResultSink sink;
    Dictionary<string, Var> vars = new();
    int tranCount;
    long rowCount;

    public Session(IResultSink sink) { this.sink = sink; db = Engine.Open(); }
    public void Dispose() => db.Dispose();
    public void Interrupt() => SQLitePCL.raw.sqlite3_interrupt(db.Handle);

    // ================= entry points =================

    public void Execute(string sql, List<Param> pars)
    {
        vars = new Dictionary<string, Var>();
        if (pars != null)
            foreach (var p in pars)
                vars[Param(p.Name)] = new Var { Type = p.Type, Value = Values.ToDb(p.Value) };
        try { RunAll(Parse(Tok.Lex(sql))); }
        catch (ReturnSignal) { }
    }

    public object ExecProc(string name, List<Param> pars)
    {
        vars = new Dictionary<string, Var>();
        var args = new List<(string, object)>();
        foreach (var p in pars) args.Add((p.Name.Length > 0 ? Param(p.Name) : null, Values.ToDb(p.Value)));
        return Call(string.Join(".", Names.Resolve(name.Split('.').ToList())), args);
    }

    public void Tran(string what)
    {
        if (what == "BEGIN")
        {
            if (tranCount++ == 0) { Run("BEGIN IMMEDIATE"); sink?.TranChanged("BEGIN"); }
        }
        else if (tranCount == 0)
            throw new SqlError(what == "COMMIT" ? 3902 : 3903, $"The {what} TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        else if (what == "ROLLBACK" || --tranCount == 0)
        {
            tranCount = 0;
            Run(what);
            sink?.TranChanged(what);
        }
    }

    static string Param(string n) => (n.StartsWith("@") ? n : "@" + n).ToLowerInvariant();

    // ================= parsing into statements =================

    static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "BEGIN", "END", "EXEC", "CREATE", "DROP", "ALTER", "RETURN", "WITH",
    };

    static List<Node> Parse(List<Tok> t)
    {
        var l = new List<Node>();
        int i = 0;
        while (i < t.Count)
        {
            var n = Stmt(t, ref i);
            if (n != null) l.Add(n);
        }
        return l;
    }

    static Node Stmt(List<Tok> t, ref int i)
    {
        var k = t[i];
        int s = i;
        switch (k.Up)
        {
            case "":
                if (k.P(";")) { i++; return null; }
                break;
            case "BEGIN":
                {
                    i++;
                    var body = new List<Node>();
                    while (i < t.Count && !t[i].Is("END"))
                    {
                        var n = Stmt(t, ref i);
                        if (n != null) body.Add(n);
                    }
                    if (i >= t.Count) throw new SqlError(102, "Incorrect syntax near 'BEGIN'.", 15);
                    i++;
                    return new Block(body);
                }
            case "IF":
                {
                    i = Scan(t, i + 1, false);
                    var cond = t.GetRange(s + 1, i - s - 1);
                    var then = NonNull(t, ref i);
                    while (i < t.Count && t[i].P(";")) i++;
                    Node els = null;
                    if (i < t.Count && t[i].Is("ELSE")) { i++; els = NonNull(t, ref i); }
                    return new If(cond, then, els);
                }
            case "DECLARE":
                {
                    var list = new List<(string, string)>();
                    i++;
                    // An initial value in DECLARE (DECLARE @x int = 5) is not read here. The loop
                    // stops at '='. SQL Server assigns such a value when the variable is declared.
                    while (i < t.Count && t[i].K == 'v')
                    {
                        string name = t[i++].T;
                        int ts = i++;
                        if (i < t.Count && t[i].P("(")) i = Match(t, i) + 1;
                        string type = Join(t, ts, i).Replace(" ", "");
                        if (type.Equals("TABLE", StringComparison.OrdinalIgnoreCase)) throw new SqlError(50000, "table variables are not supported by the stand-in");
                        list.Add((name, type));
                        if (i < t.Count && t[i].P(",")) i++; else break;
                    }
                    return new Declare(list);
                }
            case "SET":
                if (i + 2 < t.Count && t[i + 1].K == 'v' && t[i + 2].P("="))
                {
                    string v = t[i + 1].T;
                    i = Scan(t, i + 3, false);
                    return new Assign(new List<(string, List<Tok>)> { (v, t.GetRange(s + 3, i - s - 3)) }, new List<Tok>());
                }
                break;
            case "SELECT":
                int a0 = i + 1;
                if (a0 + 1 < t.Count && t[a0].K == 'v' && t[a0 + 1].P("="))
                {
                    i = Stmt0(t, i);
                    var items = new List<(string, List<Tok>)>();
                    int p = a0, rest = i;
                    while (p < i)
                    {
                        string v = t[p].T;
                        int e = p + 2, d = 0;
                        for (; e < i; e++)
                        {
                            if (t[e].P("(")) d++; else if (t[e].P(")")) d--;
                            else if (d == 0 && (t[e].P(",") || t[e].Is("FROM") || t[e].Is("WHERE") || t[e].Is("ORDER") || t[e].Is("GROUP"))) break;
                        }
                        items.Add((v, t.GetRange(p + 2, e - p - 2)));
                        if (e < i && t[e].P(",")) p = e + 1; else { rest = e; break; }
                    }
                    return new Assign(items, t.GetRange(rest, i - rest));
                }
                break;
            case "EXEC":
                {
                    i++;
                    if (i < t.Count && t[i].P("("))
                    {
                        int e = Match(t, i);
                        var dyn = t.GetRange(i + 1, e - i - 1);
                        i = e + 1;
                        return new Exec(null, null, null, dyn);
                    }
                    string ret = null;
                    if (i + 1 < t.Count && t[i].K == 'v' && t[i + 1].P("=")) { ret = t[i].T; i += 2; }
                    int ns = i;
                    while (i < t.Count && (t[i].Name || t[i].P(".")) && !(i > ns && !t[i - 1].P(".") && !t[i].P("."))) i++;
                    string proc = string.Join(".", Names.Resolve(t.GetRange(ns, i - ns).Where(x => !x.P(".")).Select(x => x.T).ToList()));
                    var args = new List<(string, List<Tok>)>();
                    int end = Scan(t, i, false);
                    while (i < end)
                    {
                        string name = null;
                        if (i + 1 < end && t[i].K == 'v' && t[i + 1].P("=")) { name = t[i].T; i += 2; }
                        int e = Scan(t, i, true);
                        args.Add((name, t.GetRange(i, e - i)));
                        i = e < end && t[e].P(",") ? e + 1 : e;
                    }
                    return new Exec(ret, proc, args, null);
                }
            case "RETURN":
                i = Scan(t, i + 1, false);
                return new Return(t.GetRange(s + 1, i - s - 1));
            case "CREATE":
                if (At(t, i + 1, "PROCEDURE") || At(t, i + 1, "FUNCTION"))
                {
                    // CREATE PROCEDURE or FUNCTION is accepted at any point in the batch and takes
                    // every remaining token as its definition. SQL Server requires it to be the
                    // first statement of the batch and otherwise raises error 111.
                    i = t.Count;
                    return new Define(t.GetRange(s, t.Count - s));
                }
                break;
        }
        i = Stmt0(t, i);
        var stmt = t.GetRange(s, i - s);
        if (i < t.Count && t[i].P(";")) i++;
        return new Sql(stmt);
    }

    static Node NonNull(List<Tok> t, ref int i)
    {
        while (i < t.Count)
        {
            var n = Stmt(t, ref i);
            if (n != null) return n;
        }
        throw new SqlError(102, "Incorrect syntax near the end of the batch.", 15);
    }

    static bool At(List<Tok> t, int i, string w) => i < t.Count && t[i].Is(w);

    public static int Match(List<Tok> t, int open)
    {
        int d = 0;
        for (int j = open; j < t.Count; j++)
        {
            if (t[j].P("(")) d++;
            else if (t[j].P(")") && --d == 0) return j;
        }
        throw new SqlError(102, "Incorrect syntax: missing ')'.", 15);
    }

    /// <summary>End of an expression: a statement keyword, ';' (or ',' when asked) at the top level, CASE..END kept whole.</summary>
    static int Scan(List<Tok> t, int i, bool comma)
    {
        int d = 0, cases = 0;
        for (; i < t.Count; i++)
        {
            var x = t[i];
            if (x.P("(")) d++;
            else if (x.P(")")) d--;
            else if (d > 0) continue;
            else if (x.P(";") || comma && x.P(",")) return i;
            else if (x.Is("CASE")) cases++;
            else if (x.Is("END") && cases > 0) cases--;
            else if (x.Is("ELSE") && cases > 0) continue;
            else if (x.K == 'w' && Starters.Contains(x.T)) return i;
        }
        return i;
    }

    /// <summary>End of a DML/DDL statement: the next statement keyword at the top level, allowing INSERT..SELECT,
    /// UPDATE..SET, UNION SELECT, WITH..SELECT, CREATE VIEW..SELECT.</summary>
    static int Stmt0(List<Tok> t, int i)
    {
        string k = t[i].Up;
        bool view = k == "CREATE" && At(t, i + 1, "VIEW"), sawSel = k == "SELECT", sawSet = false, sawValues = false, sawMain = k != "WITH";
        int d = 0, cases = 0;
        for (int j = i + 1; j < t.Count; j++)
        {
            var x = t[j];
            if (x.P("(")) { d++; continue; }
            if (x.P(")")) { d--; continue; }
            if (d > 0) continue;
            if (x.P(";")) return j;
            if (x.K != 'w') continue;
            string u = x.Up;
            if (u == "CASE") { cases++; continue; }
            if (u == "END") { if (cases > 0) { cases--; continue; } return j; }
            if (u == "ELSE") { if (cases > 0) continue; return j; }
            if (u == "VALUES") sawValues = true;
            if (!Starters.Contains(u)) continue;
            var prev = t[j - 1];
            switch (u)
            {
                case "SELECT":
                    if (prev.Is("UNION") || prev.Is("ALL")) continue;
                    if (k == "INSERT" && !sawValues && !sawSel || view && !sawSel) { sawSel = true; continue; }
                    if (k == "WITH" && !sawMain) { sawMain = sawSel = true; k = u; continue; }
                    return j;
                case "SET":
                    if (k == "UPDATE" && !sawSet) { sawSet = true; continue; }
                    return j;
                default: return j;
            }
        }
        return t.Count;
    }

    // ================= running =================

    void RunAll(List<Node> nodes) { foreach (var n in nodes) RunNode(n); }

    void RunNode(Node n)
    {
        switch (n)
        {
            case Sql s: RunSql(s.T); break;
            case Block b: RunAll(b.Body); break;
            case If f:
                if (Truth(f.Cond)) RunNode(f.Then);
                else if (f.Else != null) RunNode(f.Else);
                break;
            case Declare d:
                // Declaring a name that already exists silently replaces the variable and clears
                // its value. SQL Server raises error 134 for a variable declared twice in one
                // batch.
                foreach (var (name, type) in d.Vars) vars[name] = new Var { Type = type };
                break;
            case Assign a:
                {
                    var exprs = new List<Tok>();
                    foreach (var (v, e) in a.Items)
                    {
                        if (!vars.ContainsKey(v)) throw NotDeclared(v);
                        if (exprs.Count > 0) exprs.Add(new Tok('p', ","));
                        exprs.AddRange(e);
                    }
                    var q = Query(new List<Tok> { new Tok('w', "SELECT") }.Concat(exprs).Concat(a.Rest).ToList(), false);
                    if (q.rows.Count > 0)
                    {
                        var last = q.rows[^1];
                        for (int i = 0; i < a.Items.Count; i++)
                        {
                            var x = vars[a.Items[i].Var];
                            x.Value = Values.Coerce(x.Type, last[i]);
                        }
                    }
                    break;
                }
            case Exec e: RunExec(e); break;
            case Return r: throw new ReturnSignal { Value = r.Expr.Count > 0 ? Scalar(r.Expr) : 0L };
            case Define d: DefineRoutine(d.T); break;
        }
    }

    static SqlError NotDeclared(string v) => new SqlError(137, $"Must declare the scalar variable \"{v}\".", 15);

    bool Truth(List<Tok> cond)
    {
        var t = new List<Tok> { new Tok('w', "CASE"), new Tok('w', "WHEN") };
        t.AddRange(cond);
        t.AddRange(Tok.Lex("THEN 1 ELSE 0 END"));
        return Convert.ToInt64(Scalar(t)) == 1;
    }

    object Scalar(List<Tok> expr)
    {
        var q = Query(new List<Tok> { new Tok('w', "SELECT") }.Concat(expr).ToList(), false);
        return q.rows.Count > 0 ? q.rows[0][0] : null;
    }

    void RunExec(Exec e)
    {
        if (e.Dynamic != null)
        {
            RunNested(Convert.ToString(Scalar(e.Dynamic)), new Dictionary<string, Var>());
            return;
        }
        var args = e.Args.Select(a => (a.Name, a.Expr.Count == 1 && a.Expr[0].K == 'w' && !a.Expr[0].Is("NULL") ? (object)a.Expr[0].T : Scalar(a.Expr))).ToList();
        if (e.Proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var scope = new Dictionary<string, Var>();
            // The second argument, the parameter-definition string, is skipped, so the values are
            // bound without declared types. The nested batch's variables are discarded afterwards,
            // so nothing flows back to the caller. SQL Server declares the parameters from that
            // string and supports OUTPUT parameters.
            foreach (var (name, value) in args.Skip(2)) scope[name] = new Var { Value = value };
            RunNested(Convert.ToString(args[0].Item2), scope);
            return;
        }
        object ret = Call(e.Proc, args);
        if (e.Ret != null)
        {
            if (!vars.TryGetValue(e.Ret, out var v)) throw NotDeclared(e.Ret);
            v.Value = Values.Coerce(v.Type, ret);
        }
    }

    void RunNested(string sql, Dictionary<string, Var> scope)
    {
        var saved = vars;
        vars = scope;
        try { RunAll(Parse(Tok.Lex(sql))); }
        catch (ReturnSignal) { }
        finally { vars = saved; }
    }

    object Call(string name, List<(string Name, object Value)> args)
    {
        if (!Engine.Procs.TryGetValue(name, out var proc)) throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        var scope = new Dictionary<string, Var>();
        for (int i = 0; i < proc.Params.Count; i++)
        {
            var p = proc.Params[i];
            int at = args.FindIndex(a => a.Name == p.Name);
            // Only parameters of the definition are looked at. A parameter default is not parsed
            // in DefineRoutine, so an omitted argument raises error 201 even where SQL Server
            // would use the default. Arguments beyond the parameter list, or with unknown names,
            // are ignored, where SQL Server raises an error. Variables are never written back, so
            // OUTPUT parameters have no effect.
            if (at < 0 && !(i < args.Count && args[i].Name == null))
                throw new SqlError(201, $"Procedure or function '{name}' expects parameter '{p.Name}', which was not supplied.");
            scope[p.Name] = new Var { Type = p.Type, Value = Values.Coerce(p.Type, args[at >= 0 ? at : i].Value) };
        }
        var saved = vars;
        vars = scope;
        try { RunAll(Parse(proc.Body)); return 0L; }
        catch (ReturnSignal r) { return r.Value; }
        finally { vars = saved; }
    }

    /// <summary>CREATE PROCEDURE name @p type, ... AS body; CREATE FUNCTION name (@p type, ...) RETURNS ... AS ...</summary>
    void DefineRoutine(List<Tok> t)
    {
        bool func = t[1].Is("FUNCTION");
        int i = 2, ns = i;
        while (i < t.Count && (t[i].Name || t[i].P(".")) && !t[i].Is("AS") && !(i > ns && !t[i - 1].P(".") && !t[i].P("."))) i++;
        string name = string.Join(".", Names.Resolve(t.GetRange(ns, i - ns).Where(x => !x.P(".")).Select(x => x.T).ToList()));
        var r = new Routine();
        if (i < t.Count && t[i].P("(")) i++;
        while (i < t.Count && t[i].K == 'v')
        {
            string p = t[i++].T;
            int ts = i++;
            if (i < t.Count && t[i].P("(")) i = Match(t, i) + 1;
            r.Params.Add((p, Join(t, ts, i).Replace(" ", "")));
            if (i < t.Count && t[i].P(",")) i++;
        }
        if (i < t.Count && t[i].P(")")) i++;
        if (func)
        {
            // RETURNS type|TABLE AS [BEGIN] RETURN (expr) [END]
            bool table = At(t, i + 1, "TABLE");
            while (i < t.Count && !t[i].Is("RETURN")) i++;
            int e = t.Count;
            while (e > i && (t[e - 1].Is("END") || t[e - 1].P(";"))) e--;
            r.Body = t.GetRange(i + 1, e - i - 1);
            if (table && r.Body.Count > 0 && r.Body[0].P("(") && Match(r.Body, 0) == r.Body.Count - 1)
                r.Body = r.Body.GetRange(1, r.Body.Count - 2);
            // Defining a function or procedure under a name that already exists replaces the
            // stored routine. SQL Server raises error 2714 because an object with that name is
            // already in the database.
            Engine.Funcs[name] = r;
        }
        else
        {
            while (i < t.Count && !t[i].Is("AS")) i++;
            r.Body = t.GetRange(i + 1, t.Count - i - 1);
            Engine.Procs[name] = r;
        }
    }

    // ================= single statements =================

    void RunSql(List<Tok> raw)
    {
        var t = Translator.Prepare(raw);
        string k = t[0].Up;
        if (k is "SELECT" or "WITH")
        {
            var q = Query(t, true);
            sink?.Rows(q.cols, q.rows);
            rowCount = q.rows.Count;
            return;
        }
        if (k is "INSERT" or "UPDATE" or "DELETE")
        {
            long n = Run(Translator.Statement(t, vars.ContainsKey, out var used), used);
            rowCount = n;
            sink?.Count(k == "INSERT" ? 0xC3 : k == "DELETE" ? 0xC4 : 0xC5, n);
            return;
        }
        foreach (string ddl in Translator.Ddl(t, Loading)) Run(ddl);
    }

    public static int TopLevel(List<Tok> t, int from, string word)
    {
        int d = 0;
        for (int i = from; i < t.Count; i++)
        {
            if (t[i].P("(")) d++;
            else if (t[i].P(")")) d--;
            else if (d == 0 && t[i].Is(word)) return i;
        }
        return -1;
    }

    long Run(string sql, IEnumerable<string> used = null)
    {
        using var cmd = Command(sql, used);
        return cmd.ExecuteNonQuery();
    }

    SqliteCommand Command(string sql, IEnumerable<string> used)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        if (used != null)
            foreach (string v in used)
            {
                if (!vars.TryGetValue(v, out var x)) throw NotDeclared(v);
                cmd.Parameters.AddWithValue(v, x.Value ?? DBNull.Value);
            }
        return cmd;
    }

    /// <summary>Runs a query; columns are typed from the T-SQL (CAST, COUNT, variables...), the SQLite declared types, or the values.</summary>
    (List<Column> cols, List<object[]> rows) Query(List<Tok> t, bool prepared)
    {
        if (!prepared) t = Translator.Prepare(t);
        var shape = Translator.Shape(t, v => vars.TryGetValue(v, out var x) ? x.Type : null);
        string sql = Translator.Statement(shape.Tokens, vars.ContainsKey, out var used);
        using var cmd = Command(sql, used);
        using var r = cmd.ExecuteReader();
        int n = r.FieldCount, shown = n - shape.Hidden.Count;
        var decl = new string[n];
        for (int i = 0; i < n; i++)
            try { decl[i] = r.GetDataTypeName(i); } catch { decl[i] = null; }
        var rows = new List<object[]>();
        while (r.Read())
        {
            var row = new object[shown];
            for (int i = 0; i < shown; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(row);
        }
        var cols = new List<Column>();
        for (int i = 0; i < shown; i++)
        {
            string hint = shape.Hint(i, shown);
            int hidden = shape.Hidden.FindIndex(h => h == shape.ItemOf(i, shown));
            if (hint == null && hidden >= 0) hint = decl[shown + hidden];
            if (hint == null) hint = decl[i];
            var c = new Column { Name = shape.NameOf(i, shown) ?? r.GetName(i) };
            var ty = Values.TypeOf(hint, out c.Scale);
            c.Type = ty ?? FromValues(rows, i);
            if (c.Type == SqlT.Decimal && c.Scale < 0) c.Scale = ScaleOf(rows, i);
            if (c.Type == SqlT.Int && rows.Any(row => row[i] is long l && (l < int.MinValue || l > int.MaxValue))) c.Type = SqlT.BigInt;
            cols.Add(c);
        }
        return (cols, rows);
    }

    static SqlT FromValues(List<object[]> rows, int i)
    {
        var vals = rows.Select(r => r[i]).Where(v => v != null).ToList();
        if (vals.Count == 0) return SqlT.Int;
        if (vals.All(v => v is long)) return vals.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? SqlT.Int : SqlT.BigInt;
        if (vals.All(v => v is long || v is double)) return SqlT.Float;
        if (vals.All(v => v is byte[])) return SqlT.Binary;
        return SqlT.String;
    }

    static int ScaleOf(List<object[]> rows, int i)
    {
        int s = 0;
        foreach (var r in rows)
            if (r[i] != null && decimal.TryParse(Convert.ToString(r[i], System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var m))
                s = Math.Max(s, (int)((decimal.GetBits(m)[3] >> 16) & 0xFF));
        return Math.Min(s, 10);
    }

    static string Join(List<Tok> t, int a, int b) => string.Join(" ", t.GetRange(a, b - a).Select(x => x.T));
}
