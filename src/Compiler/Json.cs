/*
 * Turns JSON text into plain .NET values in one forward pass. Parse wraps the text in a Reader,
 * asks it for one value, then requires that only whitespace follows. The Reader keeps a single
 * cursor that only moves forward. Value looks at the next non-space character and hands off to the
 * object, array, string, literal or number reader. Each of these leaves the cursor just after what
 * it consumed and calls Value again for nested content. Every error is built by Fail at the
 * cursor's current position, so where the cursor stops decides the position the message reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BpfStudio.Plugins.Compiler
{
    /// <summary>
    /// Reads JSON text. Objects become <see cref="JsonObject"/>, arrays List&lt;object&gt;, numbers
    /// <see cref="JsonNumber"/>, and strings, booleans and null their own .NET values.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Malformed text, empty text and text left over after the value throw FormatException,
        /// whose message says what is wrong and at which position.
        /// </summary>
        public static object Parse(string text)
        {
            // A null text is read as empty, so it fails with "a value is missing at position 0"
            // rather than with a NullReferenceException.
            Reader reader = new Reader(text ?? "");
            object value = reader.Value();
            reader.SkipSpace();
            // Without this check "{} x" would parse as an empty object. After SkipSpace the cursor
            // sits on the x, so the error reports position 3.
            if (!reader.AtEnd) { throw reader.Fail("unexpected text after the value"); }
            return value;
        }

        private sealed class Reader
        {
            private readonly string _text;
            private int _pos;

            public Reader(string text) { _text = text; }

            public bool AtEnd => _pos >= _text.Length;

            /// <summary>Positions count characters from 0.</summary>
            public FormatException Fail(string what) =>
                new FormatException("The JSON isn't valid: " + what + " at position " + _pos + ".");

            public void SkipSpace()
            {
                // Only space, tab, newline and carriage return are skipped. Any other whitespace
                // character reaches Value and is refused as an unexpected character.
                while (!AtEnd && (_text[_pos] == ' ' || _text[_pos] == '\t' || _text[_pos] == '\n' || _text[_pos] == '\r')) { _pos++; }
            }

            public object Value()
            {
                SkipSpace();
                if (AtEnd) { throw Fail("a value is missing"); }
                char c = _text[_pos];
                switch (c)
                {
                    case '{': return Object();
                    case '[': return Array();
                    case '"': return String();
                    case 't': return Word("true", true);
                    case 'f': return Word("false", false);
                    case 'n': return Word("null", null);
                }
                // A number may start only with '-' or a digit, so "+1" and ".5" are refused here
                // as unexpected characters.
                if (c == '-' || (c >= '0' && c <= '9')) { return Number(); }
                throw Fail("unexpected character '" + c + "'");
            }

            /// <summary>
            /// Consumes c only when it is the next character. At the end of the text it returns
            /// false without moving, so callers can probe for optional characters without checking
            /// AtEnd first.
            /// </summary>
            private bool Take(char c)
            {
                if (AtEnd || _text[_pos] != c) { return false; }
                _pos++;
                return true;
            }

            private object Word(string word, object value)
            {
                // The whole word is compared before the cursor moves. For "tru" the length check
                // fails, so the error names 't' at position 0. Value only calls this when a
                // character is present, so indexing _pos is in range.
                if (_text.Length - _pos < word.Length || string.CompareOrdinal(_text, _pos, word, 0, word.Length) != 0)
                {
                    throw Fail("unexpected character '" + _text[_pos] + "'");
                }
                _pos += word.Length;
                return value;
            }

            private JsonObject Object()
            {
                JsonObject result = new JsonObject();
                // Steps past the '{' that Value has already seen.
                _pos++;
                SkipSpace();
                // An empty object is accepted only right after '{'. After a comma, a '}' fails the
                // member-name check instead, so "{\"a\":1,}" is refused at position 7.
                if (Take('}')) { return result; }
                do
                {
                    SkipSpace();
                    if (AtEnd || _text[_pos] != '"') { throw Fail("a member name is expected"); }
                    string name = String();
                    SkipSpace();
                    if (!Take(':')) { throw Fail("':' is expected"); }
                    // Set is what lets a repeated name keep its last value while staying at the
                    // position where it first appeared.
                    result.Set(name, Value());
                    SkipSpace();
                }
                while (Take(','));
                if (!Take('}')) { throw Fail("',' or '}' is expected"); }
                return result;
            }

            private List<object> Array()
            {
                List<object> result = new List<object>();
                _pos++;
                SkipSpace();
                // As with objects, ']' is accepted only right after '['. In "[1,]" the ']' reaches
                // Value and is refused as an unexpected character.
                if (Take(']')) { return result; }
                do
                {
                    result.Add(Value());
                    SkipSpace();
                }
                while (Take(','));
                // In "[1 2]" the loop stops because '2' is not a comma, leaving the cursor at 3,
                // so the message is "',' or ']' is expected at position 3".
                if (!Take(']')) { throw Fail("',' or ']' is expected"); }
                return result;
            }

            private string String()
            {
                StringBuilder sb = new StringBuilder();
                // Steps past the opening quote.
                _pos++;
                while (true)
                {
                    if (AtEnd) { throw Fail("a string is not closed"); }
                    char c = _text[_pos];
                    // Raw characters below U+0020, such as tab or newline, must be written as
                    // escapes inside a string.
                    if (c < ' ') { throw Fail("a control character in a string"); }
                    _pos++;
                    // The closing quote is consumed before returning, so the cursor ends just
                    // after the string.
                    if (c == '"') { return sb.ToString(); }
                    if (c != '\\') { sb.Append(c); continue; }

                    if (AtEnd) { throw Fail("a string is not closed"); }
                    char escape = _text[_pos++];
                    switch (escape)
                    {
                        case '"': case '\\': case '/': sb.Append(escape); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (_text.Length - _pos < 4 || !int.TryParse(_text.Substring(_pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            {
                                throw Fail("\\u needs four hex digits");
                            }
                            sb.Append((char)code);
                            _pos += 4;
                            break;
                        default:
                            // Moves back onto the escape letter so the position points at it. For
                            // "\"\\x\"" the x is at 2.
                            _pos--;
                            throw Fail("unknown escape '\\" + escape + "'");
                    }
                }
            }

            /// <summary>
            /// Sign, integer part, fraction and exponent, as JSON writes them. The text is kept as
            /// it stands.
            /// </summary>
            private JsonNumber Number()
            {
                int start = _pos;
                // The minus is optional. For "-.5" it is taken, then neither '0' nor a digit
                // follows at position 1, so the next check fails there.
                Take('-');
                // A leading 0 takes no further digits, so "01" leaves "1" over and is refused.
                if (!Take('0') && !Digits()) { throw Fail("a digit is expected"); }
                if (Take('.') && !Digits()) { throw Fail("a digit is expected after '.'"); }
                if (Take('e') || Take('E'))
                {
                    // The exponent sign is optional. For "1e" the cursor is at the end, position
                    // 2, when Digits finds nothing.
                    if (!Take('+')) { Take('-'); }
                    if (!Digits()) { throw Fail("a digit is expected in the exponent"); }
                }
                // The whole span from the sign onward is kept, so "-6.50e+2" keeps its trailing
                // zero and written sign.
                return new JsonNumber(_text.Substring(start, _pos - start));
            }

            /// <summary>
            /// Returns whether at least one digit was consumed, which is how the callers tell a
            /// missing digit apart.
            /// </summary>
            private bool Digits()
            {
                int start = _pos;
                while (!AtEnd && _text[_pos] >= '0' && _text[_pos] <= '9') { _pos++; }
                return _pos > start;
            }
        }
    }

    /// <summary>
    /// A JSON object. Members keep the order in which they were written; a repeated name keeps its
    /// last value.
    /// </summary>
    public sealed class JsonObject : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// Holds names in the order they were first written, which sets the enumeration order.
        /// _values holds each name's current value.
        /// </summary>
        private readonly List<string> _names = new List<string>();
        /// <summary>
        /// Ordinal comparison: names match only when they are exactly equal, including case.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>An absent member reads as null, as a JSON null does.</summary>
        public object this[string name]
        {
            get
            {
                object value;
                // An absent member and an explicit null both read as null here. Only enumeration
                // shows whether a member is present.
                return _values.TryGetValue(name, out value) ? value : null;
            }
        }

        internal void Set(string name, object value)
        {
            // Only a new name is appended. A repeated "s" therefore keeps its first position but
            // takes the later value.
            if (!_values.ContainsKey(name)) { _names.Add(name); }
            _values[name] = value;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Yields members in _names order, each paired with its current value.
            foreach (string name in _names) { yield return new KeyValuePair<string, object>(name, _values[name]); }
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A JSON number, kept as the text it was written in.</summary>
    public sealed class JsonNumber
    {
        private readonly string _text;

        internal JsonNumber(string text) { _text = text; }

        public double Value
        {
            // The text is parsed on every read with the invariant culture, so "-6.50e+2" gives
            // -650 whatever the current culture is.
            get { return double.Parse(_text, NumberStyles.Float, CultureInfo.InvariantCulture); }
        }

        /// <summary>The number exactly as written, so 6 gives "6" and 6.0 gives "6.0".</summary>
        public override string ToString() { return _text; }
    }
}
