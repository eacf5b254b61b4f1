/*
 * Draws the plain PostScript that EPS vector art is made of onto a white bitmap with SkiaSharp.
 * Parse turns the text into numbers, names, strings, arrays and procedures; Machine runs them on
 * an operand stack, looking executable names up through a dictionary stack whose bottom holds the
 * operators. Paths are kept in device pixels, mapped through the current transformation matrix,
 * which starts by laying the bounding box onto the bitmap with y flipped. Anything outside this
 * subset (images, text, unknown operators) throws PostScriptUnsupportedException, so EpsDecoder
 * falls back to the embedded preview.
 */
using System.Globalization;
using System.Text;
using GalleRex.Core.Localization;
using SkiaSharp;

namespace GalleRex.Core.Imaging.Decoders;

/// <summary>Eigener kleiner PostScript-Interpreter für einfache EPS-Vektorgrafik (weisser Grund).</summary>
internal static class PostScriptRenderer
{
    /// <summary>
    /// Parsing runs before the bitmap exists, so a syntax error leaves nothing to dispose; once the
    /// bitmap is made, the catch below disposes it on any failure, and the caller owns it only when
    /// it is returned.
    /// </summary>
    public static SKBitmap Render(byte[] ps, SKRect bbox, int width, int height)
    {
        int i = 0;
        // Latin-1 maps each byte to the char of the same value, so bytes 128 to 255 in strings and
        // hex strings keep their values; with inProc false the whole text is read and a stray
        // closing brace throws.
        var program = Parse(Encoding.Latin1.GetString(ps), ref i, false);
        var bmp = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
        try
        {
            using var canvas = new SKCanvas(bmp);
            canvas.Clear(SKColors.White);
            // EpsDecoder's box holds llx, lly in Left, Top. That corner lands on the bitmap's
            // bottom-left, and y grows upwards: device y = height - (y - lly) * sy.
            float sx = width / bbox.Width, sy = height / bbox.Height;
            // Worked example: a box from (0,0) to (50,100) on a 100×200 bitmap gives sx = sy = 2,
            // so user (0,0) lands at device (0,200), the bottom-left, and (50,100) lands at
            // (100,0), the top-right.
            var ctm = new SKMatrix(sx, 0, -bbox.Left * sx, 0, -sy, height + bbox.Top * sy, 0, 0, 1);
            new Machine(canvas, ctm).Run(program);
            canvas.Flush();
            return bmp;
        }
        catch { bmp.Dispose(); throw; }
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so callers write throw Fail(...); the text
    /// passed is the offending token or a PostScript error name such as stackunderflow or
    /// typecheck.
    /// </summary>
    static PostScriptUnsupportedException Fail(string what) =>
        new(L.F("Nicht unterstützter PostScript-Inhalt ({0}).", what));

    /// <summary>A name; executable unless written as /name.</summary>
    sealed record Name(string S, bool Exec);

    /// <summary>An array; a procedure { } is an executable one.</summary>
    sealed record PsArray(object[] Items, bool Exec);

    /// <summary>
    /// One shared instance is enough, because MarkAt finds marks by their type; both mark and [
    /// push it.
    /// </summary>
    sealed class Mark { public static readonly Mark It = new(); }

    /// <summary>What save pushes: the gsave depth that restore goes back to.</summary>
    sealed record SaveLevel(int Depth);

    /// <summary>
    /// Only Loop catches this, so exit ends the innermost repeat, for or loop; the procedure calls
    /// it unwinds through still lower depth in their finally blocks.
    /// </summary>
    sealed class ExitLoop : Exception { }

    // ---------------------------------------------------------------- parsing

    /// <summary>Objects up to the end of the text, or up to the closing brace when inProc.</summary>
    static List<object> Parse(string s, ref int i, bool inProc)
    {
        var list = new List<object>();
        while (true)
        {
            while (i < s.Length && IsSpace(s[i])) i++;
            // Reaching the end of the text while inside braces means a procedure was never closed.
            if (i >= s.Length)
            {
                if (inProc) throw Fail("{");
                return list;
            }
            char c = s[i];
            // The comment runs to the line end; the line break itself is left for the space
            // skipping above, and DSC lines such as the %! header are dropped the same way.
            if (c == '%') { while (i < s.Length && s[i] != '\n' && s[i] != '\r') i++; }
            else if (c == '{') { i++; list.Add(new PsArray(Parse(s, ref i, true).ToArray(), true)); }
            else if (c == '}')
            {
                if (!inProc) throw Fail("}");
                i++;
                return list;
            }
            else if (c == '(') list.Add(ReadString(s, ref i));
            else if ((c == '<' || c == '>') && i + 1 < s.Length && s[i + 1] == c) { list.Add(new Name(new string(c, 2), true)); i += 2; }
            else if (c == '<') list.Add(ReadHex(s, ref i));
            else if (c is '[' or ']') { list.Add(new Name(c.ToString(), true)); i++; }
            else
            {
                bool literal = c == '/';
                if (literal) i++;
                int start = i;
                while (i < s.Length && !IsSpace(s[i]) && "()<>[]{}/%".IndexOf(s[i]) < 0) i++;
                string tok = s[start..i];
                // Only a lone ')' or '>' reaches here with nothing read; a bare '/' followed by a
                // delimiter yields the literal empty name instead.
                if (!literal && tok.Length == 0) throw Fail(c.ToString());
                // Thanks to the short-circuit, Number only ever sees a non-empty executable token,
                // so "1.5" becomes 1.5, "16#FF" becomes 255, "moveto" an executable name and "/1"
                // stays a literal name.
                list.Add(!literal && Number(tok) is double d ? d : new Name(tok, !literal));
            }
        }
    }

    /// <summary>
    /// The NUL character counts as white space, as PostScript treats it.
    /// </summary>
    static bool IsSpace(char c) => c is ' ' or '\t' or '\r' or '\n' or '\f' or '\0';

    /// <summary>(...) with balanced parentheses and backslash escapes, octal ones included.</summary>
    static string ReadString(string s, ref int i)
    {
        var sb = new StringBuilder();
        int depth = 1;
        i++;
        while (true)
        {
            if (i >= s.Length) throw Fail("(");
            char c = s[i++];
            // Unescaped inner parentheses are kept in the text and only counted, so "(a(b)c)"
            // reads as a(b)c.
            if (c == '(') depth++;
            else if (c == ')' && --depth == 0) return sb.ToString();
            else if (c == '\\' && i < s.Length)
            {
                c = s[i++];
                if (c is '\r' or '\n')
                {
                    // A backslash at the line end joins the lines.
                    if (c == '\r' && i < s.Length && s[i] == '\n') i++;
                    continue;
                }
                // Up to three octal digits, masked to one byte: \101 gives 'A' and \777 (511)
                // gives 255.
                if (c is >= '0' and <= '7')
                {
                    int v = c - '0';
                    for (int k = 0; k < 2 && i < s.Length && s[i] is >= '0' and <= '7'; k++) v = v * 8 + s[i++] - '0';
                    c = (char)(v & 0xFF);
                }
                else c = c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => c };
            }
            sb.Append(c);
        }
    }

