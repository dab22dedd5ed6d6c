using OblaRo.Extensions;
using SB = System.Text;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    /// <summary>
    /// Base class for <see langword="public"/> <see langword="abstract"/> DTOs and primitive values.
    /// </summary>
    public abstract class DataTransferObject
    {
        /// <summary>
        /// This non-generic root lets DTOs of every source type share one base, whose assembly is
        /// the default lookup for CreateableDto.
        /// </summary>
        protected DataTransferObject()
        {
        }
    }

    /// <summary>
    /// Base class for <see langword="public"/> <see langword="abstract"/> DTOs that can copy their values to an object of <see cref="TSource"/> via <see cref="ICanCopyTo"/>.
    /// </summary>
    public abstract class DataTransferObject<TSource> : DataTransferObject, ICanCopyTo<TSource>
        where TSource : class
    {
        /// <inheritdoc />
        public abstract void CopyTo(TSource destination, bool deepCopy = false);
    }
}
