using System.Globalization;

namespace OblaRo.Data
{
    /// <summary>
    /// Reading values back from their text form.
    /// </summary>
    public readonly partial struct DataValue
    {
        /// <summary>
        /// Reads <paramref name="str"/> as a <typeparamref name="T"/>, the way a stored text field
        /// is read into a property of that type.
        /// </summary>
        public static bool TryDeserialize<T>(string str, out T value) where T : struct
        {
            if (str is not null && new DataValue(str).TryCreateElementInstance(typeof(T), out var created) && created is T typed)
            {
                value = typed;
                return true;
            }

            value = default;
            return false;
        }

        private static bool TryParse<TValue, TResult>(string input, TryParseDelegate<TValue> parse, out TResult result)
            where TValue : TResult
        {
            if (parse(input, out var value))
            {
                result = value;
                return true;
            }

            result = default!;
            return false;
        }

        /// <summary>
        /// Numbers are stored in the invariant culture, with a point for decimals.
        /// </summary>
        private static bool TryParseNumeric<TValue, TResult>(string input, TryParseNumericDelegate<TValue> parse, out TResult result)
            where TValue : TResult
        {
            if (parse(input, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var value))
            {
                result = value;
                return true;
            }

            result = default!;
            return false;
        }
    }
}
