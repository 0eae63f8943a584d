/*
 * Parses ISO 10303-21 text into entity instances keyed by their #id and records the header's
 * FILE_SCHEMA names. Parse makes a single pass with a recursive-descent Parser that writes
 * straight into the StepFile's dictionary and Schema. A record that raises FormatException is
 * skipped up to its ';' and parsing continues, so one malformed record drops only itself. Header
 * records other than FILE_SCHEMA are parsed and discarded. Keywords and enumeration values are
 * upper-cased and shared through span-keyed lookups, so repeated spellings allocate one string.
 */
using System.Globalization;
using System.Text;

namespace RALRAVIK.Core.Step;

/// <summary>An <c>#id</c> reference to another instance.</summary>
public sealed record StepRef(int Id);

/// <summary>An enumeration or logical value, <c>.VALUE.</c>, without the dots.</summary>
public sealed record StepEnum(string Value);

/// <summary>A typed parameter such as <c>LENGTH_MEASURE(25.4)</c>.</summary>
public sealed record StepTyped(string Type, object? Value);

/// <summary>
/// One entity instance. Arguments are <see cref="string"/>, <see cref="double"/> (every number),
/// <see cref="List{T}"/> of object, <see cref="StepRef"/>, <see cref="StepEnum"/>, <see cref="StepTyped"/>,
/// or null for <c>$</c> and <c>*</c>.
/// A complex instance <c>(A(..) B(..))</c> keeps each part in <see cref="Parts"/>; its
/// <see cref="Type"/> is the part names joined by spaces and its <see cref="Args"/> all part arguments in order.
/// </summary>
public sealed class StepEntity
{
    public int Id { get; }
    public string Type { get; }
    public List<object> Args { get; }
    /// <summary>
    /// Null for a simple instance. For a complex one it keeps each part's own type and arguments in
    /// file order.
    /// </summary>
    public List<(string Type, List<object> Args)>? Parts { get; }

    internal StepEntity(int id, string type, List<object> args) { Id = id; Type = type; Args = args; }

    /// <summary>
    /// Builds a complex instance. Type joins the part names, e.g. "A B", and Args concatenates the
    /// parts' arguments in order.
    /// </summary>
    internal StepEntity(int id, List<(string Type, List<object> Args)> parts)
    {
        Id = id; Parts = parts;
        Type = string.Join(" ", parts.Select(p => p.Type));
        Args = parts.SelectMany(p => p.Args).ToList();
    }

    /// <summary>True if the instance is of this type, or has it as a part.</summary>
    public bool Is(string type) => Parts == null ? Type == type : Parts.Exists(p => p.Type == type);

    /// <summary>Arguments of the part of this type (of the whole instance if simple), or null.</summary>
    public List<object>? PartArgs(string type) =>
        Parts == null ? (Type == type ? Args : null) : Parts.Find(p => p.Type == type).Args;
}

/// <summary>ISO 10303-21 (STEP physical file) reader: header schema and data section instances.</summary>
public sealed class StepFile
{
    /// <summary>
    /// Keyed by #id. A later record with the same id replaces the earlier one.
    /// </summary>
    readonly Dictionary<int, StepEntity> _entities = new();

    public IReadOnlyDictionary<int, StepEntity> Entities => _entities;
    public string Schema { get; private set; } = "";

    /// <summary>
    /// An unknown id gives null, not an exception.
    /// </summary>
    public StepEntity? this[int id] => _entities.GetValueOrDefault(id);
    /// <summary>
    /// Resolves a reference argument. Any other argument, including null, strings and numbers,
    /// gives null.
    /// </summary>
    public StepEntity? Get(object? r) => r is StepRef x ? this[x.Id] : null;

    public static StepFile Parse(string text)
    {
        var f = new StepFile();
        new Parser(text, f).Run();
        return f;
    }

    /// <summary>
    /// A single cursor over the whole text is shared by all methods. Each method leaves it just
    /// past what it consumed.
    /// </summary>
    sealed class Parser(string s, StepFile f)
    {
        int _i;
        /// <summary>
        /// Keyed by the spelling as written, with the upper-cased name as value. The span lookup
        /// finds a known spelling without allocating. "cartesian_point" and "CARTESIAN_POINT" are
        /// separate keys that map to the same value.
        /// </summary>
        readonly Dictionary<string, string>.AlternateLookup<ReadOnlySpan<char>> _names =
            new Dictionary<string, string>().GetAlternateLookup<ReadOnlySpan<char>>();
        /// <summary>
        /// Same scheme for enumerations. The stored value is also trimmed, e.g. ".t." and ".T."
        /// both give StepEnum("T").
        /// </summary>
        readonly Dictionary<string, StepEnum>.AlternateLookup<ReadOnlySpan<char>> _enums =
            new Dictionary<string, StepEnum>().GetAlternateLookup<ReadOnlySpan<char>>();

