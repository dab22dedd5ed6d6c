using OblaRo.Data;
using System;
using System.Linq;

namespace OblaRo.Models {
    /// <summary>
    /// Base class for first-level records that have an associated media file in the file-system.
    /// </summary>
    /// <typeparam name="TSelf">The explicit type of the derived class.</typeparam>
    /// <typeparam name="TAttr">The type that is used to store arbitrary information about an instance.</typeparam>
    /// <typeparam name="TChild">An implementation of <see cref="IChildRecord"/> indicating the implementation
    /// stored in the <see cref="CaseRecord{TSelf, TChild}.Children"/> collection of this implementation.</typeparam>
    public abstract class L1MediaWithFile<TSelf, TAttr, TChild> : L1Media<TSelf, TAttr, TChild>, IL1MediaWithFile
        where TSelf: L1MediaWithFile<TSelf, TAttr, TChild>
        where TAttr: MediaAttributes<TAttr>, new()
        where TChild: class, IL2Media {

        /// <inheritdoc cref="L1Media(MediaType, IDataContext)"/>
        protected L1MediaWithFile(Media.MediaType mediaType, IDataContext dataContext)
            : base(mediaType, dataContext) {
        }

        /// <inheritdoc />
        public virtual bool TryFindExistingMediaPath(out string absolutePath)
            => MediaRecord.TryFindExistingMediaPath(this, out absolutePath);

        /// <inheritdoc />
        public virtual string GetAbsoluteFolderPath()
            => DataContext.GetAbsoluteFolderPath(this);

        /// <inheritdoc />
        public virtual string GetAbsoluteFilePath()
            => DataContext.GetAbsoluteFilePath(this);

        /// <inheritdoc />
        public virtual string GetRelativeFolderPath()
            => MediaRecord.GetRelativeFolderPath(this);

        /// <inheritdoc />
        public virtual string GetRelativeFilePath()
            => MediaRecord.GetRelativeFilePath(this);

        /// <inheritdoc />
        public override IMediaSourceRecord? MediaSourceRecord
            => Children.OfType<IMediaSourceRecord>().FirstOrDefault();

        /// <inheritdoc />
        public bool FileExists => DataContext.FileManager.IsFile(GetAbsoluteFilePath());

        /// <inheritdoc />
        public bool IsFileShared {
            get => Flags.HasFlag(L1Flags.IsFileShared);
            // Both branches go through Flags, so a change marks the record dirty and Flags already
            // raises IsFileShared. The call below also notifies when the value did not change.
            set {
                if( value )
                    Flags |= L1Flags.IsFileShared;
                else
                    Flags &= ~L1Flags.IsFileShared;

                OnPropertyChanged(nameof(IsFileShared));
            }
        }

        /// <inheritdoc />
        public virtual bool OwnsFile => IsFileShared;
    }
}
