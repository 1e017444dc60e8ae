/*
 * Converts between JSON text and the JsonObject, JsonArray and JsonValue tree used for save
 * documents. ParseObject creates a Reader over the text, which moves a single offset forward
 * through the text by recursive descent. Every failure is a JsonException whose message ends with
 * that offset. Write walks the tree recursively into a StringBuilder. Both directions count depth
 * in the same way, so any tree that can be written can also be read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MuckAscendant.Systems.Save
{
    /// <summary>
    /// Reads and writes save documents. The reader is strict, since documents also arrive from
    /// other players: anything malformed, too deep or not an object at the root throws
    /// JsonException. The writer emits ASCII only and is deterministic, so
    /// Write(ParseObject(Write(d))) == Write(d).
    /// </summary>
    public static class Json
    {
        /// <summary>Nesting limit of objects and arrays, for reading and for writing.</summary>
        public const int MaxDepth = 64;

        // ---- reading ------------------------------------------------------------------------

        public static JsonObject ParseObject(string text)
        {
            if (text == null)
            {
                throw new JsonException("no document");
            }
            // A new Reader per call keeps the position and buffer per parse, so parses do not
            // share state.
            var reader = new Reader(text);
            reader.SkipSpace();
            if (reader.Peek() != '{')
            {
                throw reader.Error("the document is not an object");
            }
            // The Peek check above guarantees ReadNode starts an object, so the cast cannot fail.
            var root = (JsonObject)reader.ReadNode(0);
            reader.SkipSpace();
            // Text after the root object, such as "{} {}", is refused instead of ignored; trailing
            // whitespace passes.
            if (!reader.AtEnd)
            {
                throw reader.Error("unexpected text after the document");
            }
            return root;
        }

        private sealed class Reader
        {
            private readonly string text;
            private int pos;
            /// <summary>
            /// One buffer reused for every string, cleared at the start of each; ToString copies
            /// its contents out before the next read.
            /// </summary>
            private readonly StringBuilder buffer = new StringBuilder();

            public Reader(string text)
            {
                this.text = text;
            }

            public bool AtEnd => pos >= text.Length;

            /// <summary>The next character, or '\0' at the end.</summary>
            public char Peek()
            {
                // The '\0' sentinel lets callers test a character without checking bounds first;
                // the callers tell a real end apart from other text by using AtEnd.
                return pos < text.Length ? text[pos] : '\0';
            }

            public JsonException Error(string message)
            {
                return new JsonException(message + " at offset " + pos);
            }

            public void SkipSpace()
            {
                while (pos < text.Length)
                {
                    char c = text[pos];
                    // Only the four JSON whitespace characters are skipped; other spaces, such as
                    // a non-breaking space, are then reported as unexpected characters.
                    if (c != ' ' && c != '\t' && c != '\n' && c != '\r')
                    {
                        return;
                    }
                    pos++;
                }
            }

            /// <summary>Reads one value; depth counts the containers around it.</summary>
            public JsonNode ReadNode(int depth)
            {
                SkipSpace();
                if (AtEnd)
                {
                    throw Error("unexpected end of the document");
                }
                char c = text[pos];
                switch (c)
                {
                    case '{':
                        // Containers raise the depth by one, so the root object reads at depth 1
                        // and the 65th nested container is refused.
                        return ReadObject(depth + 1);
                    case '[':
                        return ReadArray(depth + 1);
                    case '"':
                        return new JsonValue(ReadString());
                    case 't':
                        // After a matched word nothing checks what comes next: in "trueX" the X is
                        // reported by the enclosing object or array as a missing ',' or bracket.
                        Expect("true");
                        return new JsonValue(true);
                    case 'f':
                        Expect("false");
                        return new JsonValue(false);
                    case 'n':
                        Expect("null");
                        return JsonValue.Null;
                    default:
                        if (c == '-' || (c >= '0' && c <= '9'))
                        {
                            return new JsonValue(ReadNumber());
                        }
                        throw Error("unexpected character '" + Describe(c) + "'");
                }
            }

            private JsonObject ReadObject(int depth)
            {
                // The limit is checked before recursing, so deep input fails here and not with a
                // stack overflow.
                if (depth > MaxDepth)
                {
                    throw Error("nested deeper than " + MaxDepth);
                }
                pos++; // '{'
                var result = new JsonObject();
                SkipSpace();
                if (Peek() == '}')
                {
                    pos++;
                    return result;
                }
                while (true)
                {
                    SkipSpace();
                    if (Peek() != '"')
                    {
                        // The Peek sentinel makes an end of text look like a missing key, so AtEnd
                        // picks the more precise message.
                        throw AtEnd ? Error("unexpected end of the document") : Error("a key was expected");
                    }
                    string key = ReadString();
                    SkipSpace();
                    if (Peek() != ':')
                    {
                        throw AtEnd ? Error("unexpected end of the document") : Error("':' was expected");
                    }
                    pos++;
                    // The value reads at the object's own depth, and only a nested container adds
                    // one.
                    result.Set(key, ReadNode(depth));
                    SkipSpace();
                    char c = Peek();
                    // The position moves past the separator before it is checked; the pos-- before
                    // the throw restores it so the error offset names the bad character, and so
                    // AtEnd is correct if the text ended there.
                    pos++;
                    if (c == '}')
                    {
                        return result;
                    }
                    if (c != ',')
                    {
                        pos--;
                        throw AtEnd ? Error("unexpected end of the document") : Error("',' or '}' was expected");
                    }
                }
            }

            private JsonArray ReadArray(int depth)
            {
                if (depth > MaxDepth)
                {
                    throw Error("nested deeper than " + MaxDepth);
                }
                pos++; // '['
                var result = new JsonArray();
                SkipSpace();
                if (Peek() == ']')
                {
                    pos++;
                    return result;
                }
                while (true)
                {
                    // Also reached after a comma, so a trailing comma such as "[1,]" fails in
                    // ReadNode on the ']'.
                    result.Add(ReadNode(depth));
                    SkipSpace();
                    char c = Peek();
                    pos++;
                    if (c == ']')
                    {
                        return result;
                    }
                    if (c != ',')
                    {
                        pos--;
                        throw AtEnd ? Error("unexpected end of the document") : Error("',' or ']' was expected");
                    }
                }
            }

            private void Expect(string word)
            {
                // The comparison also fails when the text ends partway through the word, so "tru"
                // at the end is an unknown word and not an out-of-range read.
                if (string.CompareOrdinal(text, pos, word, 0, word.Length) != 0)
                {
                    throw Error("unknown word");
                }
                pos += word.Length;
            }

            /// <summary>
            /// A string from its opening quote. Each \uXXXX escape gives one UTF-16 unit, so an
            /// escaped surrogate pair becomes the pair again (and a lone one stays as written).
            /// </summary>
            private string ReadString()
            {
                pos++; // opening quote
                buffer.Length = 0;
                while (true)
                {
                    if (AtEnd)
                    {
                        throw Error("unterminated string");
                    }
                    char c = text[pos++];
                    if (c == '"')
                    {
                        return buffer.ToString();
                    }
                    // Raw characters below space, including newlines and tabs, must be escaped;
                    // stepping back makes the offset point at the character.
                    if (c < ' ')
                    {
                        pos--;
                        throw Error("control character in a string");
                    }
                    if (c != '\\')
                    {
                        buffer.Append(c);
                        continue;
                    }
                    if (AtEnd)
                    {
                        throw Error("unterminated string");
                    }
                    char e = text[pos++];
                    switch (e)
                    {
                        case '"': buffer.Append('"'); break;
                        case '\\': buffer.Append('\\'); break;
                        case '/': buffer.Append('/'); break;
                        case 'b': buffer.Append('\b'); break;
                        case 'f': buffer.Append('\f'); break;
                        case 'n': buffer.Append('\n'); break;
                        case 'r': buffer.Append('\r'); break;
                        case 't': buffer.Append('\t'); break;
                        case 'u': buffer.Append(ReadHex()); break;
                        default:
                            pos--;
                            throw Error("bad escape '\\" + Describe(e) + "'");
                    }
                }
            }

            private char ReadHex()
            {
                if (pos + 4 > text.Length)
                {
                    throw Error("unterminated string");
                }
                int value = 0;
                for (int i = 0; i < 4; i++)
                {
                    char c = text[pos + i];
                    int digit = c >= '0' && c <= '9' ? c - '0'
                        : c >= 'a' && c <= 'f' ? c - 'a' + 10
                        : c >= 'A' && c <= 'F' ? c - 'A' + 10
                        : -1;
                    if (digit < 0)
                    {
                        throw Error("bad \\u escape");
                    }
                    // Digits accumulate high nibble first: "00e9" gives 0, 0, 14, then 14 * 16 + 9
                    // = 233.
                    value = value * 16 + digit;
                }
                pos += 4;
                return (char)value;
            }

            /// <summary>JSON's number grammar: -?(0|[1-9][0-9]*)(.[0-9]+)?([eE][+-]?[0-9]+)?</summary>
            private double ReadNumber()
            {
                int start = pos;
                if (Peek() == '-')
                {
                    pos++;
                }
                // A leading 0 ends the integer part, so "012" reads as 0 and the '1' then fails as
                // a missing ',' or bracket.
                if (Peek() == '0')
                {
                    pos++;
                }
                else if (!Digits())
                {
                    throw AtEnd ? Error("unexpected end of the document") : Error("a digit was expected");
                }
                if (Peek() == '.')
                {
                    pos++;
                    // A fraction needs at least one digit, so "1." is refused, as is "1e" in the
                    // exponent branch below.
                    if (!Digits())
                    {
                        throw Error("a digit was expected after '.'");
                    }
                }
                if (Peek() == 'e' || Peek() == 'E')
                {
                    pos++;
                    if (Peek() == '+' || Peek() == '-')
                    {
                        pos++;
                    }
                    if (!Digits())
                    {
                        throw Error("a digit was expected in the exponent");
                    }
                }
                double value;
                // Out-of-range numbers fail to parse on some runtimes and become infinite on
                // others; both are refused, so every document reads the same everywhere.
                if (!double.TryParse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                    || double.IsInfinity(value) || double.IsNaN(value))
                {
                    // Resetting the position makes the error offset point at the start of the
                    // number, such as "1e400".
                    pos = start;
                    throw Error("number out of range");
                }
                return value;
            }

            private bool Digits()
            {
                int start = pos;
                while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9')
                {
                    pos++;
                }
                return pos > start;
            }

            private static string Describe(char c)
            {
                return c >= ' ' && c < 127 ? c.ToString() : "\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture);
            }
        }

        // ---- writing ------------------------------------------------------------------------

        /// <summary>
        /// ASCII text of a node. Pretty mode puts each member on its own line, indented by two
        /// spaces per level, with "\n" line ends on every platform.
        /// </summary>
        public static string Write(JsonNode node, bool pretty)
        {
            var output = new StringBuilder();
            // Starts at depth 0 so the root container counts as depth 1, matching the reader's
            // limit.
            WriteNode(output, node, pretty, 0);
            return output.ToString();
        }

        private static void WriteNode(StringBuilder output, JsonNode node, bool pretty, int depth)
        {
            // A null child is written as the JSON null, so a missing node reads back as null.
            if (node == null)
            {
                output.Append("null");
                return;
            }
            if (node is JsonObject obj)
            {
                WriteObject(output, obj, pretty, depth + 1);
                return;
            }
            if (node is JsonArray array)
            {
                WriteArray(output, array, pretty, depth + 1);
                return;
            }
            if (node is JsonValue value)
            {
                WriteValue(output, value.Value);
                return;
            }
            // Any other JsonNode subtype stops the write with an exception and is never silently
            // skipped.
            throw new JsonException("cannot write a " + node.GetType().Name);
        }

        private static void WriteObject(StringBuilder output, JsonObject obj, bool pretty, int depth)
        {
            // The same limit as reading, so a written document never exceeds what ParseObject
            // accepts.
            if (depth > MaxDepth)
            {
                throw new JsonException("nested deeper than " + MaxDepth);
            }
            if (obj.Count == 0)
            {
                output.Append("{}");
                return;
            }
            output.Append('{');
            bool first = true;
            foreach (KeyValuePair<string, JsonNode> entry in obj.Entries)
            {
                if (!first)
                {
                    output.Append(',');
                }
                first = false;
                // Members sit at depth * 2 spaces and the closing brace at (depth - 1) * 2. For
                // example, a root object's members get 2 spaces and its brace none.
                NewLine(output, pretty, depth);
                WriteString(output, entry.Key);
                // Pretty mode adds a space after the colon, and compact mode writes no whitespace
                // at all.
                output.Append(pretty ? ": " : ":");
                WriteNode(output, entry.Value, pretty, depth);
            }
            NewLine(output, pretty, depth - 1);
            output.Append('}');
        }

        private static void WriteArray(StringBuilder output, JsonArray array, bool pretty, int depth)
        {
            if (depth > MaxDepth)
            {
                throw new JsonException("nested deeper than " + MaxDepth);
            }
            if (array.Count == 0)
            {
                output.Append("[]");
                return;
            }
            output.Append('[');
            for (int i = 0; i < array.Items.Count; i++)
            {
                if (i > 0)
                {
                    output.Append(',');
                }
                NewLine(output, pretty, depth);
                WriteNode(output, array.Items[i], pretty, depth);
            }
            NewLine(output, pretty, depth - 1);
            output.Append(']');
        }

        private static void NewLine(StringBuilder output, bool pretty, int depth)
        {
            if (pretty)
            {
                // Always "\n", so the same tree gives the same text on every platform.
                output.Append('\n').Append(' ', depth * 2);
            }
        }

        private static void WriteValue(StringBuilder output, object value)
        {
            if (value == null)
            {
                output.Append("null");
            }
            else if (value is string text)
            {
                WriteString(output, text);
            }
            else if (value is bool flag)
            {
                output.Append(flag ? "true" : "false");
            }
            else if (value is double number)
            {
                WriteNumber(output, number);
            }
            else if (value is int || value is long || value is float)
            {
                // Other numbers are written as the double they convert to.
                WriteNumber(output, Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }
            else
            {
                // Types such as decimal are refused, not formatted in a way that might not read
                // back.
                throw new JsonException("cannot write a " + value.GetType().Name);
            }
        }

        /// <summary>
        /// Integers (below 2^63) without exponent or fraction, other numbers in their shortest
        /// form that parses back to the same double ("R", or G17 where "R" falls short). JSON has
        /// no NaN or infinity, so those are written as null, which readers take as "missing".
        /// </summary>
        private static void WriteNumber(StringBuilder output, double number)
        {
            if (double.IsNaN(number) || double.IsInfinity(number))
            {
                output.Append("null");
                return;
            }
            // The 9.2e18 bound keeps the cast under long's maximum of about 9.22e18. For example,
            // 3.0 is written as "3", while 1e19 falls through to "R" and is written as "1E+19".
            if (number == Math.Floor(number) && Math.Abs(number) < 9.2e18)
            {
                // -0 is written as 0.
                output.Append(((long)number).ToString(CultureInfo.InvariantCulture));
                return;
            }
            string text = number.ToString("R", CultureInfo.InvariantCulture);
            double back;
            // "R" is checked by parsing it back; only when it does not give the same double is the
            // longer G17 form used.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out back) || back != number)
            {
                text = number.ToString("G17", CultureInfo.InvariantCulture);
            }
            output.Append(text);
        }

        /// <summary>Quoted and escaped; every character outside printable ASCII becomes \uXXXX.</summary>
        private static void WriteString(StringBuilder output, string text)
        {
            output.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': output.Append("\\\""); break;
                    case '\\': output.Append("\\\\"); break;
                    case '\b': output.Append("\\b"); break;
                    case '\f': output.Append("\\f"); break;
                    case '\n': output.Append("\\n"); break;
                    case '\r': output.Append("\\r"); break;
                    case '\t': output.Append("\\t"); break;
                    default:
                        if (c < ' ' || c > '~')
                        {
                            output.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            output.Append(c);
                        }
                        break;
                }
            }
            output.Append('"');
        }
    }
}
