/*
 * Provides escaping helpers for serialisable DTOs. GetDtoValue writes a real tab character as the
 * two-character text \t, and TryGetValue turns that text back into a tab when it is read.
 */
using System;
using System.Numerics;
using OblaRo.Data;

namespace OblaRo.Dto
{
    public abstract class SerializableDto<TSelf> : SerializableObject<TSelf>
        where TSelf : SerializableDto<TSelf>, new()
    {
        public static bool TryGetValue(string v, out string dtoString)
        {
            dtoString = v;
            if (v == null)
                return false;
            // The match ignores case, so \T is also read as a tab; a null input returns false and
            // passes out null.
            if (v.Equals(@"\t", StringComparison.OrdinalIgnoreCase))
                dtoString  = "\t";
            return true;
        }

        protected SerializableDto() : base(DataObjectType.BaseDataObject)
        {
        }

        public static string GetDtoValue(string v)
        {
            if (v == "\t")
                return @"\t";
            return v;
        }

        public static ValueDto<T> GetDtoValue<T>(T v) where T : struct
        {
            // Passes the struct to Dto.Create, so every value, default included, gives a ValueDto.
            return Dto.Create(v);
        }
    }
    /// <summary>
    /// Base class for <see langword="public"/> <see langword="abstract"/> DTOs that can be serialized and can copy their values to an object of <typeparamref name="TSource"/>.
    /// </summary>
    public abstract class SerializableDto<TSelf, TSource>
        : SerializableDto<TSelf>, ICanCopyTo<TSource>
        where TSource : class
        where TSelf : SerializableDto<TSelf>, new()
    {
        protected SerializableDto() : base()
        {
        }

        /// <inheritdoc />
        public abstract void CopyTo(TSource destination, bool deepCopy = false);
    }
}