        /// <summary>
        /// Only FormatException is caught. The cursor is rewound to the record's start so that
        /// Recover scans the whole record, including any quotes before the error. Other exceptions
        /// end the parse.
        /// </summary>
        public void Run()
        {
            while (true)
            {
                Skip();
                if (_i >= s.Length) return;
                int start = _i;
                try { Record(); }
                catch (FormatException)
                {
                    _i = start;
                    Recover();
                }
            }
        }

        // #id = TYPE(..); | #id = (A(..) B(..)); | KEYWORD(..); | KEYWORD;
        void Record()
        {
            if (s[_i] == '#')
            {
                _i++;
                int id = Int();
                Expect('=');
                StepEntity e;
                // A '(' right after '=' starts a complex instance: KEYWORD(..) parts repeated
                // until the closing ')'.
                if (Skip() == '(')
                {
                    _i++;
                    var parts = new List<(string, List<object>)>();
                    while (Skip() != ')')
                    {
                        var type = Keyword();
                        Expect('(');
                        parts.Add((type, List()));
                    }
                    _i++;
                    e = new StepEntity(id, parts);
                }
                else
                {
                    var type = Keyword();
                    Expect('(');
                    e = new StepEntity(id, type, List());
                }
                Expect(';');
                f._entities[id] = e;
                return;
            }
            // Covers records without an id, such as "ISO-10303-21;" (Keyword accepts '-'),
            // "HEADER;", "ENDSEC;" and "FILE_NAME(..);".
            var kw = Keyword();
            if (Skip() == '(')
            {
                _i++;
                var args = List();
                // FILE_SCHEMA(('A','B')) sets Schema to "A B". Non-string items are ignored.
                if (kw == "FILE_SCHEMA" && args.Count > 0 && args[0] is List<object> names)
                    f.Schema = string.Join(" ", names.OfType<string>());
            }
            Expect(';');
        }

        // Skips past the next ';' outside strings and comments.
        void Recover()
        {
            // A doubled '' toggles the flag twice, so an escaped quote leaves the scan inside the
            // string.
            bool quoted = false;
            while (_i < s.Length)
            {
                char c = s[_i++];
                if (c == '\'') quoted = !quoted;
                else if (quoted) continue;
                else if (c == ';') return;
                else if (c == '/' && _i < s.Length && s[_i] == '*') { _i--; Skip(); }
            }
        }

        // Parameters up to and past the closing ')'; the '(' is already consumed.
        List<object> List()
        {
            var l = new List<object>();
            // "()" gives an empty list.
            if (Skip() == ')') { _i++; return l; }
            while (true)
            {
                // $ and * arguments are stored as null entries in the list.
                l.Add(Value()!);
                char c = Skip();
                // Consumes the separator even when it is wrong. At end of text Skip returns '\0',
                // which fails the ',' check.
                _i++;
                if (c == ')') return l;
                if (c != ',') throw new FormatException($"STEP: ',' or ')' expected at {_i - 1}");
            }
        }

        object? Value()
        {
            char c = Skip();
            switch (c)
            {
                case '$' or '*': _i++; return null;
                case '\'': return Str();
                // A double-quoted value is returned as its raw text, without decoding.
                case '"': { int e = s.IndexOf('"', _i + 1); if (e < 0) throw Bad(); var b = s[(_i + 1)..e]; _i = e + 1; return b; }
                case '#': _i++; return new StepRef(Int());
                case '(': _i++; return List();
                // A dot starts an enumeration only when a letter follows, so ".5" falls through to
                // Num.
                case '.' when _i + 1 < s.Length && char.IsAsciiLetter(s[_i + 1]):
                {
                    int e = s.IndexOf('.', _i + 1);
                    if (e < 0) throw Bad();
                    var raw = s.AsSpan(_i + 1, e - _i - 1);
                    _i = e + 1;
                    if (!_enums.TryGetValue(raw, out var en)) _enums[raw] = en = new StepEnum(raw.Trim().ToString().ToUpperInvariant());
                    return en;
                }
            }
            // Every number becomes a double, integers included.
            if (char.IsAsciiDigit(c) || c is '+' or '-' or '.') return Num();
            if (char.IsAsciiLetter(c) || c == '!')
            {
                var type = Keyword();
                Expect('(');
                var inner = List();
                // A typed parameter with a single argument is unwrapped: LENGTH_MEASURE(25.4)
                // holds 25.4. Several arguments stay a list.
                return new StepTyped(type, inner.Count == 1 ? inner[0] : inner);
            }
            throw Bad();
        }

