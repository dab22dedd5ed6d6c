using System;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    /// <summary>
    /// Root object for XML serialized Dtos.
    /// </summary>
    /// <typeparam name="TSource">The source data type.</typeparam>
    public abstract class RootDto<TSource> : RootDto, ICanCopyTo<TSource>
        where TSource : class
    {
        /// <summary>
        /// Copies the values from this object to the another object.
        /// </summary>
        /// <param name="destination">The destination <typeparamref name="TSource"/> object.</param>
        /// <param name="deepCopy"><c>true</c> to copy children by value; <c>false</c> to copy children by
        /// reference.</param>
        public abstract void CopyTo(TSource destination, bool deepCopy = false);

        /// <summary>
        /// Initializes a new instance of the <see cref="RootDto{TSource}"/> class for serialization and deserialization
        /// only.
        /// </summary>
        protected RootDto()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RootDto{TSource}"/> class from the specified version.
        /// </summary>
        protected RootDto(Version version)
            : base(version)
        {
        }
    }

    /// <summary>
    /// Creatable root object for XML serialized Dtos.
    /// </summary>
    /// <typeparam name="TSource">The source data type.</typeparam>
    public abstract class CreateableRootDto<TSource> : RootDto<TSource>, ICanCreate<TSource>
        where TSource : class, new()
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CreateableRootDto{TSource}"/> class for serialization and
        /// deserialization only.
        /// </summary>
        protected CreateableRootDto()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CreateableRootDto{TSource}"/> class from the specified version.
        /// </summary>
        protected CreateableRootDto(Version version)
            : base(version)
        {
        }

        /// <summary>
        /// Creates a new instance from this instance.
        /// </summary>
        /// <returns>The new instance.</returns>
        public virtual TSource Create()
        {
            // TSource must have a parameterless constructor. CopyTo is then called with deepCopy
            // true, which asks for children to be copied by value.
            var s = new TSource();
            CopyTo(s, true);
            return s;
        }
    }

    /// <summary>
    /// Custom data transfer object for XML-serialized objects.
    /// </summary>
    public abstract class RootDto : DataTransferObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RootDto"/> class for serialization and deserialization only.
        /// </summary>
        protected RootDto()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RootDto"/> class with the specified version.
        /// </summary>
        protected RootDto(Version version)
        {
            // Only major, minor and build are kept, so new Version(1, 0, 0, 0) gives "1.0.0".
            // Version.ToString(3) throws ArgumentException for a version with no build part, such
            // as new Version(1, 0). A null version leaves Version null, and the attribute is then
            // omitted.
            Version = version?.ToString(3);
        }

        /// <summary>
        /// If so configured, attempts to upgrade and modify the deserialized object to locate values in expected
        /// location on the object model.
        /// </summary>
        /// <param name="from">The version that was deserialized.</param>
        /// <param name="to">The runtime version of this application.</param>
        /// <returns><c>true</c> if upgraded; otherwise <c>false</c>.</returns>
        public virtual bool Upgrade(Version from, Version to)
        {
            // The base never upgrades and always returns false. Derived roots override this to
            // relocate values.
            return false;
        }

        /// <summary>
        /// Gets the version of the configuration.
        /// </summary>
        [XmlAttribute]
        public string Version { get; set; }
    }
}
