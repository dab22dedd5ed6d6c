/*
 * Reads and writes single values and objects with XmlReader and XmlWriter. Objects go through
 * XmlSerializer. Simple values are written by Write as invariant text and parsed back by TryRead
 * through TryParse, which handles strings, enums, booleans, round-trip dates, time spans and
 * numbers, then falls back to any type's own TryParse. Because the two sides must agree, changing
 * a format in Write needs the matching case in TryParse.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;

namespace OblaRo.Extensions
{
    public static class XmlExtensions
    {
        private delegate bool TryParseDelegate<TValue>(string input, out TValue value);
        private delegate bool TryParseNumericDelegate<TValue>(string input, NumberStyles s, IFormatProvider f, out TValue value);
        
        /// <summary>
        /// Builds a new serializer for TValue on every call. A result that is not a TValue gives
        /// default.
        /// </summary>
        public static TValue? Deserialize<TValue>(this XmlReader reader)
        {
            var xml_serializer = new XmlSerializer(typeof(TValue));

            return xml_serializer.Deserialize(reader) is TValue result 
                ? result 
                : default;
        }
        
        public static void Serialize<TValue>(this XmlWriter writer, TValue value)
        {
            var xml_serializer = new XmlSerializer(typeof(TValue));
            
            xml_serializer.Serialize(writer, value);
        }

        /// <summary>
        /// Reads the value of the element the reader is on and moves past it. A data transfer
        /// object (or any other class but string) is read as the child element the reader is on.
        /// An empty element, or text that does not parse as <typeparamref name="TValue"/>, gives
        /// false.
        /// </summary>
        public static bool TryRead<TValue>(this XmlReader reader, out TValue value)
        {
            value = default!;
            var type = typeof(TValue);
            // Nullable value types also take the text path below, and TryParse unwraps them.
            if (type != typeof(string) && !type.IsValueType)
            {
                // MoveToContent skips whitespace, comments and declarations, so the check sees the
                // next real node.
                reader.MoveToContent();
                if (reader.NodeType != XmlNodeType.Element)
                    return false;
                var read = reader.Deserialize<TValue>();
                if (read is null)
                    return false;
                value = read;
                return true;
            }

            // IsEmptyElement has to be read before ReadElementContentAsString, because that call
            // moves past the element.
            var isEmpty = reader.IsEmptyElement;
            var text = reader.ReadElementContentAsString();
            if (isEmpty)
                return false;

            if (TryParse(text, type, out var parsed))
            {
                value = (TValue)parsed!;
                return true;
            }

            Log($"'{text}' is not a {type.Name}.");
            return false;
        }

        /// <summary>
        /// Reads a value of a value type from the element the reader is on, as
        /// <see cref="TryRead{TValue}"/>.
        /// </summary>
        public static bool TryReadValue<TValue>(this XmlReader reader, out TValue value) where TValue : struct
            => reader.TryRead(out value);

        /// <summary>
        /// Writes <paramref name="value"/> as the content of the current element: a simple value
        /// as invariant text that <see cref="TryRead{TValue}"/> reads back, any other object as
        /// its XML serialization. Null writes nothing.
        /// </summary>
        public static void Write<TValue>(this XmlWriter writer, TValue value)
        {
            switch (value)
            {
                case null:
                    return;
                case string text:
                    writer.WriteString(text);
                    return;
                case bool b:
                    writer.WriteString(XmlConvert.ToString(b));
                    return;
                case Enum e:
                    writer.WriteString(e.ToString());
                    return;
                case DateTime d:
                    writer.WriteString(d.ToString("o", CultureInfo.InvariantCulture));
                    return;
                case TimeSpan t:
                    writer.WriteString(t.ToString("c", CultureInfo.InvariantCulture));
                    return;
                // Primitive numbers and decimal use the invariant culture, so 1234.5 is written as
                // "1234.5" whatever the current culture.
                case IFormattable f when value.GetType().IsPrimitive || value is decimal:
                    writer.WriteString(f.ToString(null, CultureInfo.InvariantCulture));
                    return;
                // Any other struct falls back to its own ToString.
                case ValueType:
                    writer.WriteString(value.ToString());
                    return;
                default:
                    writer.Serialize(value);
                    return;
            }
        }

        private static bool TryParse(string text, Type type, out object? value)
        {
            value = null;
            // A Nullable<T> target is parsed as its underlying type, so int? follows the int
            // rules.
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
            {
                value = text;
                return true;
            }

            if (type.IsEnum)
                return Enum.TryParse(type, text, true, out value);

            // "yes" and "no" are accepted in any case and with surrounding spaces. Other text
            // falls through to bool's own TryParse further down, so the "true" and "false" that
            // Write produces still read back.
            if (type == typeof(bool))
            {
                var lower = text.Trim().ToLowerInvariant();
                if (lower is "yes" or "no")
                {
                    value = lower == "yes";
                    return true;
                }
            }

            // RoundtripKind keeps the kind carried by the "o" format that Write uses, such as the
            // trailing Z of a UTC time.
            if (type == typeof(DateTime)
                && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date))
            {
                value = date;
                return true;
            }

            if (type == typeof(TimeSpan) && TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var span))
            {
                value = span;
                return true;
            }

            // Numbers take the invariant culture; other value types their own TryParse(string, out T).
            var args = new object?[] { text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, null };
            // The reflected call fills args[3] through the by-ref slot, which is where the parsed
            // value is read from.
            var numeric = type.GetMethod("TryParse", [typeof(string), typeof(NumberStyles), typeof(IFormatProvider), type.MakeByRefType()]);
            if (numeric is not null)
            {
                // Integer types switch to NumberStyles.Integer, so "1,000" fails for int, while a
                // double reads "1,000.5" as 1000.5.
                if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte))
                    args[1] = NumberStyles.Integer;
                if ((bool)numeric.Invoke(null, args)!)
                {
                    value = args[3];
                    return true;
                }
                // Once the numeric overload exists, its failure is final and the plain overload is
                // not tried.
                return false;
            }

            // Types without the numeric overload, such as Guid, use their own TryParse(string, out
            // T). A type with neither overload fails.
            var plain = type.GetMethod("TryParse", [typeof(string), type.MakeByRefType()]);
            if (plain is null)
                return false;
            var plainArgs = new object?[] { text, null };
            if (!(bool)plain.Invoke(null, plainArgs)!)
                return false;
            value = plainArgs[1];
            return true;
        }

        private static void Log(string message)
        {
        }        
    }
}
