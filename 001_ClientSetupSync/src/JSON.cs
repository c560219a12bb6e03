/*
 * Reads and writes JSON text with a recursive-descent parser and a recursive serializer over
 * non-generic collections. JsonDecode starts ParseValue at index 0. ParseValue looks at the first
 * non-blank character and hands off to ParseObject, ParseArray, ParseString, a literal or
 * ParseNumber; each of these moves the one shared index forward by ref and calls ParseValue again
 * for nested values. The helpers do no end-of-text checks, so reading past the end throws, and
 * JsonDecode turns that, like every other exception, into null. JsonEncode works the other way:
 * SerializeValue recurses into dictionaries and lists, and SerializeString applies the same escape
 * table that ParseString reads.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace K7JSONParser
{
    public static class JSON
    {
        //An escape's letter and the character it stands for; '/' is read but not written escaped
        const string ESCAPED = "\"\\bfnrt/";
        /// <summary>
        /// Same order as ESCAPED, so a position found in either table gives the matching character
        /// in the other; its last entry '/' sits at position 7, outside the first seven that
        /// SerializeString searches.
        /// </summary>
        const string UNESCAPED = "\"\\\b\f\n\r\t/";

        //Object becomes a Hashtable, array an ArrayList, integer a long; invalid text gives null
        public static object JsonDecode(string json)
        {
            if (json == null)
                return null;

            int index = 0;
            try
            {
                object value = ParseValue(json, ref index);
                SkipWhiteSpace(json, ref index);
                // Text after the value makes the result null: for "{} x" the index stops at 'x',
                // short of json.Length.
                return index == json.Length ? value : null;
            }
            catch (Exception)
            {
                // Also catches the IndexOutOfRangeException the helpers raise when they read past
                // the end, as for "" or an unclosed object, and the FormatException from
                // double.Parse for a lone "-".
                return null;
            }
        }

        public static string JsonEncode(object json)
        {
            StringBuilder builder = new StringBuilder();
            SerializeValue(json, builder);
            return builder.ToString();
        }

        static void SkipWhiteSpace(string json, ref int index)
        {
            while (index < json.Length && " \t\r\n".IndexOf(json[index]) >= 0)
            {
                index++;
            }
        }

        static void Expect(string json, ref int index, string token)
        {
            // Compares at most token.Length characters from index; when the text ends sooner the
            // shorter run still differs, so "tru" throws instead of matching "true".
            if (string.CompareOrdinal(json, index, token, 0, token.Length) != 0)
            {
                throw new FormatException("Expected " + token + " at " + index);
            }
            index += token.Length;
        }

        static object ParseValue(string json, ref int index)
        {
            SkipWhiteSpace(json, ref index);
            // Throws IndexOutOfRangeException when nothing but whitespace remains, which
            // JsonDecode reports as null.
            char c = json[index];
            switch (c)
            {
                case '{':
                    return ParseObject(json, ref index);
                case '[':
                    return ParseArray(json, ref index);
                case '"':
                    return ParseString(json, ref index);
                case 't':
                    Expect(json, ref index, "true");
                    return true;
                case 'f':
                    Expect(json, ref index, "false");
                    return false;
                case 'n':
                    Expect(json, ref index, "null");
                    return null;
            }
            // Only '-' or a digit may start a number, so "+1" and ".5" are rejected here.
            if (c == '-' || char.IsDigit(c))
            {
                return ParseNumber(json, ref index);
            }
            throw new FormatException("Unexpected " + c + " at " + index);
        }

        static Hashtable ParseObject(string json, ref int index)
        {
            Hashtable table = new Hashtable();
            // Steps over the '{'; ParseArray and ParseString step over their opening character the
            // same way.
            index++;
            SkipWhiteSpace(json, ref index);
            if (json[index] == '}')
            {
                index++;
                return table;
            }
            while (true)
            {
                SkipWhiteSpace(json, ref index);
                // Names must be quoted strings; this also rejects a trailing comma as in
                // {"ver":3,}, where '}' stands where a name is expected.
                if (json[index] != '"')
                {
                    throw new FormatException("Expected a name at " + index);
                }
                string name = ParseString(json, ref index);
                SkipWhiteSpace(json, ref index);
                Expect(json, ref index, ":");
                // A repeated name overwrites the earlier value, and the Hashtable keeps no order
                // of names.
                table[name] = ParseValue(json, ref index);
                SkipWhiteSpace(json, ref index);
                if (json[index] == '}')
                {
                    index++;
                    return table;
                }
                // After a member only '}' or ',' is accepted; any other character throws.
                Expect(json, ref index, ",");
            }
        }

        static ArrayList ParseArray(string json, ref int index)
        {
            ArrayList array = new ArrayList();
            index++;
            SkipWhiteSpace(json, ref index);
            if (json[index] == ']')
            {
                index++;
                return array;
            }
            while (true)
            {
                array.Add(ParseValue(json, ref index));
                SkipWhiteSpace(json, ref index);
                if (json[index] == ']')
                {
                    index++;
                    return array;
                }
                // In [1 2] the '2' is neither ']' nor ',' so this throws.
                Expect(json, ref index, ",");
            }
        }

        static string ParseString(string json, ref int index)
        {
            StringBuilder builder = new StringBuilder();
            index++;
            while (true)
            {
                // The post-increment leaves index just past the character read, so after the
                // closing quote index already points beyond the string.
                char c = json[index++];
                if (c == '"')
                {
                    return builder.ToString();
                }
                // Raw characters below space, such as an unescaped newline, are not allowed inside
                // a string.
                if (c < ' ')
                {
                    throw new FormatException("Control character in string at " + index);
                }
                if (c != '\\')
                {
                    builder.Append(c);
                    continue;
                }
                c = json[index++];
                if (c == 'u')
                {
                    builder.Append((char)int.Parse(json.Substring(index, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
                    index += 4;
                }
                else if (ESCAPED.IndexOf(c) >= 0)
                {
                    builder.Append(UNESCAPED[ESCAPED.IndexOf(c)]);
                }
                else
                {
                    // Escape letters outside ESCAPED, such as \x, are rejected.
                    throw new FormatException("Invalid escape at " + index);
                }
            }
        }

        static object ParseNumber(string json, ref int index)
        {
            int start = index;
            // Takes the whole run of number characters without checking their order; the parse
            // below decides whether the run is valid.
            while (index < json.Length && "+-0123456789.eE".IndexOf(json[index]) >= 0)
            {
                index++;
            }
            string strNumber = json.Substring(start, index - start);
            long lngNumber;
            // Integers come back as long, never int: "-42" gives -42L. Fractions, exponents and
            // integers beyond the long range fail this parse and fall through to double, so
            // "2.5e1" gives 25.0.
            if (long.TryParse(strNumber, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out lngNumber))
            {
                return lngNumber;
            }
            // Throws FormatException for runs such as "-" or "1-2".
            return double.Parse(strNumber, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
        }

        static void SerializeValue(object value, StringBuilder builder)
        {
            if (value == null)
            {
                builder.Append("null");
            }
            else if (value is string)
            {
                SerializeString((string)value, builder);
            }
            else if (value is bool)
            {
                builder.Append((bool)value ? "true" : "false");
            }
            else if (value is IDictionary)
            {
                // Each key is written through ToString as a string. The separator holds "{" until
                // the first entry is written and "," after it; if it is still "{" at the end there
                // were no entries, so "{}" is written.
                string strSeparator = "{";
                foreach (DictionaryEntry deEntry in (IDictionary)value)
                {
                    builder.Append(strSeparator);
                    SerializeString(deEntry.Key.ToString(), builder);
                    builder.Append(':');
                    SerializeValue(deEntry.Value, builder);
                    strSeparator = ",";
                }
                builder.Append(strSeparator == "{" ? "{}" : "}");
            }
            else if (value is IList)
            {
                string strSeparator = "[";
                foreach (object item in (IList)value)
                {
                    builder.Append(strSeparator);
                    SerializeValue(item, builder);
                    strSeparator = ",";
                }
                builder.Append(strSeparator == "[" ? "[]" : "]");
            }
            else if (value is double || value is float)
            {
                // "R" writes a double so that it parses back to the same value, e.g. 0.1 stays
                // 0.1; a whole value such as 25.0 is written "25" and so decodes as the long 25.
                builder.Append(Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture));
            }
            else
            {
                // Integers and any other type take their invariant-culture text, e.g. int 1 gives
                // "1", which decodes as 1L.
                builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        static void SerializeString(string value, StringBuilder builder)
        {
            builder.Append('"');
            foreach (char c in value)
            {
                // Searching only the first seven entries leaves '/' unescaped; a quote becomes \"
                // and a newline \n.
                int intEscape = UNESCAPED.IndexOf(c, 0, 7);
                if (intEscape >= 0)
                    builder.Append('\\').Append(ESCAPED[intEscape]);
                else if (c < ' ')
                    builder.Append("\\u" + ((int)c).ToString("x4"));
                else
                    builder.Append(c);
            }
            builder.Append('"');
        }
    }
}
