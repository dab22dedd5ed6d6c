using OblaRo.Data;
using System;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    /// <summary>
    /// A serializable root for version-enabled objects.
    /// </summary>
    /// <typeparam name="TSelf">The type of the CRTP instance.</typeparam>
    /// <typeparam name="TSource">The type of the source instance.</typeparam>
    public abstract class SerializableDtoRoot<TSelf, TSource> : SerializableDto<TSelf, TSource>
        where TSelf : SerializableDtoRoot<TSelf, TSource>, new()
        where TSource : class
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SerializableDtoRoot{TSelf, TSource}"/> class as a
        /// version-less, serialization-only instance.
        /// </summary>
        protected SerializableDtoRoot()
        {            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerializableDtoRoot{TSelf, TSource}"/> class with a specified
        /// version.
        /// </summary>
        /// <param name="version">The version.</param>
        protected SerializableDtoRoot(Version version)
        {
            // Only major, minor and build are stored: new Version(2, 1, 3, 9) gives "2.1.3". A
            // version without a build part, such as new Version(2, 1), makes ToString(3) throw
            // ArgumentException. A null version leaves Version null.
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
            // The base never upgrades and always returns false.
            return false;
        }

        /// <summary>
        /// Fills and/or associates a collection of serializable field properties.
        /// </summary>
        /// <param name="fields">The callback item used to associate properties with this instance.</param>
        protected override void FillSerializableFields(IDataFields fields)
        {                        
            // The base registration runs first, so this override only adds Version to the fields
            // already registered.
            base.FillSerializableFields(fields);
            // Registered through ForType<TSelf>, so the getter and setter work on the concrete
            // root type. "Version" is the key under which the value is stored and read.
            fields.ForType<TSelf>().Add("Version", r => r.Version, (r, v) => r.Version = v);
        }

        /// <summary>
        /// Gets the version of the configuration.
        /// </summary>
        [XmlAttribute]
        public string Version { get; set; }
    }

    /// <summary>
    /// A serializable root for version-enabled, creatable objects.
    /// </summary>
    /// <typeparam name="TSelf">The type of the CRTP instance.</typeparam>
    /// <typeparam name="TSource">The type of the source instance.</typeparam>
    public abstract class SerializableDtoRootCreateable<TSelf, TSource> : SerializableDtoRoot<TSelf, TSource>
        where TSelf : SerializableDtoRootCreateable<TSelf, TSource>, new()
        where TSource : class, new()
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SerializableDtoRootCreateable{TSelf, TSource}"/> class as a
        /// version-less, serialization-only instance.
        /// </summary>
        protected SerializableDtoRootCreateable()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerializableDtoRootCreateable{TSelf, TSource}"/> class with a
        /// specified version.
        /// </summary>
        /// <param name="version">The version.</param>
        protected SerializableDtoRootCreateable(Version version) : base(version)
        {
        }

        /// <summary>
        /// Creates a new instance from this instance.
        /// </summary>
        /// <returns>The new instance.</returns>
        public virtual TSource Create()
        {
            // Builds a fresh TSource, which needs a public parameterless constructor, and fills it
            // through CopyTo with deepCopy true.
            var s = new TSource();
            CopyTo(s, true);
            return s;
        }
    }
}
