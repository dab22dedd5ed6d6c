/*
 * Wraps one value with a DataValueType tag so it can move between the application and the data
 * layer, with numbers, strings, booleans, bytes, nested arrays and IDataObject instances as the
 * stored forms. TryCreate turns an arbitrary object into a tagged value, storing many domain types
 * as their text and angles and time spans as numbers. TryCreateInstance rebuilds a loosely typed
 * object from the tag alone, while TryCreateInstanceAs uses a requested Type to convert numbers,
 * parse strings or fill a collection. The TryGet accessors check both the tag and the runtime type
 * of the stored object before handing it out. The static Serialize and TryDeserialize helpers fix
 * the text forms that the string-backed values use.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Transcripts;
using Humanizer;
using Humanizer.Bytes;

namespace OblaRo.Data
{
    /// <summary>
    /// Generalized container that can be passed between the application and the data layer,
    /// contains the value and its type and helper functions for constructing and destructing
    /// a value.
    /// </summary>
    public readonly partial struct DataValue
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataValue"/> structure.
        /// </summary>
        /// <param name="value">
        /// Datetime value to set.
        /// </param>
        public DataValue(
            DateTime value)
            : this(Serialize(value))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataValue"/> structure.
        /// </summary>
        /// <param name="value">
        /// Double-precision floating-point value to set.
        /// </param>
        public DataValue(
            double value)
            : this(value, DataValueType.Number)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataValue"/> structure.
        /// </summary>
        /// <param name="value">
        /// 32-bit signed integer value to set.
        /// </param>
        public DataValue(
            int value)
            : this(value, DataValueType.Number)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataValue"/> structure.
        /// </summary>
        /// <param name="value">
        /// Boolean value to set.
        /// </param>
        public DataValue(
            bool value)
            : this(value, DataValueType.Boolean)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataValue"/> structure.
        /// </summary>
        /// <param name="value">
        /// String value to set.
        /// </param>
        public DataValue(
            string value)
            : this(value, DataValueType.String)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataValue"/> structure.
        /// </summary>
        /// <param name="value">
        /// Array value to set.
        /// </param>
        public DataValue(
            DataValue[] value)
            : this(value, DataValueType.Array)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataValue"/> structure.
        /// </summary>
        /// <param name="value">
        /// Binary data to set.
        /// </param>
        public DataValue(
            byte[] value)
            : this(value, DataValueType.Bytes)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataValue"/> structure.
        /// </summary>
        /// <param name="value">
        /// Value to set.
        /// </param>
        public DataValue(
            IDataObject value)
            : this(value, DataValueType.Object)
        {
        }

        /// <summary>
        /// Every public constructor and TryCreate funnel through here, so the tag is always chosen
        /// by the caller and never inferred from the object; default(DataValue) skips this entirely
        /// and leaves both properties at their defaults.
        /// </summary>
        private DataValue(
            object value,
            DataValueType type)
        {
            Value = value;
            Type = type;
        }

        /// <summary>
        /// The doubled braces are literal braces, so a number 3 prints as "{Number 3}".
        /// </summary>
        public override string ToString()
        {
            return $"{{{Type} {Value}}}";
        }

        /// <summary>
        /// Returns a value that determines if this instance has equivalent data to that
        /// of the specified one.
        /// </summary>
        /// <param name="other">Other instance to compare.</param>
        /// <returns>A value that determines if this instance has equivalent
        /// data to that of the specified one.</returns>
        public bool IsEquivalent(
            DataValue other)
        {
            // if the types are not the same; stop
            if (other.Type != Type)
            {
                return false;
            }

            // The tags match at this point, so each case only has to compare payloads of one kind.
            switch (Type)
            {
                case DataValueType.Object:
                    return TryGetObject(out var ob1) &&
                           other.TryGetObject(out var ob2) &&
                           ob1.IsEquivalent(ob2);

                case DataValueType.Boolean:
                    return TryGetBoolean(out var bool1) &&
                           other.TryGetBoolean(out var bool2) &&
                           bool1 == bool2;

                case DataValueType.String:
                    return TryGetString(out var str1) &&
                           other.TryGetString(out var str2) &&
                           str1 == str2;

                // Numbers are compared as doubles, so a value built from int 3 is equivalent to
                // one built from double 3.0.
                case DataValueType.Number:
                    return TryGetDouble(out var num1) &&
                           other.TryGetDouble(out var num2) &&
                           num1 == num2;

                // Byte arrays are compared element by element, not by reference.
                case DataValueType.Bytes:
                    return TryGetBytes(out var bytes1) &&
                           other.TryGetBytes(out var bytes2) &&
                           bytes1.SequenceEqual(bytes2);

                // Arrays are equivalent only with the same length and pairwise equivalent items in
                // the same order; the recursion handles nested arrays and objects.
                case DataValueType.Array:
                    if (TryGetArray(out var dataArr1) &&
                        other.TryGetArray(out var dataArr2) &&
                        dataArr1.Length == dataArr2.Length)
                    {
                        for (int i = 0; i < dataArr1.Length; ++i)
                        {
                            if (!dataArr1[i].IsEquivalent(dataArr2[i]))
                            {
                                return false;
                            }
                        }
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                // Two None values are never equivalent, even to themselves.
                case DataValueType.None:
                    return false;
                default:
                    throw new InvalidOperationException("Unknown data value type.");
            }
        }

        /// <summary>
        /// Rebuilds a plain object from the tag alone: booleans, doubles, strings, object[] for
        /// arrays and the IDataObject's own instance for objects; Bytes and None give false with a
        /// null result.
        /// </summary>
        public bool TryCreateInstance(out object? value)
        {
            value = null;
            switch (Type)
            {
                case DataValueType.Boolean:
                    if (TryGetBoolean(out var boolVal))
                    {
                        value = boolVal;
                        return true;
                    }

                    return false;

                // Builds the array item by item; one item that cannot be rebuilt makes the whole
                // array fail, and no partial array is returned.
                case DataValueType.Array:
                    if (TryGetArray(out var arr))
                    {
                        var arrItems = new object[arr.Length];
                        for (int i = 0; i < arr.Length; ++i)
                        {
                            if (arr[i].TryCreateInstance(out var item))
                            {
                                arrItems[i] = item!;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        value = arrItems;
                        return true;
                    }

                    return false;

                case DataValueType.Number:
                    if (TryGetDouble(out var num))
                    {
                        value = num;
                        return true;
                    }

                    return false;

                // Whatever the object produces is returned directly through the same out
                // parameter.
                case DataValueType.Object:
                    return TryGetObject(out var obj) && obj.TryCreateInstance(out value);

                case DataValueType.String:
                    if (TryGetString(out var str))
                    {
                        value = str;
                        return true;
                    }

                    return false;

                case DataValueType.None:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Converts to a requested Type: a request for DataValue returns this value boxed, a
        /// non-array value goes to TryCreateElementInstance, and an array becomes whichever
        /// collection shape the target accepts.
        /// </summary>
        public bool TryCreateInstanceAs(
            Type type,
            out object? value)
        {
            value = null;
            if (type == null)
            {
                return false;
            }

            if (type == typeof(DataValue))
            {
                value = this;
                return true;
            }

            // Only the Array tag takes the collection path below; any other tag is treated as a
            // single element.
            if (Type != DataValueType.Array)
            {
                return TryCreateElementInstance(type, out value);
            }

            // An array cannot become a target that is not enumerable, such as a plain int.
            if (typeof(IEnumerable).IsAssignableFrom(type) == false)
            {
                return false;
            }

            // Finds the element type either from IEnumerable<T> itself or from an IEnumerable<T>
            // interface the target implements; a target that is only non-generic IEnumerable has
            // no element type and fails.
            var itemType = (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type.GetInterface("IEnumerable`1"))?.GetGenericArguments()[0];
            if (itemType == null)
            {
                return false;
            }

            // Items are first gathered into a List<T> of the element type, which is then either
            // returned directly or copied into the shape the target needs.
            var collectionType         = typeof(List<>).MakeGenericType(itemType);
            var collection             = (IList)Activator.CreateInstance(collectionType)!;
            // Each stored item is converted with TryCreateElementInstance, not
            // TryCreateInstanceAs, so an item that is itself an array converts only when the
            // element type accepts the raw DataValue[]. Any failing item fails the whole
            // conversion.
            foreach (var unwrappedItem in (IEnumerable)Value!)
            {
                if (unwrappedItem is DataValue item && item.TryCreateElementInstance(itemType, out var createdItem))
                {
                    collection.Add(createdItem);
                    continue;
                }

                return false;
            }

            // A List<T> satisfies targets such as IEnumerable<T>, IList<T>, IReadOnlyList<T> and
            // List<T> itself.
            if (type.IsAssignableFrom(collection.GetType()))
            {
                value = collection;
                return true;
            }

            // Targets of the IReadOnlyArray kind receive a read-only wrapper built from the items
            // as objects.
            if (typeof(IReadOnlyArray).IsAssignableFrom(type))
            {
                value = collection.Cast<object>().ToReadOnly();
                return true;
            }

            // T[] targets are not assignable from List<T>, so they reach this point and get a
            // fresh array filled in order.
            if (type.IsArray)
            {
                var itemArray = Array.CreateInstance(itemType, collection.Count);
                for (int i = 0; i < collection.Count; ++i)
                {
                    itemArray.SetValue(collection[i], i);
                }
                value = itemArray;
                return true;
            }

            // This is the last shape tried; any other enumerable target, such as a HashSet<T>,
            // ends in false.
            var observableCollectionType = typeof(ObservableList<>).MakeGenericType(itemType);
            if (type.IsAssignableFrom(observableCollectionType))
            {
                var observableCollection = (IList)Activator.CreateInstance(observableCollectionType)!;
                foreach (var item in collection)
                {
                    observableCollection.Add(item);
                }
                value = observableCollection;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts a single non-array value to the target type. Direct assignment is tried first,
        /// then object deserialization, number and boolean conversion, and finally parsing the
        /// stored string according to the target type.
        /// </summary>
        private bool TryCreateElementInstance(
            Type type,
            out object? value)
        {
            value = null;
            // A value counts as empty when its tag is numeric zero or its Value is null, and then
            // there is nothing to convert.
            if (IsEmpty)
            {
                return false;
            }

            // Returns the stored object unchanged when the target already fits, for example string
            // to string or any value to object.
            if (type.IsAssignableFrom(Value?.GetType()))
            {
                value = Value;
                return true;
            }

            // An IDataObject is turned into an ISerializable implementation by the object itself.
            if (Value is IDataObject obj && typeof(ISerializable).IsAssignableFrom(type))
            {
                return obj.TryCreateInstanceAs(type, out value);
            }

            // Any other reference type cannot be converted, and the Activator call below is
            // reached only for value types.
            if (type.IsValueType == false)
            {
                return false;
            }

            // Nullable targets are unwrapped, so int? converts like int. Without this,
            // Activator.CreateInstance would return null and no case in the switch below would
            // match.
            if (type.IsGenericType &&
                type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                type = type.GetGenericArguments()[0];
            }
            // A value built from an int has runtime type int, so a double target is not assignable
            // from it and the conversion goes through here.
            if (Type == DataValueType.Number)
            {
                // Integer targets get the stored number truncated toward zero, so 2.9 becomes 2. A
                // type that passes IsIntType but is neither int nor long falls through to the
                // string check and fails, because a number is not a string.
                if (type.IsIntType() && TryGetInt64(out var i)) 
                {
                    if (type == typeof(int)) { value = (int)i; return true; }
                    if (type == typeof(long)) { value = i; return true; }
                }
                else if (type.IsFloatType() && TryGetDouble(out var d))
                {
                    if (type == typeof(float)) { value = (float)d; return true; }
                    if (type == typeof(double)) { value = d; return true; }
                }
                else
                {
                    // For enum targets the result is the Int32 itself, truncated from the stored
                    // number.
                    if (type.IsEnum && TryGetInt32(out var en))
                    {
                        value = en;
                        return true;
                    }

                    // Pairs with TryCreate, which stores a TimeSpan as its TotalSeconds, so 90.5
                    // becomes 1 minute 30.5 seconds.
                    if (type == typeof(TimeSpan) && TryGetDouble(out var s))
                    {
                        value = TimeSpan.FromSeconds(s);
                        return true;
                    }

                    // TryCreate stores an Angle as its degrees.
                    if (type == typeof(Angle) && TryGetDouble(out var degrees))
                    {
                        value = new Angle((float)degrees);
                        return true;
                    }
                }
            }
            else if (Type == DataValueType.Boolean)
            {
                // Booleans need no conversion beyond unboxing. A Boolean value whose target is,
                // say, int falls to the string check below and fails.
                var v = Value;
                if (v is bool b)
                {
                    value = b;
                    return true;
                }
            }

            // Every remaining conversion parses text, so only String-tagged values continue.
            if (Value is not string str)
            {
                return false;
            }

            // A default instance of the target type is created only so the type pattern switch
            // below can select a parser; each case's variable is then overwritten by the parse.
            var instance = Activator.CreateInstance(type);

            switch (instance)
            {
                case Angle a:
                    if (TryParse<Angle, Angle>(str, Angle.TryParse, out a))
                    {
                        value = a;
                        return true;
                    }
                    return false;

                case Arrowhead a:
                    if (TryParse<Arrowhead, Arrowhead>(str, Arrowhead.TryParse, out a))
                    {
                        value = a;
                        return true;
                    }
                    return false;

                case Aspect a:
                    if (TryParse<Aspect, Aspect>(str, Aspect.TryParse, out a))
                    {
                        value = a;
                        return true;
                    }
                    return false;

                // The lowercased input is first compared with the ToYesNo forms of true and false,
                // and only then passed to bool.TryParse.
                case bool b:
                    var lower = str.ToLower();
                    if (lower == true.ToYesNo())
                    {
                        value = true;
                        return true;
                    }
                    if (lower == false.ToYesNo())
                    {
                        value = false;
                        return true;
                    }
                    if (TryParse<bool, bool>(str, bool.TryParse, out b))
                    {
                        value = b;
                        return true;
                    }
                    return false;

                case Color c:
                    if (TryParse<Color, Color>(str, Color.TryParse, out c))
                    {
                        value = c;
                        return true;
                    }
                    return false;

                // Dates are read with the transcript date parser, while Serialize(DateTime) writes
                // them with ToIso8601.
                case DateTime d:
                    if (TryParse<DateTime, DateTime>(str, TranscriptToolkit.TryParseTranscriptDate, out d))
                    {
                        value = d;
                        return true;
                    }
                    return false;

                case DateTimeRange d:
                    if (TryParse<DateTimeRange, DateTimeRange>(str, DateTimeRange.TryParse, out d))
                    {
                        value = d;
                        return true;
                    }
                    return false;

                // A default enum value matches here for every enum type, and Enum.Parse uses the
                // real target type; any parse exception is swallowed and reported as false.
                case Enum _:
                    try
                    {
                        value = Enum.Parse(type, str);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }

                case Extent e:
                    if (TryParse<Extent, Extent>(str, Extent.TryParse, out e))
                    {
                        value = e;
                        return true;
                    }
                    return false;

                // Floating-point targets go through the numeric delegate, which takes explicit
                // NumberStyles and a format provider, unlike the integer cases.
                case double n:
                    if (TryParseNumeric<double, double>(str, double.TryParse, out n))
                    {
                        value = n;
                        return true;
                    }
                    return false;

                case float n:
                    if (TryParseNumeric<float, float>(str, float.TryParse, out n))
                    {
                        value = n;
                        return true;
                    }
                    return false;

                case int n:
                    if (TryParse<int, int>(str, int.TryParse, out n))
                    {
                        value = n;
                        return true;
                    }
                    return false;

                case long n:
                    if (TryParse<long, long>(str, long.TryParse, out n))
                    {
                        value = n;
                        return true;
                    }
                    return false;

                // Pairs with TryCreate, which stores a MediaId as its ToString text.
                case MediaId m:
                    if (TryParse<MediaId, MediaId>(str, MediaId.TryParse, out m))
                    {
                        value = m;
                        return true;
                    }
                    return false;

                case PageLine p:
                    if (TryParse<PageLine, PageLine>(str, PageLine.TryParse, out p))
                    {
                        value = p;
                        return true;
                    }
                    return false;

                case PageLineRange p:
                    if (TryParse<PageLineRange, PageLineRange>(str, PageLineRange.TryParse, out p))
                    {
                        value = p;
                        return true;
                    }
                    return false;

                case Point p:
                    if (TryParse<Point, Point>(str, Point.TryParse, out p))
                    {
                        value = p;
                        return true;
                    }
                    return false;

                case Range r:
                    if (TryParse<Range, Range>(str, Range.TryParse, out r))
                    {
                        value = r;
                        return true;
                    }
                    return false;

                case Size s:
                    if (TryParse<Size, Size>(str, Size.TryParse, out s))
                    {
                        value = s;
                        return true;
                    }
                    return false;

                case Tag t:
                    if (TryParse<Tag, Tag>(str, Tag.TryParse, out t))
                    {
                        value = t;
                        return true;
                    }
                    return false;

                case Thickness t:
                    if (TryParse<Thickness, Thickness>(str, Thickness.TryParse, out t))
                    {
                        value = t;
                        return true;
                    }
                    return false;

                case TimeSpan t:
                    if (TryParse<TimeSpan, TimeSpan>(str, TimeSpan.TryParse, out t))
                    {
                        value = t;
                        return true;
                    }
                    return false;

                case TimeRange t:
                    if (TryParse<TimeRange, TimeRange>(str, TimeRange.TryParse, out t))
                    {
                        value = t;
                        return true;
                    }
                    return false;

                case Tolerance t:
                    if (TryParse<Tolerance, Tolerance>(str, Tolerance.TryParse, out t))
                    {
                        value = t;
                        return true;
                    }
                    return false;

                case Vector v:
                    if (TryParse<Vector, Vector>(str, Vector.TryParse, out v))
                    {
                        value = v;
                        return true;
                    }
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Matches the shape of the static TryParse(string, out T) methods used by the cases above.
        /// </summary>
        delegate bool TryParseDelegate<TValue>(string input, out TValue value);

        /// <summary>
        /// Matches the shape of double.TryParse and float.TryParse overloads that take NumberStyles
        /// and an IFormatProvider.
        /// </summary>
        delegate bool TryParseNumericDelegate<TValue>(string input, NumberStyles s, IFormatProvider f, out TValue value);

        /// <summary>
        /// Create new instance (based on type).
        /// </summary>
        public static bool TryCreate(
            object? source,
            out DataValue value)
        {
            // Callers always receive Empty when the conversion fails, including for null input.
            value = Empty;
            if (source == null)
            {
                return false;
            }

            // Case order matters: DataValue, IDataObject, byte[] and string are matched before
            // ISerializable and IEnumerable. An object that is also an IDataObject is stored as it
            // is, and byte arrays and strings, which are both enumerable, are not split into
            // items.
            switch (source)
            {
                case Angle a:
                    value = new DataValue(a.Degrees, DataValueType.Number);
                    return true;

                // Identifiers are stored as their text, so they round-trip through string parsing.
                case DatabaseId d:
                    value = new DataValue(d.ToString(), DataValueType.String);
                    return true;

                case MediaId m:
                    value = new DataValue(m.ToString(), DataValueType.String);
                    return true;

                case DataValue v:
                    value = v;
                    return true;

                case IDataObject obj:
                    value = new DataValue(obj, DataValueType.Object);
                    return true;

                case byte[] bytes:
                    value = new DataValue(bytes);
                    return true;

                case string s:
                    value = new DataValue(s, DataValueType.String);
                    return true;

                // An ISerializable that is not already an IDataObject is converted to one with
                // ToDataObject first.
                case ISerializable o:
                    value = new DataValue(o.ToDataObject(), DataValueType.Object);
                    return true;

                // Each item is converted recursively into an Array value, and one item that cannot
                // be converted fails the whole sequence.
                case IEnumerable items:
                    var elements = new List<DataValue>();
                    foreach (var item in items)
                    {
                        if (TryCreate(item, out var element))
                        {
                            elements.Add(element);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    value = new DataValue(elements.ToArray());
                    return true;

                case bool b:
                    value = new DataValue(b);
                    return true;

                // The boxed source is kept with its own runtime type (float, double, int or long),
                // which are exactly the four types TryGetDouble unboxes.
                case float:
                case double:
                case int:
                case long:
                    value = new DataValue(source, DataValueType.Number);
                    return true;

                // Time spans become plain numbers of seconds; TryCreateElementInstance reverses
                // this with TimeSpan.FromSeconds.
                case TimeSpan span:
                    value = new DataValue(span.TotalSeconds);
                    return true;

                // Dates and date ranges are stored as strings in the form the Serialize overloads
                // below produce.
                case DateTime d:
                    value = new DataValue(Serialize(d));
                    return true;

                case DateTimeRange r:
                    value = new DataValue(Serialize(r));
                    return true;

                // Things that are serialized from strings
                case Arrowhead:
                case Aspect:
                case Color:
                case Enum:
                case Extent:
                case PageLine:
                case PageLineRange:
                case Point:
                case Range:
                case Size:
                case Tag:
                case Thickness:
                case TimeRange:
                case Tolerance:
                case Vector:
                    // These types are stored through ToString, and TryCreateElementInstance reads
                    // them back with each type's TryParse or, for enums, Enum.Parse.
                    value = new DataValue(source.ToString()!);
                    return true;

                // Any other type, including byte or short, reaches Guard.ThrowUnexpected; if that
                // call returns, the result is Empty and false.
                default:
                    Guard.ThrowUnexpected();
                    value = Empty;
                    return false;
            }
        }

        public static string Serialize(DateTime value)
        {
            return value.ToIso8601();
        }

        /// <summary>
        /// Writes the two ISO 8601 endpoints separated by a comma and a space.
        /// </summary>
        public static string Serialize(DateTimeRange value)
        {
            return $"{value.Begin.ToIso8601()}, {value.End.ToIso8601()}";
        }

        /// <summary>
        /// Builds a custom format with up to decimalPlaces optional digits, so 1.23456 with 3
        /// places uses "0.###" and gives "1.235", while 2 gives "2". With zero or negative places
        /// the format is "0" and the number is rounded to a whole.
        /// </summary>
        public static string Serialize(float value, int decimalPlaces = 3)
        {
            var format = "0";
            if (decimalPlaces > 0)
            {
                format += "." + new string('#', decimalPlaces);
            }

            return value.ToStringInvariant(format);
        }

        public static string Serialize(double value, int decimalPlaces = 3)
        {
            var format = "0";
            if (decimalPlaces > 0)
            {
                format += "." + new string('#', decimalPlaces);
            }

            return value.ToStringInvariant(format);
        }

        /// <summary>
        /// Doubles each backslash, so a\b becomes a\\b.
        /// </summary>
        public static string Serialize(string value)
        {
            return value.Replace("\\", "\\\\");
        }

        /// <summary>
        /// ByteSize.Bytes is a double; the cast to long drops any fractional byte.
        /// </summary>
        public static string Serialize(ByteSize value)
        {
            return ((long)value.Bytes).ToString();
        }

        public static string Serialize(int value)
        {
            return value.ToStringInvariant();
        }

        public static string Serialize(Point value)
        {
            return value.ToString();
        }

        public static string Serialize(TimeRange value)
        {
            return value.ToString();
        }

        /// <summary>
        /// Writes whole seconds with up to three decimals, so 90.5 seconds gives "90.5".
        /// </summary>
        public static string Serialize(TimeSpan value)
        {
            return value.TotalSeconds.ToStringInvariant("0.###");
        }

        /// <summary>
        /// Joins the endpoints with a hyphen and no spaces.
        /// </summary>
        public static string Serialize(PageLineRange value)
        {
            return $"{value.Begin}-{value.End}";
        }

        /// <summary>
        /// Items are joined with a bare comma, which is the separator TryDeserializeEach splits on.
        /// A null sequence gives null, and these list overloads default to 4 decimal places rather
        /// than 3.
        /// </summary>
        public static string? Serialize(IEnumerable<float> values, int decimalPrecision = 4)
        {
            if (values != null)
            {
                return string.Join(",", values.Select(i => Serialize(i, decimalPrecision)));
            }
            return null;
        }

        public static string? Serialize(IEnumerable<double> values, int decimalPrecision = 4)
        {
            if (values != null)
            {
                return string.Join(",", values.Select(i => Serialize(i, decimalPrecision)));
            }
            return null;
        }

        public static string? Serialize(IEnumerable<int> values)
        {
            if (values != null)
            {
                return string.Join(",", values.Select(i => Serialize(i)));
            }
            return null;
        }

        /// <summary>
        /// These overloads fix T for callers and forward to the generic TryDeserialize.
        /// </summary>
        public static bool TryDeserialize(string str, out double value)
        {
            return TryDeserialize<double>(str, out value);
        }

        public static bool TryDeserialize(string str, out Point value)
        {
            return TryDeserialize<Point>(str, out value);
        }

        public static bool TryDeserialize(string str, out TimeSpan value)
        {
            return TryDeserialize<TimeSpan>(str, out value);
        }

        public static bool TryDeserialize(string str, out TimeRange value)
        {
            return TryDeserialize<TimeRange>(str, out value);
        }

        /// <summary>
        /// Parses each item as a double and then narrows it to float. On failure the result is an
        /// empty array, not null.
        /// </summary>
        public static bool TryDeserializeEach(string str, [NotNullWhen(true)] out IReadOnlyArray<float>? value)
        {
            if (TryDeserializeEach<double>(str, out var array))
            {
                value = array.Select(d => (float)d).ToReadOnly();
                return true;
            }
            value = ReadOnlyArray<float>.Empty;
            return false;
        }

        public static bool TryDeserializeEach(string str, [NotNullWhen(true)] out IReadOnlyArray<double>? value)
        {
            return TryDeserializeEach<double>(str, out value);
        }

        public static bool TryDeserializeEach(string str, [NotNullWhen(true)] out IReadOnlyArray<TimeSpan>? value)
        {
            return TryDeserializeEach<TimeSpan>(str, out value);
        }

        /// <summary>
        /// Splits on every comma with no trimming and parses each piece in place, all or nothing.
        /// Any piece that fails makes the whole call return false with an empty array.
        /// </summary>
        public static bool TryDeserializeEach<T>(string str, [NotNullWhen(true)] out IReadOnlyArray<T>? value) where T : struct
        {
            value = ReadOnlyArray<T>.Empty;
            if (str is null)
            {
                return false;
            }

            var items = str.Split(',');
            var array = new T[items.Length];
            for (int i = 0; i < items.Length; ++i)
            {
                if (TryDeserialize<T>(items[i], out T item))
                {
                    array[i] = item;
                }
                else
                {
                    return false;
                }
            }

            // The filled array is exposed only through the read-only wrapper.
            value = array.AsReadOnlyArray();
            return true;
        }

        /// <summary>
        /// default leaves Type at numeric zero and Value null, so IsEmpty is true for this value.
        /// </summary>
        public static DataValue Empty { get; } = default;

        /// <summary>
        /// The out value is set from a plain type test, but the result is true only for a non-empty
        /// value tagged Object. The same holds for the array and byte accessors below.
        /// </summary>
        public bool TryGetObject([NotNullWhen(true)] out IDataObject? obj)
        {
            obj = Value as IDataObject;
            return !IsEmpty
                && Type == DataValueType.Object
                && obj != null;
        }

        public bool TryGetArray([NotNullWhen(true)] out DataValue[]? array)
        {
            array = Value as DataValue[];
            return !IsEmpty
                && Type == DataValueType.Array
                && array != null;
        }

        public bool TryGetBytes([NotNullWhen(true)] out byte[]? array)
        {
            array = Value as byte[];
            return !IsEmpty
                && Type == DataValueType.Bytes
                && array != null;
        }

        /// <summary>
        /// Goes through TryGetDouble and truncates toward zero, so -2.9 gives -2. TryGetInt64 and
        /// TryGetSingle narrow the same way, and on failure all three give 0.
        /// </summary>
        public bool TryGetInt32(out int number)
        {
            if (TryGetDouble(out var n))
            {
                number = (int)n;
                return true;
            }
            number = 0;
            return false;
        }

        public bool TryGetInt64(out long number)
        {
            if (TryGetDouble(out var n))
            {
                number = (long)n;
                return true;
            }
            number = 0L;
            return false;
        }

        public bool TryGetSingle(out float number)
        {
            if (TryGetDouble(out var n))
            {
                number = (float)n;
                return true;
            }
            number = 0f;
            return false;
        }

        /// <summary>
        /// Unboxing needs the exact runtime type, so each of the four numeric types that can be
        /// stored is tested separately. Any other boxed type returns false with 0.
        /// </summary>
        public bool TryGetDouble(out double number)
        {
            number = 0.0;
            if (IsEmpty || Type != DataValueType.Number)
            {
                return false;
            }

            double num;
            float flo;
            long lon;
            int ent;

            if (Value is double)
            {
                num = (double)Value;
                number = num;
                return true;
            }

            if (Value is float)
            {
                flo = (float)Value;
                number = flo;
                return true;
            }

            if (Value is long)
            {
                lon = (long)Value;
                number = lon;
                return true;
            }

            if (Value is int)
            {
                ent = (int)Value;
                number = ent;
                return true;
            }

            return false;
        }

        /// <summary>
        /// On failure the out value is string.Empty, not null.
        /// </summary>
        public bool TryGetString(out string? str)
        {
            if (!IsEmpty && Type == DataValueType.String && Value is string s)
            {
                str = s;
                return true;
            }

            str = string.Empty;
            return false;
        }

        /// <summary>
        /// The out value is false unless Value holds true. The result additionally needs the
        /// Boolean tag and a non-empty value.
        /// </summary>
        public bool TryGetBoolean(out bool boolean)
        {
            bool b = false;
            if (Value is bool)
            {
                b = (bool)Value;
            }

            boolean = true && b;
            return !IsEmpty
                && Type == DataValueType.Boolean
                && Value is bool;
        }

        public bool IsEmpty => (int)Type == 0 || Value == null;

        public object? Value { get; }

        public DataValueType Type { get; }
    }
}
