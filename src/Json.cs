/*
 * Converts the tool's results to and from JSON text without an external library. JsonObject holds
 * fields in the order they were added. Json.Serialize walks objects, lists and scalars recursively
 * and tracks the depth for indentation. JsonReader is a recursive-descent parser that moves a
 * single position through one string. On reading, it rebuilds objects as JsonObject and arrays as
 * List<object>, and every number comes back as a double, even one that was written from an int.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PcCheck
{
    // Ordered key/value map: saved results keep the order their fields were added in.
    public sealed class JsonObject : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// A list rather than a dictionary, so that enumeration follows insertion order; lookups
        /// are linear scans.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Adding an existing key replaces its value at the original position, so each key appears
        /// once and keeps its first place. Keys compare ordinally and case-sensitively, and the
        /// method returns this for chaining.
        /// </summary>
        public JsonObject Add(string key, object value)
        {
            int index = _items.FindIndex(delegate(KeyValuePair<string, object> item) { return item.Key == key; });
            if (index >= 0)
            {
                _items[index] = new KeyValuePair<string, object>(key, value);
            }
            else
            {
                _items.Add(new KeyValuePair<string, object>(key, value));
            }
            return this;
        }

        /// <summary>
        /// Returns null both for a missing key and for a key stored with a null value; this method
        /// cannot tell the two apart.
        /// </summary>
        public object Get(string key)
        {
            foreach (KeyValuePair<string, object> item in _items)
            {
                if (item.Key == key)
                {
                    return item.Value;
                }
            }
            return null;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // Indented JSON text; numbers are always written with the invariant culture.
    public static class Json
    {
        /// <summary>
        /// Starts at depth 0. Nested values are indented two spaces per level, and lines end with
        /// \n only.
        /// </summary>
        public static string Serialize(object value)
        {
            StringBuilder builder = new StringBuilder();
            Write(builder, value, 0);
            return builder.ToString();
        }

        /// <summary>
        /// The order of the checks matters. string and JsonObject both implement IEnumerable, so
        /// they must be caught before the list branch. double and float must come before the
        /// type-code range, which also contains them.
        /// </summary>
        private static void Write(StringBuilder builder, object value, int depth)
        {
            if (value == null)
            {
                builder.Append("null");
            }
            else if (value is string)
            {
                WriteString(builder, (string)value);
            }
            else if (value is bool)
            {
                builder.Append((bool)value ? "true" : "false");
            }
            else if (value is double || value is float)
            {
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // NaN and infinities have no JSON form and are written as null. The R format keeps
                // enough digits to parse back to the same double, so 0.1 stays 0.1.
                builder.Append(double.IsNaN(number) || double.IsInfinity(number) ? "null" : number.ToString("R", CultureInfo.InvariantCulture));
            }
            else if (Type.GetTypeCode(value.GetType()) >= TypeCode.SByte && Type.GetTypeCode(value.GetType()) <= TypeCode.Decimal)
            {
                // Covers the integer types and decimal, whose type codes run from SByte to
                // Decimal. Char lies below that range and is written as a string further down.
                // Enums report their underlying type's code, so they are written as numbers.
                builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else if (value is JsonObject)
            {
                // Each pair is written as a quoted key, then ": ", then the value one level
                // deeper.
                WriteItems(builder, "{", "}", depth, ((JsonObject)value), delegate(KeyValuePair<string, object> item)
                {
                    WriteString(builder, item.Key);
                    builder.Append(": ");
                    Write(builder, item.Value, depth + 1);
                });
            }
            else if (value is IEnumerable)
            {
                // The items are copied out first so that WriteItems can take an
                // IEnumerable<object>. Each element then goes back through Write, so a list of
                // JsonObject values writes each one as an object.
                List<object> items = new List<object>();
                foreach (object item in (IEnumerable)value)
                {
                    items.Add(item);
                }
                WriteItems(builder, "[", "]", depth, items, delegate(object item) { Write(builder, item, depth + 1); });
            }
            else
            {
                // Anything else, such as a DateTime, is written as its invariant-culture string.
                WriteString(builder, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// An empty collection comes out as {} or [] on one line. Otherwise each item goes on its
        /// own line, indented (depth + 1) * 2 spaces, and the closer is indented depth * 2. At
        /// depth 0, an object with key a = 1 becomes {, a newline, two spaces and "a": 1, another
        /// newline, and }.
        /// </summary>
        private static void WriteItems<T>(StringBuilder builder, string open, string close, int depth, IEnumerable<T> items, Action<T> write)
        {
            builder.Append(open);
            bool first = true;
            foreach (T item in items)
            {
                builder.Append(first ? "\n" : ",\n").Append(' ', (depth + 1) * 2);
                write(item);
                first = false;
            }
            if (!first)
            {
                builder.Append('\n').Append(' ', depth * 2);
            }
            builder.Append(close);
        }

        private static void WriteString(StringBuilder builder, string text)
        {
            builder.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(c);
                        }
                        break;
                }
            }
            builder.Append('"');
        }
    }

    // Objects become JsonObject, arrays List<object>, numbers double; malformed text throws FormatException.
    public sealed class JsonReader
    {
        /// <summary>
        /// Holds the whole input. _position is the index of the next unread character and only
        /// moves forward.
        /// </summary>
        private readonly string _text;
        private int _position;

        private JsonReader(string text)
        {
            // Null text is treated as empty, so Parse(null) fails with unexpected end of text.
            _text = text ?? string.Empty;
        }

        /// <summary>
        /// Reads one value and then allows only whitespace after it. For example, "1 2" fails at
        /// position 2.
        /// </summary>
        public static object Parse(string text)
        {
            JsonReader reader = new JsonReader(text);
            object value = reader.ReadValue();
            reader.SkipWhitespace();
            if (reader._position < reader._text.Length)
            {
                throw reader.Error("unexpected text after the value");
            }
            return value;
        }

        /// <summary>
        /// The first non-space character picks the branch. Containers call ReadValue for each
        /// element, so the nesting depth is limited by the call stack.
        /// </summary>
        private object ReadValue()
        {
            SkipWhitespace();
            if (_position >= _text.Length)
            {
                throw Error("unexpected end of text");
            }
            char c = _text[_position];
            if (c == '{')
            {
                JsonObject result = new JsonObject();
                _position++;
                // Peek consumes the closer when it is present, so {} and [], with or without inner
                // whitespace, return empty containers.
                if (Peek('}'))
                {
                    return result;
                }
                do
                {
                    SkipWhitespace();
                    string key = ReadString();
                    Expect(':');
                    // A repeated key keeps its first position but takes the later value, because
                    // it goes through JsonObject.Add.
                    result.Add(key, ReadValue());
                }
                while (Next(',', '}'));
                return result;
            }
            if (c == '[')
            {
                List<object> list = new List<object>();
                _position++;
                if (Peek(']'))
                {
                    return list;
                }
                do
                {
                    // A trailing comma, as in [1,], sends ReadValue to the ']', where it fails as
                    // an unexpected character.
                    list.Add(ReadValue());
                }
                while (Next(',', ']'));
                return list;
            }
            if (c == '"')
            {
                return ReadString();
            }
            // Word checks only the letters, so "trueish" reads as true. The leftover characters
            // then fail as trailing text, or as a missing separator inside a container.
            if (Word("true"))
            {
                return true;
            }
            if (Word("false"))
            {
                return false;
            }
            if (Word("null"))
            {
                return null;
            }
            int start = _position;
            // Collects a run of number characters and lets double.TryParse decide. A run like
            // 1.2.3, or a lone '-', fails.
            while (_position < _text.Length && "+-0123456789.eE".IndexOf(_text[_position]) >= 0)
            {
                _position++;
            }
            double number;
            if (_position == start || !double.TryParse(_text.Substring(start, _position - start), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                throw Error("unexpected character");
            }
            return number;
        }

        /// <summary>
        /// Expects _position on the opening quote and leaves it just past the closing one.
        /// </summary>
        private string ReadString()
        {
            if (_position >= _text.Length || _text[_position] != '"')
            {
                throw Error("a string was expected");
            }
            _position++;
            StringBuilder builder = new StringBuilder();
            while (true)
            {
                if (_position >= _text.Length)
                {
                    throw Error("unterminated string");
                }
                char c = _text[_position++];
                if (c == '"')
                {
                    return builder.ToString();
                }
                if (c != '\\')
                {
                    builder.Append(c);
                    continue;
                }
                if (_position >= _text.Length)
                {
                    throw Error("unterminated string");
                }
                char escape = _text[_position++];
                switch (escape)
                {
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case 'b': builder.Append('\b'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'u':
                        int code;
                        if (_position + 4 > _text.Length || !int.TryParse(_text.Substring(_position, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                        {
                            throw Error("bad \\u escape");
                        }
                        builder.Append((char)code);
                        _position += 4;
                        break;
                    // Any other escaped character stands for itself, which covers \", \\ and \/.
                    default: builder.Append(escape); break;
                }
            }
        }

        private void SkipWhitespace()
        {
            while (_position < _text.Length && char.IsWhiteSpace(_text[_position]))
            {
                _position++;
            }
        }

        /// <summary>
        /// Skips whitespace before looking, and consumes the character only when it matches.
        /// </summary>
        private bool Peek(char close)
        {
            SkipWhitespace();
            if (_position < _text.Length && _text[_position] == close)
            {
                _position++;
                return true;
            }
            return false;
        }

        private void Expect(char c)
        {
            if (!Peek(c))
            {
                throw Error("'" + c + "' was expected");
            }
        }

        // True after a separator, false after the closing character.
        private bool Next(char separator, char close)
        {
            if (Peek(separator))
            {
                return true;
            }
            // Anything other than the separator must be the closer; otherwise parsing fails with a
            // message naming the closer.
            Expect(close);
            return false;
        }

        private bool Word(string word)
        {
            if (string.CompareOrdinal(_text, _position, word, 0, word.Length) == 0)
            {
                _position += word.Length;
                return true;
            }
            return false;
        }

        private FormatException Error(string message)
        {
            // The position reported is where reading stopped, at or just after the character that
            // did not fit.
            return new FormatException("Invalid JSON at position " + _position.ToString(CultureInfo.InvariantCulture) + ": " + message + ".");
        }
    }
}
