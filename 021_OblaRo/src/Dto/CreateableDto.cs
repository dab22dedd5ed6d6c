using System;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Transcripts;
using System.Linq;

namespace OblaRo.Dto
{
    /// <summary>
    /// Base class for <see langword="public"/> <see langword="abstract"/> DTOs using the CreateEmpty and Create methods with an associated type (ex: IUser -> User).
    /// </summary>
    public abstract class CreateableDto<TSource> : DataTransferObject<TSource>, ICanCreate<TSource>
        where TSource : class
    {
        /// <summary>
        /// Stored without the suffix, which GetAssociatedType appends again when it looks the type
        /// up.
        /// </summary>
        private readonly string _omitTypeNameSuffix;

        protected CreateableDto() : this(null, null)
        {
        }
        protected CreateableDto(TSource o) : this(o, null)
        {
        }
        protected CreateableDto(string omitTypeNameSuffix) : this(null, omitTypeNameSuffix)
        {
        }

        /// <summary>
        /// The suffix must be set before SetType, which reads it to trim the source type's name.
        /// </summary>
        protected CreateableDto(TSource o, string omitTypeNameSuffix)
        {
            _omitTypeNameSuffix = omitTypeNameSuffix;
            SetType(o);
        }

        /// <summary>
        /// Gets the associated type (for example IUser -> User) referenced by this DTO using the <see cref="Assemblies"/>, <see cref="Namespaces"/>, and <see cref="Type"/> properties.
        /// </summary>
        public virtual Type GetAssociatedType()
        {
            // The namespace of TSource is tried after any namespaces a subclass supplies.
            var namespaces = Namespaces.Append(typeof(TSource).Namespace);
            Type result = null;
            foreach (var asm in Assemblies)
            {
                foreach (var ns in namespaces)
                {
                    // Each namespace is tried in this order: suffixed name, interface-style
                    // suffixed name, plain name, interface-style plain name. With suffix "Impl"
                    // and Type "User", that is "UserImpl", "IUserImpl", "User", "IUser". The first
                    // hit in the first matching assembly wins.
                    result = asm.GetType($"{ns}.{Type}{_omitTypeNameSuffix}");
                    if (result == null)
                        result = asm.GetType($"{ns}.I{Type}{_omitTypeNameSuffix}");
                    if (result == null)
                        result = asm.GetType($"{ns}.{Type}");
                    if (result == null)
                        result = asm.GetType($"{ns}.I{Type}");
                    if (result != null)
                        break;
                }

                if (result != null)
                    break;
            }

            // When nothing matches, TSource is used, and CreateEmpty rejects it if it is an
            // interface or abstract.
            if (result == null)
                result = typeof(TSource);

            return result;
        }

        /// <summary>
        /// Creates the associated type referenced by this DTO using the <see cref="GetAssociatedType"/> method and copies the DTO to the <see langword="new"/>ly created instance. This is done by:<br/>
        /// 1. Calling <see cref="CreateEmpty"/>.<br/>
        /// 2. Calling <see cref="CopyTo(TSource, bool)"/> with '<see cref="ICanCopyTo{TSource}.CopyTo(TSource, bool)"/>'<br/>
        /// 3. Returning the new instance.
        /// </summary>
        public TSource Create()
        {
            var result = CreateEmpty();
            CopyTo(result, true);
            return result;
        }

        /// <summary>
        /// Creates a new instance of the associated type found using <see cref="GetAssociatedType"/> without copying the contents of this DTO to the new instance.
        /// </summary>
        /// <returns>Instance of <see cref="TSource"/> created using the associated <see cref="Type"/></returns>

        public TSource CreateEmpty()
        {
            var type = GetAssociatedType();
            Guard.IsNotNull(type, nameof(type));
            Guard.IsFalse(type.IsAbstract, "isAbstractType");
            // Passing true allows types whose parameterless constructor is not public.
            var result = (TSource)Activator.CreateInstance(type, true);
            Guard.IsNotNull(result, "instance");
            return result;
        }

        protected void SetType(object o)
        {
            SetType(o?.GetType());
        }

        protected void SetType(Type t)
        {
            var name = t?.Name;
            // A null object or type leaves Type unchanged.
            if (name == null)
                return;
            // The suffix is removed only when it ends the name, so with "Impl", "UserImpl" becomes
            // "User" and "ImplUser" stays as is.
            if (!string.IsNullOrWhiteSpace(_omitTypeNameSuffix) &&
                name.EndsWith(_omitTypeNameSuffix))
                name = name[..^_omitTypeNameSuffix.Length];
            Type = name;
        }

        /// <summary>
        /// Gets or sets the name of the type that this DTO represents.
        /// </summary>
        [XmlAttribute]
        public string Type
        {
            get;
            set;
        }

        protected virtual IReadOnlyArray<string> Namespaces => ReadOnlyArray<string>.Empty;
        protected virtual IReadOnlyArray<Assembly> Assemblies => ReadOnlyArray.Create(typeof(DataTransferObject).Assembly);
    }
}