    /// <summary>&lt;hex&gt;, white space ignored, an odd last digit padded with 0.</summary>
    static string ReadHex(string s, ref int i)
    {
        // The first '>' after the opening one ends the string; white space between the digits is
        // dropped before decoding.
        int end = s.IndexOf('>', i);
        if (end < 0) throw Fail("<");
        var digits = new StringBuilder();
        foreach (char c in s.AsSpan(i + 1, end - i - 1))
            if (!IsSpace(c)) digits.Append(c);
        // "<ABC>" becomes the digits ABC0, that is the two bytes AB and C0.
        if (digits.Length % 2 == 1) digits.Append('0');
        i = end + 1;
        return Encoding.Latin1.GetString(Convert.FromHexString(digits.ToString()));
    }

    /// <summary>Integer, real or radix number (16#FF); null when the token is a name.</summary>
    static double? Number(string t)
    {
        // A token must begin with a digit, sign or dot to be tried as a number; anything else is a
        // name.
        if (!(char.IsAsciiDigit(t[0]) || t[0] is '+' or '-' or '.')) return null;
        int hash = t.IndexOf('#');
        if (hash < 0)
            return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double r) ? r : null;
        // "8#17" gives 15; a radix outside 2 to 36 or nothing after '#' makes the token a name.
        if (!int.TryParse(t[..hash], out int radix) || radix is < 2 or > 36 || hash == t.Length - 1) return null;
        long v = 0;
        foreach (char c in t[(hash + 1)..])
        {
            // 99 marks a char that is no digit at all; it always exceeds the largest radix, 36, so
            // the token is rejected.
            int d = char.IsAsciiDigit(c) ? c - '0' : char.IsAsciiLetter(c) ? char.ToLowerInvariant(c) - 'a' + 10 : 99;
            if (d >= radix) return null;
            v = v * radix + d;
        }
        return v;
    }

    // ---------------------------------------------------------------- execution

    /// <summary>Graphics state: copied whole by gsave, current path included.</summary>
    sealed class State
    {
        public SKMatrix Ctm;
        public SKColor Color = SKColors.Black;
        /// <summary>
        /// Width 1 and miter limit 10 are PostScript's initial values; Cap and Join 0 mean butt and
        /// miter in both PostScript and Skia.
        /// </summary>
        public float LineWidth = 1, Miter = 10, DashPhase;
        public int Cap, Join;
        /// <summary>
        /// Null means a solid line.
        /// </summary>
        public float[]? Dash;
        /// <summary>Segments in device pixels.</summary>
        public List<(SKPathVerb Verb, SKPoint A, SKPoint B, SKPoint C)> Path = new();
        /// <summary>
        /// Cur null means no current point; Start is where the current subpath began, the point
        /// closepath returns to.
        /// </summary>
        public SKPoint? Cur, Start;

        public State Copy()
        {
            // Dash arrays are shared by the clone, which holds because setdash always stores a new
            // array and never changes one in place.
            var s = (State)MemberwiseClone();
            // The segment list is copied so that drawing after gsave does not reach the saved
            // path; its tuples are values.
            s.Path = new(Path);
            return s;
        }
    }

    sealed class Machine
    {
        /// <summary>Nesting limit of procedure calls, as PostScript's own execution stack has one.</summary>
        const int MaxDepth = 250;

        readonly SKCanvas canvas;
        /// <summary>
        /// A list rather than a stack so that copy, index and roll can reach below the top; the top
        /// is the last element.
        /// </summary>
        readonly List<object> stack = new();
        readonly Dictionary<string, object> system = new(), user = new();
        /// <summary>
        /// Bottom to top; Lookup searches from the end, and end refuses to pop the two base
        /// dictionaries.
        /// </summary>
        readonly List<Dictionary<string, object>> dicts;
        /// <summary>
        /// Each entry pairs with one canvas.Save, so the canvas clip is restored together with the
        /// state.
        /// </summary>
        readonly Stack<State> saved = new();
        State gs = new();
        int depth;

        public Machine(SKCanvas canvas, SKMatrix ctm)
        {
            this.canvas = canvas;
            gs.Ctm = ctm;
            dicts = [system, user];
            system["true"] = true;
            system["false"] = false;
            system["userdict"] = user;

            // Operand stack
            Op("pop", () => Pop());
            Op("exch", () => { object b = Pop(), a = Pop(); Push(b); Push(a); });
            Op("dup", () => { object a = Pop(); Push(a); Push(a); });
            // "1 2 3 2 copy" leaves 1 2 3 2 3.
            Op("copy", () => { int n = PopInt(); stack.AddRange(stack.GetRange(stack.Count - n, n)); });
            // "0 index" acts as dup, "1 index" pushes the element under the top.
            Op("index", () => { int n = PopInt(); Push(stack[stack.Count - 1 - n]); });
            Op("roll", () =>
            {
                int j = PopInt(), n = PopInt();
                if (n == 0) return;
                var part = stack.GetRange(stack.Count - n, n);
                stack.RemoveRange(stack.Count - n, n);
                // With a b c on the stack, "3 1 roll" gives c a b; j = -1 normalises to 2 and
                // gives b c a.
                j = ((j % n) + n) % n;
                stack.AddRange(part[(n - j)..]);
                stack.AddRange(part[..(n - j)]);
            });
            Op("clear", stack.Clear);
            // The count is pushed as a double because every number on this stack is a double.
            Op("count", () => Push((double)stack.Count));
            Op("mark", () => Push(Mark.It));
            Op("[", () => Push(Mark.It));
            Op("cleartomark", () => { int m = MarkAt(); stack.RemoveRange(m, stack.Count - m); });
            // "[1 2]" takes the items above the nearest mark, removes them with the mark, and
            // pushes a literal array.
            Op("]", () =>
            {
                int m = MarkAt();
                var items = stack.GetRange(m + 1, stack.Count - m - 1).ToArray();
                stack.RemoveRange(m, stack.Count - m);
                Push(new PsArray(items, false));
            });

            // Dictionaries
            Op("dict", () => { PopInt(); Push(new Dictionary<string, object>()); });
            Op("begin", () => dicts.Add(Pop() as Dictionary<string, object> ?? throw Fail("begin")));
            Op("end", () => { if (dicts.Count <= 2) throw Fail("end"); dicts.RemoveAt(dicts.Count - 1); });
            Op("currentdict", () => Push(dicts[^1]));
            // Stores into the topmost dictionary; the key may be a name or a string.
            Op("def", () => { object v = Pop(); dicts[^1][Key(Pop())] = v; });
            Op("load", () => { string k = Key(Pop()); Push(Lookup(k) ?? throw Fail(k)); });
            // Names inside procedures are always resolved when they run, so an unbound procedure
            // works the same.
            Op("bind", () => { });
            Op("known", () =>
            {
                string k = Key(Pop());
                Push((Pop() as Dictionary<string, object> ?? throw Fail("known")).ContainsKey(k));
            });
            // Pushes the dictionary and true, or only false when no dictionary holds the key.
            Op("where", () =>
            {
                string k = Key(Pop());
                var d = dicts.FindLast(x => x.ContainsKey(k));
                if (d != null) Push(d);
                Push(d != null);
            });

            // Arithmetic; numbers are kept as doubles, the integer operators truncate.
            Op("add", () => Math2((a, b) => a + b));
            Op("sub", () => Math2((a, b) => a - b));
            Op("mul", () => Math2((a, b) => a * b));
            Op("div", () => Math2((a, b) => a / b));
            // Both operands are truncated first: "7 2 idiv" gives 3, "-7 2 idiv" gives -3.
            Op("idiv", () => Math2((a, b) => (long)a / (long)b));
            // The sign follows the dividend, as with C#'s %: "-7 3 mod" gives -1.
            Op("mod", () => Math2((a, b) => (long)a % (long)b));
            // Operands are numerator then denominator: "1 0 atan" gives 90, "-1 0 atan" gives -90
            // shifted to 270.
            Op("atan", () => Math2((a, b) => { double d = Math.Atan2(a, b) * 180 / Math.PI; return d < 0 ? d + 360 : d; }));
            Op("neg", () => Push(-PopNum()));
            Op("abs", () => Push(Math.Abs(PopNum())));
            Op("sqrt", () => Push(Math.Sqrt(PopNum())));
            Op("sin", () => Push(Sin(PopNum())));
            Op("cos", () => Push(Cos(PopNum())));
            // Floor of x + 0.5 rounds halves upwards: 2.5 gives 3 and -2.5 gives -2.
            Op("round", () => Push(Math.Floor(PopNum() + 0.5)));
            Op("truncate", () => Push(Math.Truncate(PopNum())));
            Op("floor", () => Push(Math.Floor(PopNum())));
            Op("ceiling", () => Push(Math.Ceiling(PopNum())));

            // Comparison and logic
            Op("eq", () => Push(Same(Pop(), Pop())));
            Op("ne", () => Push(!Same(Pop(), Pop())));
            Op("gt", () => Push(Compare() > 0));
            Op("ge", () => Push(Compare() >= 0));
            Op("lt", () => Push(Compare() < 0));
            Op("le", () => Push(Compare() <= 0));
            // Two booleans combine logically, otherwise both must be numbers and combine bitwise
            // as integers; one of each fails the number check.
            Op("and", () => Logic((a, b) => a & b, (a, b) => a & b));
            Op("or", () => Logic((a, b) => a | b, (a, b) => a | b));
            // On a number this is bitwise: "0 not" gives -1.
            Op("not", () => Push(Pop() switch { bool b => !b, double d => (double)~(long)d, _ => throw Fail("not") }));

            // Control
            Op("if", () => { var p = PopProc(); if (PopBool()) Run(p.Items); });
            // The stack holds bool, then the true branch, then the false branch on top, hence the
            // popping order.
            Op("ifelse", () => { PsArray no = PopProc(), yes = PopProc(); Run(PopBool() ? yes.Items : no.Items); });
            Op("repeat", () =>
            {
                var p = PopProc();
                int n = PopInt();
                Loop(() => { for (int k = 0; k < n; k++) Run(p.Items); });
            });
            Op("for", () =>
            {
                var p = PopProc();
                double limit = PopNum(), inc = PopNum(), v = PopNum();
                // Operands are initial, increment, limit, procedure; "0 1 3 {…} for" runs with 0,
                // 1, 2 and 3, each pushed before the body.
                Loop(() => { for (; inc >= 0 ? v <= limit : v >= limit; v += inc) { Push(v); Run(p.Items); } });
            });
            Op("loop", () => { var p = PopProc(); Loop(() => { while (true) Run(p.Items); }); });
            Op("exit", () => throw new ExitLoop());

            // Graphics state
            Op("gsave", GSave);
            Op("grestore", GRestore);
            // The level is the count before this save's own gsave, so restore also undoes that
            // gsave: with two saved states, save records 2 and restore pops back down to 2.
            Op("save", () => { Push(new SaveLevel(saved.Count)); GSave(); });
            Op("restore", () =>
            {
                var s = Pop() as SaveLevel ?? throw Fail("restore");
                while (saved.Count > s.Depth) GRestore();
            });
            // Drawing already lands on the canvas, so there is nothing to emit.
            Op("showpage", () => { });
            Op("setgray", () => { double g = PopNum(); SetColor(g, g, g); });
            Op("setrgbcolor", () => { double b = PopNum(), g = PopNum(), r = PopNum(); SetColor(r, g, b); });
            Op("setcmykcolor", () =>
            {
                double k = PopNum(), y = PopNum(), m = PopNum(), c = PopNum();
                // Example: 0.2 0 0 0.5 gives red 0.3, green 0.5 and blue 0.5.
                SetColor(1 - Math.Min(1, c + k), 1 - Math.Min(1, m + k), 1 - Math.Min(1, y + k));
            });
            // The width is in user units; Stroke draws under the matrix, so it scales with the
            // CTM.
            Op("setlinewidth", () => gs.LineWidth = (float)PopNum());
            Op("setlinecap", () => gs.Cap = PopStyle());
            Op("setlinejoin", () => gs.Join = PopStyle());
            Op("setmiterlimit", () => gs.Miter = (float)PopNum());
            Op("setdash", () =>
            {
                gs.DashPhase = (float)PopNum();
                var a = (Pop() as PsArray ?? throw Fail("setdash")).Items.Select(o => (float)Num(o)).ToArray();
                // Skia wants an even count; PostScript repeats an odd pattern, which is the same.
                gs.Dash = a.Length == 0 || a.All(x => x == 0) ? null : a.Length % 2 == 1 ? [.. a, .. a] : a;
            });

            // Coordinates
            Op("translate", () => { double y = PopNum(), x = PopNum(); Concat(SKMatrix.CreateTranslation((float)x, (float)y)); });
            Op("scale", () => { double y = PopNum(), x = PopNum(); Concat(SKMatrix.CreateScale((float)x, (float)y)); });
            Op("rotate", () => Concat(SKMatrix.CreateRotationDegrees((float)PopNum())));
            Op("concat", () =>
            {
                var m = (Pop() as PsArray ?? throw Fail("concat")).Items.Select(o => (float)Num(o)).ToArray();
                if (m.Length != 6) throw Fail("concat");
                // PostScript's [a b c d tx ty] maps x' = a x + c y + tx, y' = b x + d y + ty.
                Concat(new SKMatrix(m[0], m[2], m[4], m[1], m[3], m[5], 0, 0, 1));
            });

            // Path construction
            Op("newpath", NewPath);
            // Points are mapped to device pixels when added, so a later change of the CTM does not
            // move segments already on the path.
            Op("moveto", () => { double y = PopNum(), x = PopNum(); MoveTo(Dev(x, y)); });
            // MapVector ignores translation, so the user-space offset becomes a device offset from
            // the current point.
            Op("rmoveto", () => { double y = PopNum(), x = PopNum(); MoveTo(Rel(x, y)); });
            Op("lineto", () => { double y = PopNum(), x = PopNum(); LineTo(Dev(x, y)); });
            Op("rlineto", () => { double y = PopNum(), x = PopNum(); LineTo(Rel(x, y)); });
            Op("curveto", () =>
            {
                double y3 = PopNum(), x3 = PopNum(), y2 = PopNum(), x2 = PopNum(), y1 = PopNum(), x1 = PopNum();
                CurveTo(Dev(x1, y1), Dev(x2, y2), Dev(x3, y3));
            });
            Op("rcurveto", () =>
            {
                double y3 = PopNum(), x3 = PopNum(), y2 = PopNum(), x2 = PopNum(), y1 = PopNum(), x1 = PopNum();
                CurveTo(Rel(x1, y1), Rel(x2, y2), Rel(x3, y3));
            });
            Op("arc", () => Arc(false));
            Op("arcn", () => Arc(true));
            Op("closepath", () =>
            {
                // With no current point closepath does nothing.
                if (gs.Cur == null) return;
                gs.Path.Add((SKPathVerb.Close, default, default, default));
                gs.Cur = gs.Start;
            });
            Op("currentpoint", () =>
            {
                // The device point goes back through the inverse of the current CTM; a singular
                // matrix cannot be inverted.
                if (gs.Cur is not { } p || !gs.Ctm.TryInvert(out var inv)) throw Fail("currentpoint");
                var u = inv.MapPoint(p);
                Push((double)u.X);
                Push((double)u.Y);
            });

            // Painting
            Op("fill", () => Fill(SKPathFillType.Winding));
            Op("eofill", () => Fill(SKPathFillType.EvenOdd));
            Op("stroke", Stroke);
            Op("clip", () => Clip(SKPathFillType.Winding));
            Op("eoclip", () => Clip(SKPathFillType.EvenOdd));
        }

        /// <summary>
        /// Operators are stored as Actions in the system dictionary, so a definition of the same
        /// name in a higher dictionary shadows them.
        /// </summary>
        void Op(string name, Action run) => system[name] = run;

        // -------------------------------------------------------- interpreter core

        public void Run(IReadOnlyList<object> items)
        {
            // The top-level program counts as depth 1; a self-calling procedure such as "/f { f }
            // def f" stops here instead of exhausting the thread's stack.
            if (++depth > MaxDepth) throw Fail("execstackoverflow");
            try
            {
                for (int k = 0; k < items.Count; k++)
                {
                    // Procedures met as objects are pushed; only names run something.
                    if (items[k] is not Name { Exec: true } n) { Push(items[k]); continue; }
                    // An unknown name fails with its own text, which is what lets EpsDecoder fall
                    // back to the preview.
                    object v = Lookup(n.S) ?? throw Fail(n.S);
                    // A defined procedure runs, so "/f {…} def f" calls it; any other value is
                    // pushed, so "/w 10 def w" pushes 10.
                    if (v is Action op) op();
                    else if (v is PsArray { Exec: true } p) Run(p.Items);
                    else Push(v);
                }
            }
            finally { depth--; }
        }

        object? Lookup(string key)
        {
            for (int k = dicts.Count - 1; k >= 0; k--)
                if (dicts[k].TryGetValue(key, out var v)) return v;
            return null;
        }

        static void Loop(Action body)
        {
            try { body(); }
            catch (ExitLoop) { }
        }

        void Push(object o) => stack.Add(o);

        object Pop()
        {
            if (stack.Count == 0) throw Fail("stackunderflow");
            object o = stack[^1];
            stack.RemoveAt(stack.Count - 1);
            return o;
        }

        /// <summary>
        /// Only doubles count as numbers; a boolean fails with typecheck.
        /// </summary>
        static double Num(object o) => o is double d ? d : throw Fail("typecheck");
        double PopNum() => Num(Pop());
        /// <summary>
        /// Truncates towards zero: 2.7 gives 2.
        /// </summary>
        int PopInt() => (int)PopNum();
        bool PopBool() => Pop() is bool b ? b : throw Fail("typecheck");
        PsArray PopProc() => Pop() as PsArray ?? throw Fail("typecheck");

        /// <summary>Line cap or join: 0, 1 or 2, numbered as in Skia's enums.</summary>
        int PopStyle() => PopInt() is var v and >= 0 and <= 2 ? v : throw Fail("rangecheck");

        /// <summary>
        /// Names and strings are interchangeable as keys, so "/x load" and "(x) load" find the same
        /// entry.
        /// </summary>
        static string Key(object o) => o switch { Name n => n.S, string s => s, _ => throw Fail("typecheck") };

        int MarkAt() => stack.FindLastIndex(o => o is Mark) is var m and >= 0 ? m : throw Fail("unmatchedmark");

        void Math2(Func<double, double, double> f)
        {
            double b = PopNum(), a = PopNum();
            Push(f(a, b));
        }

        void Logic(Func<bool, bool, bool> fb, Func<long, long, long> fi)
        {
            object b = Pop(), a = Pop();
            Push(a is bool x && b is bool y ? fb(x, y) : (double)fi((long)Num(a), (long)Num(b)));
        }

        /// <summary>
        /// A name and a string compare by text, so "/a (a) eq" is true; arrays, dictionaries and
        /// marks compare by reference.
        /// </summary>
        static bool Same(object a, object b) => (a, b) switch
        {
            (double x, double y) => x == y,
            (bool x, bool y) => x == y,
            (Name or string, Name or string) => Key(a) == Key(b),
            _ => ReferenceEquals(a, b),
        };

        int Compare()
        {
            object b = Pop(), a = Pop();
            return (a, b) switch
            {
                (double x, double y) => x.CompareTo(y),
                (string x, string y) => string.CompareOrdinal(x, y),
                _ => throw Fail("typecheck"),
            };
        }

        static double Sin(double deg) => Math.Sin(deg * Math.PI / 180);
        static double Cos(double deg) => Math.Cos(deg * Math.PI / 180);

        // -------------------------------------------------------- graphics

        void GSave()
        {
            // State copy and canvas save go together so the clip follows the graphics state.
            saved.Push(gs.Copy());
            canvas.Save();
        }

        void GRestore()
        {
            // A grestore without its gsave leaves the state as it is.
            if (saved.Count == 0) return;
            gs = saved.Pop();
            canvas.Restore();
        }

        void SetColor(double r, double g, double b) =>
            gs.Color = new SKColor(Byte(r), Byte(g), Byte(b));

        /// <summary>
        /// Clamped to 0..1 first; 0.5 gives 127.5, which rounds to 128.
        /// </summary>
        static byte Byte(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);

        /// <summary>
        /// The given matrix is applied to user coordinates first, then the current CTM.
        /// </summary>
        void Concat(SKMatrix m) => gs.Ctm = gs.Ctm.PreConcat(m);

        SKPoint Dev(double x, double y) => gs.Ctm.MapPoint((float)x, (float)y);

        /// <summary>A user-space offset from the current point, in device pixels.</summary>
        SKPoint Rel(double dx, double dy) =>
            (gs.Cur ?? throw Fail("nocurrentpoint")) + gs.Ctm.MapVector((float)dx, (float)dy);

        void NewPath()
        {
            gs.Path = new();
            gs.Cur = gs.Start = null;
        }

        void MoveTo(SKPoint p)
        {
            gs.Path.Add((SKPathVerb.Move, p, default, default));
            gs.Cur = gs.Start = p;
        }

        void LineTo(SKPoint p)
        {
            if (gs.Cur == null) throw Fail("nocurrentpoint");
            gs.Path.Add((SKPathVerb.Line, p, default, default));
            gs.Cur = p;
        }

        void CurveTo(SKPoint a, SKPoint b, SKPoint c)
        {
            if (gs.Cur == null) throw Fail("nocurrentpoint");
            gs.Path.Add((SKPathVerb.Cubic, a, b, c));
            gs.Cur = c;
        }

        /// <summary>
        /// x y r a1 a2 arc (counter-clockwise) or arcn (clockwise), as Bézier pieces of at most
        /// 90°, joined to the current point by a line or else started with a moveto.
        /// </summary>
        void Arc(bool clockwise)
        {
            double a2 = PopNum(), a1 = PopNum(), r = PopNum(), y = PopNum(), x = PopNum();
            // Example: arc from 350° to 10° becomes 350° to 370°, a sweep of 20° rather than
            // -340°.
            if (!clockwise && a2 < a1) a2 += 360 * Math.Ceiling((a1 - a2) / 360);
            // Example: arcn from 10° to 350° becomes 10° to -10°, a sweep of -20°.
            if (clockwise && a2 > a1) a2 -= 360 * Math.Ceiling((a2 - a1) / 360);
            SKPoint At(double a) => Dev(x + r * Cos(a), y + r * Sin(a));
            if (gs.Cur == null) MoveTo(At(a1)); else LineTo(At(a1));
            // A 270° sweep gives three 90° pieces; a zero sweep gives none, leaving only the start
            // point.
            int n = (int)Math.Ceiling(Math.Abs(a2 - a1) / 90);
            double step = n == 0 ? 0 : (a2 - a1) / n;
            // Control points lie on the tangents, k = 4/3 tan(step/4) radii away.
            double k = 4.0 / 3 * Math.Tan(step * Math.PI / 720) * r;
            for (int j = 0; j < n; j++)
            {
                double t0 = a1 + j * step, t1 = t0 + step;
                CurveTo(Dev(x + r * Cos(t0) - k * Sin(t0), y + r * Sin(t0) + k * Cos(t0)),
                        Dev(x + r * Cos(t1) + k * Sin(t1), y + r * Sin(t1) - k * Cos(t1)),
                        At(t1));
            }
        }

        /// <summary>The current path as a Skia path, its points mapped through map.</summary>
        SKPath Build(SKMatrix map, SKPathFillType fill)
        {
            using var b = new SKPathBuilder();
            b.FillType = fill;
            foreach (var s in gs.Path)
            {
                if (s.Verb == SKPathVerb.Move) b.MoveTo(map.MapPoint(s.A));
                else if (s.Verb == SKPathVerb.Line) b.LineTo(map.MapPoint(s.A));
                else if (s.Verb == SKPathVerb.Cubic) b.CubicTo(map.MapPoint(s.A), map.MapPoint(s.B), map.MapPoint(s.C));
                else b.Close();
            }
            return b.Detach();
        }

        void Fill(SKPathFillType fill)
        {
            // Stored points are already device pixels and the canvas carries no transform outside
            // Stroke, so the identity is enough.
            using var path = Build(SKMatrix.Identity, fill);
            using var paint = new SKPaint { IsAntialias = true, Color = gs.Color };
            canvas.DrawPath(path, paint);
            // Filling consumes the path, as in PostScript.
            NewPath();
        }

        /// <summary>
        /// Strokes in user space: the path goes back through the inverse matrix and the canvas
        /// draws it with the matrix, so line width and dashes scale (and skew) as PostScript's do.
        /// </summary>
        void Stroke()
        {
            // A singular CTM, such as after "0 1 scale", cannot be inverted; then nothing is drawn
            // but the path is still cleared.
            if (gs.Ctm.TryInvert(out var inv))
            {
                using var path = Build(inv, SKPathFillType.Winding);
                using var dash = gs.Dash == null ? null : SKPathEffect.CreateDash(gs.Dash, gs.DashPhase);
                using var paint = new SKPaint
                {
                    IsAntialias = true, Color = gs.Color, Style = SKPaintStyle.Stroke,
                    StrokeWidth = gs.LineWidth, StrokeMiter = gs.Miter, PathEffect = dash,
                    StrokeCap = (SKStrokeCap)gs.Cap, StrokeJoin = (SKStrokeJoin)gs.Join,
                };
                canvas.Save();
                // Save and Restore keep this matrix to the one draw, so Fill and Clip still work
                // in device pixels.
                canvas.Concat(gs.Ctm);
                canvas.DrawPath(path, paint);
                canvas.Restore();
            }
            NewPath();
        }

        /// <summary>Narrows the canvas clip, which gsave/grestore save and restore with the state; the path stays.</summary>
        void Clip(SKPathFillType fill)
        {
            using var path = Build(SKMatrix.Identity, fill);
            // Intersects with antialiasing; the path is left in place, so PostScript usually
            // follows clip with newpath.
            canvas.ClipPath(path, SKClipOperation.Intersect, true);
        }
    }
}