        /// <summary>
        /// Scans a loose number pattern and leaves validity to TryParse, so "1." parses as 1 while
        /// "1.2.3" fails.
        /// </summary>
        double Num()
        {
            int st = _i;
            if (s[_i] is '+' or '-') _i++;
            while (_i < s.Length && (char.IsAsciiDigit(s[_i]) || s[_i] == '.')) _i++;
            if (_i < s.Length && s[_i] is 'E' or 'e')
            {
                _i++;
                if (_i < s.Length && s[_i] is '+' or '-') _i++;
                while (_i < s.Length && char.IsAsciiDigit(s[_i])) _i++;
            }
            return double.TryParse(s.AsSpan(st, _i - st), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : throw Bad();
        }

        int Int()
        {
            Skip();
            int st = _i;
            while (_i < s.Length && char.IsAsciiDigit(s[_i])) _i++;
            // Digits only. No digits, or a value beyond int range, fails the parse.
            if (!int.TryParse(s.AsSpan(st, _i - st), NumberStyles.None, CultureInfo.InvariantCulture, out var n)) throw Bad();
            return n;
        }

        string Keyword()
        {
            Skip();
            int st = _i;
            // An optional leading '!' marks a user-defined keyword. It is kept in the name.
            if (_i < s.Length && s[_i] == '!') _i++;
            while (_i < s.Length && (char.IsAsciiLetterOrDigit(s[_i]) || s[_i] is '_' or '-')) _i++;
            if (_i == st) throw Bad();
            var raw = s.AsSpan(st, _i - st);
            if (!_names.TryGetValue(raw, out var name)) _names[raw] = name = raw.ToString().ToUpperInvariant();
            return name;
        }

        // '...' with '' for a quote and the \S\ \X\ \X2\ \X4\ \\ encodings; line breaks are not part of it.
        string Str()
        {
            // Fast path: the closing quote is found, is not doubled, and no backslash or line
            // break lies inside. The text between the quotes is then returned as is, with ''
            // giving an empty string.
            int close = s.IndexOf('\'', _i + 1);
            if (close > 0 && (close + 1 >= s.Length || s[close + 1] != '\'')
                && s.AsSpan(_i + 1, close - _i - 1).IndexOfAny('\\', '\r', '\n') < 0)
            {
                var plain = close == _i + 1 ? "" : s[(_i + 1)..close];
                _i = close + 1;
                return plain;
            }
            var sb = new StringBuilder();
            _i++;
            while (true)
            {
                if (_i >= s.Length) throw Bad();
                char c = s[_i++];
                if (c == '\'')
                {
                    if (_i < s.Length && s[_i] == '\'') { sb.Append('\''); _i++; continue; }
                    return sb.ToString();
                }
                // Line breaks inside a string are dropped.
                if (c is '\r' or '\n') continue;
                // Ordinary characters, and a backslash at the very end of the text, are appended
                // as they are.
                if (c != '\\' || _i >= s.Length) { sb.Append(c); continue; }
                if (s[_i] == '\\') { sb.Append('\\'); _i++; }
                else if (At("S\\") && _i + 2 < s.Length) { sb.Append((char)(s[_i + 2] + 128)); _i += 3; }
                else if (At("X\\") && Hex(_i + 2, 2) is int x) { sb.Append((char)x); _i += 4; }
                else if ((At("X2\\") || At("X4\\")) && s.IndexOf("\\X0\\", _i, StringComparison.Ordinal) is int end and > 0)
                {
                    int w = s[_i + 1] == '2' ? 4 : 8;
                    for (int k = _i + 3; k + w <= end; k += w)
                        if (Hex(k, w) is not int cp) continue;
                        else if (w == 4) sb.Append((char)cp);
                        else if (cp <= 0x10FFFF && !char.IsSurrogate((char)cp)) sb.Append(char.ConvertFromUtf32(cp));
                    // Moves past the four characters of "\X0\".
                    _i = end + 4;
                }
                else if (At("P") && _i + 2 < s.Length && s[_i + 2] == '\\') _i += 3;
                else sb.Append('\\');
            }
        }

        bool At(string t) => string.CompareOrdinal(s, _i, t, 0, t.Length) == 0;

        /// <summary>
        /// Null when n characters are not available at that position or are not plain hex digits.
        /// No "0x" prefix is accepted.
        /// </summary>
        int? Hex(int at, int n) =>
            at + n <= s.Length && int.TryParse(s.AsSpan(at, n), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v) ? v : null;

        // Skips blanks and /* */ comments; returns the next char, or '\0' at the end.
        char Skip()
        {
            while (_i < s.Length)
            {
                if (char.IsWhiteSpace(s[_i])) _i++;
                else if (s[_i] == '/' && _i + 1 < s.Length && s[_i + 1] == '*')
                {
                    int e = s.IndexOf("*/", _i + 2, StringComparison.Ordinal);
                    // An unterminated comment consumes the rest of the text.
                    _i = e < 0 ? s.Length : e + 2;
                }
                else return s[_i];
            }
            return '\0';
        }

        void Expect(char c)
        {
            if (Skip() != c) throw Bad();
            _i++;
        }

        /// <summary>
        /// The message names the character under the cursor, or end of file, and its offset.
        /// </summary>
        FormatException Bad() => new($"STEP: unexpected {(_i < s.Length ? $"'{s[_i]}'" : "end of file")} at {_i}");
    }
}
