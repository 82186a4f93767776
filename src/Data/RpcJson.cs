/*
 * Converts values to and from a compact JSON text, using one set of type rules in both directions.
 * Serialize passes a value to Write, which chooses a shape from the declared type. Write checks
 * the type in a fixed order: null, tagged loose values, primitives, text-carried kinds (dates,
 * spans, Guids, bytes), tables, records, dictionaries, lists and arrays, and last any object,
 * written member by member. Deserialize runs the Parser into a neutral tree of dictionaries,
 * lists, strings, booleans, nulls and Number wrappers. Convert then walks that tree against the
 * declared type in the same order. NeedsTag, DictionaryTypes, IsList and the cached Members lists
 * serve both sides, so a rule changed on one side must change on the other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace OBLEBEX.Data
{
    /// <summary>
    /// Turns the values exchanged with the ObleBex service into a small
    /// JSON text and back again.
    ///
    /// Objects are written as their public properties and fields by name,
    /// and read back by matching those names, ignoring case if needed.
    /// Tables and records have their own shapes, and values declared as
    /// object or an abstract type travel with a type tag.
    /// </summary>
    internal static class RpcJson
    {
        // The kinds a tagged value or a table column can hold, by the tag
        // written for them.
        private static readonly Dictionary<string, Type> Tags =
            new Dictionary<string, Type>
            {
                { "s", typeof(string) },
                { "b", typeof(bool) },
                { "i", typeof(int) },
                { "l", typeof(long) },
                { "h", typeof(short) },
                { "y", typeof(byte) },
                { "d", typeof(decimal) },
                { "f", typeof(double) },
                { "r", typeof(float) },
                { "c", typeof(char) },
                { "dt", typeof(DateTime) },
                { "ts", typeof(TimeSpan) },
                { "g", typeof(Guid) },
                { "bytes", typeof(byte[]) }
            };

        /// <summary>
        /// Holds a number exactly as its text appeared, so the real parse waits until Convert knows
        /// the target type. For example, 12345678901234567890 stays exact for a ulong or decimal
        /// field, where an early double would round it.
        /// </summary>
        private sealed class Number
        {
            public readonly string Text;
            public Number(string text) { Text = text; }
        }

        /// <summary>
        /// Dictionary does not support concurrent writers, so Members takes a lock on this cache
        /// for every lookup and insert.
        /// </summary>
        private static readonly Dictionary<Type, Member[]> MemberCache =
            new Dictionary<Type, Member[]>();

        #region Outbound

        /// <summary>
        /// The declared type, not the runtime type, chooses the shape. Passing typeof(object)
        /// therefore makes even a plain string go out tagged, as {"$t":"s","v":"x"}.
        /// </summary>
        public static string Serialize(object value, Type type)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, value, type);
            return sb.ToString();
        }

        /// <summary>
        /// Each branch appends exactly one JSON value and returns. The tag check comes first, so an
        /// int declared as object is tagged. DataTable and Record are matched before the generic
        /// dictionary, list and member branches can claim them.
        /// </summary>
        private static void Write(StringBuilder sb, object v, Type declared)
        {
            // DBNull from table cells and plain null both become JSON null. This is checked before
            // the type, so a null never reaches one of the casts below.
            if (v == null || v is DBNull) { sb.Append("null"); return; }

            // A Nullable<T> declaration is treated as T. Its non-null value is already boxed as a
            // plain T, so the casts below hold.
            Type t = Nullable.GetUnderlyingType(declared) ?? declared;

            // A value declared as object or an abstract type is written
            // with a tag, so it is read on the other side as its real kind.
            if (NeedsTag(t)) { WriteTagged(sb, v); return; }

            if (t == typeof(string)) { WriteString(sb, (string)v); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            // Enums go as their number, not their name; ToInt64 widens any underlying type, so an
            // enum member with value 3 is written as 3.
            if (t.IsEnum) { sb.Append(System.Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            // All integer kinds go through ToString with the invariant culture, so no group
            // separators or local minus signs appear.
            if (t == typeof(int) || t == typeof(long) || t == typeof(short) ||
                t == typeof(byte) || t == typeof(sbyte) || t == typeof(uint) ||
                t == typeof(ulong) || t == typeof(ushort))
            { sb.Append(System.Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (t == typeof(decimal)) { sb.Append(((decimal)v).ToString(CultureInfo.InvariantCulture)); return; }
            // The R format keeps enough digits for parsing to give back the same double. For
            // example, 0.1 goes as 0.1, and 1E+20 keeps its exponent, which the parser's number
            // scan accepts.
            if (t == typeof(double)) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float)) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(char)) { WriteString(sb, ((char)v).ToString()); return; }

            // Dates, spans, Guids and byte arrays all travel as JSON strings. Convert reads them
            // back only because the reading side declares the same type.
            if (t == typeof(DateTime))
            { WriteString(sb, DateText((DateTime)v)); return; }
            // The c format gives [-][d.]hh:mm:ss[.fffffff], for example 1.02:03:04.5000000. This
            // is the exact format ParseExact expects when reading.
            if (t == typeof(TimeSpan))
            { WriteString(sb, ((TimeSpan)v).ToString("c", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(Guid)) { WriteString(sb, ((Guid)v).ToString("D")); return; }
            if (t == typeof(byte[])) { WriteString(sb, System.Convert.ToBase64String((byte[])v)); return; }

            if (t == typeof(DataTable)) { WriteTable(sb, (DataTable)v); return; }
            if (t == typeof(Record)) { WriteRecord(sb, (Record)v); return; }

            // dict holds the key and value types. Keys are always written as JSON names through
            // KeyText, and values are written by the declared value type dict[1].
            Type[] dict = DictionaryTypes(t);
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                // Entries go out in the dictionary's own enumeration order; the reader does not
                // depend on that order.
                foreach (DictionaryEntry e in (IDictionary)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, KeyText(e.Key));
                    sb.Append(':');
                    Write(sb, e.Value, dict[1]);
                }
                sb.Append('}');
                return;
            }

            // Arrays and the generic list shapes become JSON arrays. Each element is written by
            // the declared element type, so a List<object> writes every element tagged.
            if (IsList(t) || t.IsArray)
            {
                Type item = ItemType(t);
                sb.Append('[');
                bool first = true;
                foreach (object o in (IEnumerable)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, o, item);
                }
                sb.Append(']');
                return;
            }

            // Any other value is written as an object of its public members. The members are
            // looked up on the runtime type, so a derived class sends its extra members too. Each
            // member's value is written by that member's declared type.
            sb.Append('{');
            bool wroteMember = false;
            foreach (Member m in Members(v.GetType()))
            {
                if (wroteMember) sb.Append(',');
                wroteMember = true;
                WriteString(sb, m.Name);
                sb.Append(':');
                Write(sb, m.Get(v), m.Type);
            }
            sb.Append('}');
        }

        /// <summary>
        /// Wraps a value as {"$t":tag,"v":value}. The inner value is written by its runtime type,
        /// which TagOf has just confirmed is a plain kind, so it never recurses into another tag.
        /// For example, a boxed 5 under an object declaration becomes {"$t":"i","v":5}. Lists,
        /// classes and enums have no tag and are refused.
        /// </summary>
        private static void WriteTagged(StringBuilder sb, object v)
        {
            Type actual = v.GetType();
            string tag = TagOf(actual);
            if (tag == null)
                throw new NotSupportedException(
                    "A value of type " + actual.Name + " cannot be sent to the server.");
            sb.Append("{\"$t\":\"").Append(tag).Append("\",\"v\":");
            Write(sb, v, actual);
            sb.Append('}');
        }

        /// <summary>
        /// A linear scan of the small Tags table, matching the exact type only. An enum or a
        /// derived type finds no tag, and null is returned.
        /// </summary>
        private static string TagOf(Type t)
        {
            foreach (KeyValuePair<string, Type> pair in Tags)
                if (pair.Value == t) return pair.Key;
            return null;
        }

        // A table goes as its column names and tags, then its rows.
        private static void WriteTable(StringBuilder sb, DataTable table)
        {
            // For a table with a string column Name and an int column Days and one row, the output
            // is {"columns":[{"n":"Name","t":"s"},{"n":"Days","t":"i"}],"rows":[["A",3]]}. Every
            // column must have a tag; one without stops the whole write with an exception.
            sb.Append("{\"columns\":[");
            for (int i = 0; i < table.Columns.Count; i++)
            {
                if (i > 0) sb.Append(',');
                DataColumn c = table.Columns[i];
                string tag = TagOf(c.DataType);
                if (tag == null)
                    throw new NotSupportedException(
                        "A report column of type " + c.DataType.Name + " cannot be sent to the server.");
                sb.Append("{\"n\":");
                WriteString(sb, c.ColumnName);
                sb.Append(",\"t\":\"").Append(tag).Append("\"}");
            }
            sb.Append("],\"rows\":[");
            // Each row is an array of cells in column order. A DBNull cell becomes null through
            // Write's first check, and ReadTable turns it back into DBNull.
            for (int r = 0; r < table.Rows.Count; r++)
            {
                if (r > 0) sb.Append(',');
                sb.Append('[');
                for (int f = 0; f < table.Columns.Count; f++)
                {
                    if (f > 0) sb.Append(',');
                    // Cells are written by the column's DataType rather than as object, so they
                    // carry no tags; the column tags are enough to read them back.
                    Write(sb, table.Rows[r][f], table.Columns[f].DataType);
                }
                sb.Append(']');
            }
            sb.Append("]}");
        }

        // A record goes as its Id and its Values.
        private static void WriteRecord(StringBuilder sb, Record record)
        {
            // Each value is declared as object, so it travels tagged. That lets ReadRecord restore
            // its kind without any schema.
            sb.Append("{\"Id\":")
              .Append(record.Id.ToString(CultureInfo.InvariantCulture))
              .Append(",\"Values\":{");
            bool first = true;
            foreach (KeyValuePair<string, object> f in record.AllValues)
            {
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, f.Key);
                sb.Append(':');
                Write(sb, f.Value, typeof(object));
            }
            sb.Append("}}");
        }

        // Whatever key a dictionary wore is written back as the same kind.
        private static string KeyText(object key)
        {
            // Must mirror ReadKey. Dates use the same full-precision text, enums their number, and
            // anything else its invariant text, so a decimal key 1.5 is written as "1.5" in any
            // locale.
            if (key is DateTime) return DateText((DateTime)key);
            if (key.GetType().IsEnum)
                return System.Convert.ToInt64(key, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            return System.Convert.ToString(key, CultureInfo.InvariantCulture);
        }

        // A moment is written at full precision, without an offset.
        private static string DateText(DateTime value)
        {
            // Quoted separators keep the custom format fixed in every culture. Seven fractional
            // digits keep every tick, so ReadDate gives back the same clock value, with kind
            // Unspecified.
            return value.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffff",
                                  CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An offset is recognised by a trailing Z, or by a + or - after index 18. That index is
        /// past the date's own hyphens at 4 and 7, since yyyy-MM-ddTHH:mm:ss is 19 characters.
        /// DateTimeOffset.DateTime then drops the offset, so text ending T10:00:00+02:00 gives
        /// 10:00.
        /// </summary>
        private static DateTime ReadDate(string text)
        {
            // Text with an offset keeps its own clock time; the result is
            // always of kind Unspecified.
            return DateTime.SpecifyKind(
                text.EndsWith("Z", StringComparison.Ordinal) ||
                (text.Length > 19 && (text.LastIndexOf('+') > 18 || text.LastIndexOf('-') > 18))
                    ? DateTimeOffset.Parse(text, CultureInfo.InvariantCulture).DateTime
                    : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None),
                DateTimeKind.Unspecified);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default: if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); else sb.Append(c); break;
                }
            }
            sb.Append('"');
        }

        #endregion

        #region Inbound

        /// <summary>
        /// The whole text is parsed and checked for trailing text before anything is converted. A
        /// malformed document therefore fails with FormatException before any object is built.
        /// </summary>
        public static object Deserialize(string json, Type type)
        {
            Parser p = new Parser(json);
            object tree = p.ReadValue();
            p.End();
            return Convert(tree, type);
        }

        // Read the document into the common trees, without a declared type.
        public static object Parse(string json)
        {
            // Numbers in the returned tree are the private Number wrapper, so code outside this
            // class can only pass the tree on to ConvertTree, not read those numbers itself.
            Parser p = new Parser(json);
            object tree = p.ReadValue();
            p.End();
            return tree;
        }

        // Convert an already-read tree to the declared field type.
        public static object ConvertTree(object tree, Type type)
        {
            return Convert(tree, type);
        }

        /// <summary>
        /// A recursive-descent reader with i as the one cursor shared by every method. Each Read
        /// method starts on its value's first character and leaves i just past its last. The
        /// results are plain dictionaries, lists, strings, bools, nulls or Number, and no type
        /// knowledge is used here.
        /// </summary>
        private sealed class Parser
        {
            private readonly string s;
            private int i;

            /// <summary>
            /// Null text is read as empty, so it fails in ReadValue with the ended-too-early
            /// message.
            /// </summary>
            public Parser(string text) { s = text ?? ""; }

            public void End()
            {
                SkipSpace();
                if (i != s.Length)
                    throw new FormatException("Unexpected text after the JSON value.");
            }

            /// <summary>
            /// Dispatches on the first non-space character. Anything else is collected as a number
            /// from the characters + - digits . e E, in any order. The text is checked only when
            /// Convert parses it for the target type, so 1-2 is accepted here and fails later in
            /// Int32.Parse.
            /// </summary>
            public object ReadValue()
            {
                SkipSpace();
                if (i >= s.Length)
                    throw new FormatException("The JSON text ended too early.");
                char c = s[i];
                if (c == '{') return ReadObject();
                if (c == '[') return ReadArray();
                if (c == '"') return ReadString();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;

                int start = i;
                while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                if (i == start)
                    throw new FormatException("Unexpected character '" + c + "' in the JSON text.");
                return new Number(s.Substring(start, i - start));
            }

            /// <summary>
            /// CompareOrdinal compares only as far as the text reaches, so a shorter remainder such
            /// as tru does not match. On a match the cursor moves past the word.
            /// </summary>
            private bool Word(string w)
            {
                if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
                i += w.Length;
                return true;
            }

            /// <summary>
            /// The opening brace is skipped unchecked, because ReadValue calls this only on '{'. A
            /// repeated name keeps its last value, since the indexer overwrites.
            /// </summary>
            private Dictionary<string, object> ReadObject()
            {
                Dictionary<string, object> result = new Dictionary<string, object>();
                i++;
                SkipSpace();
                if (Peek() == '}') { i++; return result; }
                while (true)
                {
                    SkipSpace();
                    string name = ReadString();
                    SkipSpace();
                    Expect(':');
                    result[name] = ReadValue();
                    SkipSpace();
                    // A comma continues the loop and anything else ends it; Expect('}') then
                    // rejects anything that is not a closing brace.
                    if (Peek() == ',') { i++; continue; }
                    break;
                }
                Expect('}');
                return result;
            }

            /// <summary>
            /// Works like ReadObject but without names. For example, [1,2] gives a list of two
            /// Number items.
            /// </summary>
            private List<object> ReadArray()
            {
                List<object> result = new List<object>();
                i++;
                SkipSpace();
                if (Peek() == ']') { i++; return result; }
                while (true)
                {
                    result.Add(ReadValue());
                    SkipSpace();
                    if (Peek() == ',') { i++; continue; }
                    break;
                }
                Expect(']');
                return result;
            }

            private string ReadString()
            {
                Expect('"');
                StringBuilder sb = new StringBuilder();
                while (true)
                {
                    if (i >= s.Length)
                        throw new FormatException("A JSON string was not closed.");
                    char c = s[i++];
                    if (c == '"') break;
                    if (c != '\\') { sb.Append(c); continue; }
                    char e = s[i++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        default: throw new FormatException("Bad escape in a JSON string.");
                    }
                }
                return sb.ToString();
            }

            /// <summary>
            /// Returns '\0' at the end of the text. No caller tests for that character, so running
            /// out of text becomes an Expect failure rather than an index error.
            /// </summary>
            private char Peek() { return i < s.Length ? s[i] : '\0'; }

            private void Expect(char c)
            {
                if (Peek() != c)
                    throw new FormatException("'" + c + "' expected in the JSON text.");
                i++;
            }

            private void SkipSpace()
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            }
        }

        // Interpret one tree as the declared field type.
        private static object Convert(object tree, Type type)
        {
            // A null tree is allowed only where null can be stored: reference types and
            // Nullable<T>. A null sent for a plain int member throws.
            if (tree == null)
            {
                if (type.IsValueType && Nullable.GetUnderlyingType(type) == null)
                    throw new FormatException("A " + type.Name + " value is missing.");
                return null;
            }
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            // Checked first, mirroring Write. A member declared as object ignores the tree's own
            // shape and requires the tag wrapper.
            if (NeedsTag(t)) return ReadTagged(tree);

            // These casts assume the tree node is of the matching kind. A string sent where a bool
            // is declared fails with InvalidCastException, not FormatException.
            if (t == typeof(string)) return (string)tree;
            if (t == typeof(bool)) return (bool)tree;
            // Integer kinds parse the exact text, so 3.0 for an int fails, and 300 for a byte
            // throws OverflowException.
            if (t.IsEnum) return Enum.ToObject(t, Int64.Parse(NumberText(tree), CultureInfo.InvariantCulture));
            if (t == typeof(int)) return Int32.Parse(NumberText(tree), CultureInfo.InvariantCulture);
            if (t == typeof(long)) return Int64.Parse(NumberText(tree), CultureInfo.InvariantCulture);
            if (t == typeof(short)) return Int16.Parse(NumberText(tree), CultureInfo.InvariantCulture);
            if (t == typeof(byte)) return Byte.Parse(NumberText(tree), CultureInfo.InvariantCulture);
            if (t == typeof(sbyte)) return SByte.Parse(NumberText(tree), CultureInfo.InvariantCulture);
            if (t == typeof(uint)) return UInt32.Parse(NumberText(tree), CultureInfo.InvariantCulture);
            if (t == typeof(ulong)) return UInt64.Parse(NumberText(tree), CultureInfo.InvariantCulture);
            if (t == typeof(ushort)) return UInt16.Parse(NumberText(tree), CultureInfo.InvariantCulture);
            // NumberStyles.Float accepts a decimal point and an exponent, such as the 1E+20 that
            // Write's R format produces.
            if (t == typeof(decimal)) return Decimal.Parse(NumberText(tree), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return Double.Parse(NumberText(tree), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (t == typeof(float)) return Single.Parse(NumberText(tree), NumberStyles.Float, CultureInfo.InvariantCulture);
            // A char travels as a string: an empty string gives '\0', and characters after the
            // first are ignored.
            if (t == typeof(char)) { string cs = (string)tree; return cs.Length == 0 ? '\0' : cs[0]; }
            if (t == typeof(DateTime)) return ReadDate((string)tree);
            if (t == typeof(TimeSpan)) return TimeSpan.ParseExact((string)tree, "c", CultureInfo.InvariantCulture);
            if (t == typeof(Guid)) return Guid.Parse((string)tree);
            if (t == typeof(byte[])) return System.Convert.FromBase64String((string)tree);
            // These readers expect exactly the shapes that WriteTable and WriteRecord produce.
            if (t == typeof(DataTable)) return ReadTable((Dictionary<string, object>)tree);
            if (t == typeof(Record)) return ReadRecord((Dictionary<string, object>)tree);

            Type[] dict = DictionaryTypes(t);
            if (dict != null)
            {
                // An interface declaration gets a concrete Dictionary<K,V>; a concrete type is
                // created through its public parameterless constructor. Each JSON name becomes a
                // key through ReadKey.
                IDictionary target = (IDictionary)Activator.CreateInstance(
                    t.IsInterface ? typeof(Dictionary<,>).MakeGenericType(dict) : t);
                Dictionary<string, object> fields = (Dictionary<string, object>)tree;
                foreach (KeyValuePair<string, object> pair in fields)
                    target[ReadKey(pair.Key, dict[0])] = Convert(pair.Value, dict[1]);
                return target;
            }

            // The array is sized from the JSON list length, and each slot is converted by the
            // element type.
            if (t.IsArray)
            {
                List<object> items = (List<object>)tree;
                Type item = t.GetElementType();
                Array array = Array.CreateInstance(item, items.Count);
                for (int n = 0; n < items.Count; n++)
                    array.SetValue(Convert(items[n], item), n);
                return array;
            }

            // An interface list shape becomes a List<T>. The created object is filled through the
            // non-generic IList, which List<T> implements.
            if (IsList(t))
            {
                Type item = ItemType(t);
                IList target = (IList)Activator.CreateInstance(
                    t.IsInterface ? typeof(List<>).MakeGenericType(item) : t);
                List<object> items = (List<object>)tree;
                foreach (object o in items)
                    target.Add(Convert(o, item));
                return target;
            }

            // Passing true lets a non-public parameterless constructor be used. Only members
            // present in the JSON are set, so absent ones keep their constructed values; JSON
            // names the type lacks are ignored.
            object result = Activator.CreateInstance(t, true);
            Dictionary<string, object> values = (Dictionary<string, object>)tree;
            foreach (Member m in Members(t))
            {
                object value;
                if (TryGet(values, m.Name, out value))
                    m.Set(result, Convert(value, m.Type));
            }
            return result;
        }

        /// <summary>
        /// Tries an exact name match first. Otherwise it scans the entries ignoring case and takes
        /// the first match in dictionary order, so "id" fills a member named Id.
        /// </summary>
        private static bool TryGet(Dictionary<string, object> fields, string name, out object value)
        {
            if (fields.TryGetValue(name, out value)) return true;
            foreach (KeyValuePair<string, object> pair in fields)
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                { value = pair.Value; return true; }
            value = null;
            return false;
        }

        /// <summary>
        /// Both $t and v must be present. The tag chooses a type from Tags, and the value is
        /// converted as that plain type, so {"$t":"d","v":12.50} gives the decimal 12.50. A tag
        /// that is not a string fails its cast.
        /// </summary>
        private static object ReadTagged(object tree)
        {
            Dictionary<string, object> wrap = tree as Dictionary<string, object>;
            object tag, value;
            if (wrap == null || !wrap.TryGetValue("$t", out tag) ||
                !wrap.TryGetValue("v", out value))
                throw new FormatException("A value without its type came from the other side.");
            Type t;
            if (!Tags.TryGetValue((string)tag, out t))
                throw new FormatException("Unknown value type " + tag + ".");
            return Convert(value, t);
        }

        /// <summary>
        /// Columns are added in JSON order with their tagged types, and each row's cells are
        /// matched to them by position. A null cell becomes DBNull, which is what DataTable cells
        /// hold for no value. An unknown tag throws KeyNotFoundException from the Tags indexer.
        /// </summary>
        private static DataTable ReadTable(Dictionary<string, object> tree)
        {
            DataTable table = new DataTable();
            List<Type> types = new List<Type>();
            foreach (Dictionary<string, object> col in (List<object>)tree["columns"])
            {
                Type t = Tags[(string)col["t"]];
                table.Columns.Add((string)col["n"], t);
                types.Add(t);
            }
            foreach (List<object> row in (List<object>)tree["rows"])
            {
                object[] fields = new object[types.Count];
                for (int c = 0; c < types.Count; c++)
                    fields[c] = row[c] == null ? (object)DBNull.Value : Convert(row[c], types[c]);
                table.Rows.Add(fields);
            }
            return table;
        }

        /// <summary>
        /// Id must be a number. Each value is converted as object, so it goes through ReadTagged
        /// and is stored by name through the record's indexer.
        /// </summary>
        private static Record ReadRecord(Dictionary<string, object> tree)
        {
            Record r = new Record();
            r.Id = Int32.Parse(NumberText(tree["Id"]), CultureInfo.InvariantCulture);
            foreach (KeyValuePair<string, object> f in (Dictionary<string, object>)tree["Values"])
                r[f.Key] = Convert(f.Value, typeof(object));
            return r;
        }

        /// <summary>
        /// The counterpart of KeyText. Every other key kind goes through ChangeType with the
        /// invariant culture, so "42" becomes 42 for an int key.
        /// </summary>
        private static object ReadKey(string text, Type keyType)
        {
            if (keyType == typeof(string)) return text;
            if (keyType.IsEnum) return Enum.ToObject(keyType, Int64.Parse(text, CultureInfo.InvariantCulture));
            if (keyType == typeof(DateTime)) return ReadDate(text);
            if (keyType == typeof(char)) return text.Length == 0 ? '\0' : text[0];
            if (keyType == typeof(Guid)) return Guid.Parse(text);
            if (keyType == typeof(TimeSpan)) return TimeSpan.ParseExact(text, "c", CultureInfo.InvariantCulture);
            return System.Convert.ChangeType(text, keyType, CultureInfo.InvariantCulture);
        }

        // A number in the tree keeps the exact text it was written with, so
        // it is read back as the number it was.
        private static string NumberText(object tree)
        {
            // Strings are accepted too, so a number that arrived in quotes, such as "42", still
            // converts.
            if (tree is Number) return ((Number)tree).Text;
            string s = tree as string;
            if (s != null) return s;
            throw new FormatException("A number was expected.");
        }
        #endregion

        /// <summary>
        /// object always needs a tag. An interface or abstract class needs one too, unless it is a
        /// list or dictionary shape, an array or Array, which have their own branches. So
        /// IList&lt;int&gt; goes as a plain array, while an abstract-typed member is tagged and can
        /// only hold the plain kinds in Tags.
        /// </summary>
        private static bool NeedsTag(Type t)
        {
            return t == typeof(object) ||
                   ((t.IsInterface || t.IsAbstract) && !IsList(t) && !IsDictionary(t) &&
                    !t.IsArray && t != typeof(Array));
        }

        private static bool IsDictionary(Type t) { return DictionaryTypes(t) != null; }

        /// <summary>
        /// Returns {K, V} for Dictionary&lt;K,V&gt; and IDictionary&lt;K,V&gt; only. The null
        /// result for every other type also serves IsDictionary.
        /// </summary>
        private static Type[] DictionaryTypes(Type t)
        {
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) ||
                                     t.GetGenericTypeDefinition() == typeof(IDictionary<,>)))
                return t.GetGenericArguments();
            return null;
        }

        /// <summary>
        /// Arrays are not generic, so callers check IsArray separately; only these five definitions
        /// count as lists.
        /// </summary>
        private static bool IsList(Type t)
        {
            if (!t.IsGenericType) return false;
            Type d = t.GetGenericTypeDefinition();
            return d == typeof(List<>) || d == typeof(IList<>) || d == typeof(IEnumerable<>) ||
                   d == typeof(ICollection<>) || d == typeof(IReadOnlyList<>);
        }

        /// <summary>
        /// For all five list definitions IsList accepts, the first type argument is the element
        /// type.
        /// </summary>
        private static Type ItemType(Type t)
        {
            return t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        }

        // The public instance properties and fields of a type, cached per
        // type.
        private static Member[] Members(Type t)
        {
            // The build also runs under the lock, so two threads asking for a new type never both
            // insert it.
            lock (MemberCache)
            {
                Member[] known;
                if (MemberCache.TryGetValue(t, out known)) return known;

                List<Member> members = new List<Member>();
                foreach (PropertyInfo p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Indexers and properties without a public getter are skipped; a setter may be
                    // non-public, since GetSetMethod(true) also finds it.
                    if (p.GetIndexParameters().Length != 0 || p.GetGetMethod() == null) continue;
                    PropertyInfo prop = p;
                    // A property with no setter at all is kept only if it is a generic list shape
                    // that also implements IList, such as List<T>. Any other read-only property is
                    // neither written nor read.
                    if (p.GetSetMethod(true) == null)
                    {
                        // Read-only collection: fill it in place when the
                        // other side sends one instead of leaving it empty.
                        if (IsList(p.PropertyType) && typeof(IList).IsAssignableFrom(p.PropertyType))
                            members.Add(new Member
                            {
                                Name = p.Name,
                                Type = p.PropertyType,
                                Get = delegate (object o) { return prop.GetValue(o, null); },
                                Set = delegate (object o, object v)
                                {
                                    // The converted list replaces the contents of the object's own
                                    // list, and null just empties it. The getter must therefore
                                    // return a list once the object is constructed.
                                    IList target = (IList)prop.GetValue(o, null);
                                    target.Clear();
                                    if (v != null)
                                        foreach (object item in (IEnumerable)v) target.Add(item);
                                }
                            });
                        continue;
                    }
                    members.Add(new Member
                    {
                        Name = p.Name,
                        Type = p.PropertyType,
                        Get = delegate (object o) { return prop.GetValue(o, null); },
                        Set = delegate (object o, object v) { prop.SetValue(o, v, null); }
                    });
                }
                // Fields are added after the properties, so property members come first in the
                // written JSON. Writable fields are used directly; readonly ones are kept only
                // when they are a dictionary shape.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    FieldInfo field = f;
                    if (!f.IsInitOnly)
                        members.Add(new Member
                        {
                            Name = f.Name,
                            Type = f.FieldType,
                            Get = delegate (object o) { return field.GetValue(o); },
                            Set = delegate (object o, object v) { field.SetValue(o, v); }
                        });
                    else if (IsDictionary(f.FieldType))
                        // A read-only dictionary keeps its own object; the
                        // entries the other side sends go into it.
                        members.Add(new Member
                        {
                            Name = f.Name,
                            Type = f.FieldType,
                            Get = delegate (object o) { return field.GetValue(o); },
                            Set = delegate (object o, object v)
                            {
                                // Same in-place fill as for read-only lists: the field's own
                                // dictionary is cleared and given the converted entries.
                                IDictionary target = (IDictionary)field.GetValue(o);
                                target.Clear();
                                if (v != null)
                                    foreach (DictionaryEntry entry in (IDictionary)v)
                                        target[entry.Key] = entry.Value;
                            }
                        });
                }

                // This one array is cached and handed to every caller, so callers must not change
                // it.
                known = members.ToArray();
                MemberCache[t] = known;
                return known;
            }
        }

        /// <summary>
        /// One member as used by both directions: its JSON name, its declared type for Write and
        /// Convert, and accessors that take the owning object.
        /// </summary>
        private sealed class Member
        {
            public string Name;
            public Type Type;
            public Func<object, object> Get;
            public Action<object, object> Set;
        }
    }

    /// <summary>
    /// The head-office details of the company.
    /// </summary>
    internal sealed class CompanyInfo
    {
        /// <summary>
        /// All properties are public and settable, so RpcJson writes and reads this class member by
        /// member through Members.
        /// </summary>
        public string Name { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZipCode { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string InvoiceNotes { get; set; }
        /// <summary>
        /// Nullable, so a missing fee travels as JSON null and reads back as null. A value goes out
        /// as invariant decimal text, such as 25.00.
        /// </summary>
        public decimal? NoDeductibleFee { get; set; }
    }
}
