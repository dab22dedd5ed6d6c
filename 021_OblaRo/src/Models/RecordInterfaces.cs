using System;
using System.Collections.Concurrent;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Messaging;

namespace OblaRo.Models
{
    /// <summary>
    /// Base type for records.
    /// </summary>
    public interface IRecord : IObservableObject, IEquivalence, INotify, IHierarchic, ICopyable<IRecord>, ISerializable
    {
        /// <summary>
        /// Occurs when the primary key property changes.
        /// </summary>
        event EventHandler<ValueChangeEventArgs<int>> PrimaryKeySet;

        /// <summary>
        /// Sent when a change to a record should be simulated.
        /// </summary>
        event EventHandler Changed;

        /// <summary>
        /// Sent immediately after <see cref="Changed"/> to run async handlers.
        /// </summary>
        event AsyncEventHandler ChangedAsync;

        /// <summary>
        /// Sent when the <see cref="IsDeleted"/> property changes to true.
        /// </summary>
        event EventHandler Deleted;

        /// <summary>
        /// Gets a collection of message registrations to register with the
        /// <see cref="ChangeMessenger"/> in order to receive change notifications related
        /// to <see cref="IRecord"/> types.  This is intended for Design Validation View
        /// behaviors.
        /// </summary>
        /// <param name="messenger">
        /// The <see cref="IChangeMessenger"/> in which the returned registrations will be
        /// registered.
        /// </param>
        /// <returns>
        /// A read-only array of message registrations.
        /// </returns>
        IReadOnlyArray<ChangeRegistration> GetChangeRegistrations(IChangeMessenger messenger);

        /// <summary>
        /// Returns a deep copy of the <see cref="IRecord"/> derived object.
        /// </summary>
        /// <param name="doNotCopyPrimaryKey">If true, the <see cref="PrimaryKey"/> is not copied.</param>
        /// <param name="deepCopy">
        /// If true, the child record hierarchy is also copied.  If false, the
        /// object is only shallow copied.
        /// </param>
        /// <returns>A deep copy of the record.</returns>
        new IRecord Clone(bool doNotCopyPrimaryKey, bool deepCopy);

        /// <summary>
        /// Copies the properties from this record to the destination record.
        /// </summary>
        /// <remarks>
        /// This implementation defers to the <see cref="CopyToCore"/> method which implements
        /// the actual copy operation.
        /// </remarks>
        /// <param name="destination">The record to which the properties are copied.</param>
        /// <param name="doNotSetPrimaryKey">If true, the <see cref="PrimaryKey"/> is not copied.</param>
        /// <param name="deepCopy">
        /// If true, the child record hierarchy is also copied.  If false, the
        /// object is only shallow copied.
        /// </param>
        void CopyTo(IRecord destination, bool doNotSetPrimaryKey, bool deepCopy);

        /// <summary>
        /// Resets the IsDirty property back to false for this record and any child records in the hierarchy.
        /// </summary>
        void ClearDirty();

        /// <summary>
        /// Determines if the specified record is allowed to be a child of this record.
        /// </summary>
        /// <param name="child">The child record to test.</param>
        /// <returns>True if the record can be assigned as a child, false otherwise.</returns>
        bool CanHaveChild(IRecord child);

        /// <summary>
        /// Determines if the specified record is allowed to be a parent of this record.
        /// </summary>
        /// <param name="parent">The parent record to test.</param>
        /// <returns>True if the record can be assigned as a parent, false otherwise.</returns>
        bool CanHaveParent(IRecord parent);

        /// <summary>
        /// Gets a value indicating whether the record is considered "dirty".
        /// </summary>
        /// <remarks>
        /// When a server record is loaded it is considered clean.  Subsequent changes to the record
        /// set IsDirty to True.
        /// <p>
        /// The save operation for the record will state change when persisted (set to Unmodified).
        /// </p>
        /// </remarks>
        /// <para>
        /// For read-only (<see cref="IReaderScriptRecord"/>) records, this property always returns false.
        /// </para>
        /// <value>True if the record is considered dirty.</value>
        bool IsDirty { get; }

        /// <summary>
        /// Gets a value indicating whether the record is a phantom record.  Phantom records are
        /// removed if SaveChanges is called on the case.
        /// </summary>
        /// <remarks>
        /// A record is phantom when first instantiated.  Once the record is saved or DiscardPhantomChanges
        /// is called on the Case, the record is no longer phantom.
        /// </remarks>
        /// <para>
        /// For read-only (<see cref="IReaderScriptRecord"/>) records, this property always returns false.
        /// </para>
        /// <value>True if the record is phantom.</value>
        bool IsPhantom { get; }

        /// <summary>
        /// Gets a value indicating whether the record has been deleted.
        /// </summary>
        /// <remarks>
        /// When a record is deleted it is removed from any collections that it is part of.
        /// </remarks>
        /// <para>
        /// For read-only (<see cref="IReaderScriptRecord"/>) records, this property always returns false.
        /// </para>
        /// <value>True if the record has been deleted.</value>
        bool IsDeleted { get; }

        /// <summary>
        /// Gets or sets the database primary key for the record.
        /// </summary>
        /// <value>The 1-based primary key or zero/negative for unset.</value>
        int PrimaryKey { get; set; }

        /// <summary>
        /// Gets a collection of name-value pairs associated with the record. These pairs may be
        /// saved in the database or may be considered for in-memory use only.
        /// </summary>
        ConcurrentDictionary<string, string> Metadata { get; }

        /// <summary>
        /// Gets a value indicating whether the record has metadata.
        /// </summary>
        bool HasMetadata { get; }

        /// <summary>
        /// Gets the concrete or abstract designation of the database type for the record.
        /// </summary>
        /// <remarks>
        /// For read-only (<see cref="IReaderScriptRecord"/>) records, this property always returns
        /// <see cref="DatabaseId.Unknown"/>.
        /// </remarks>
        DatabaseId DatabaseId { get; }

        /// <summary>
        /// Gets a unique record key for the record in the <see cref="ScriptStore"/>.
        /// </summary>
        /// <remarks>
        /// This unique key is composed of the database primary key and the database type of the record.  The
        /// <see cref="RecordKey"/> is used to locate/find a record in the repository.
        /// </remarks>
        /// <para>
        /// For read-only (<see cref="IReaderScriptRecord"/>) records, this property always returns a blank value.
        /// </para>
        new RecordKey RecordKey { get; }
    }

    /// <summary>
    /// Describes a record that can have a user assigned set of case attributes.
    /// </summary>
    public partial interface ICaseRecord : IRecord
    {
    }

    /// <summary>
    /// Describes a <see cref="ICaseRecord"/> that can have a media attached.  The attachment can be undesignated,
    /// either an image or audiovisual file, or a list of document pages.
    /// </summary>
    public interface IRecordWithAttachment : ICaseRecord
    {
        /// <summary>
        /// Gets the concrete database type for the attachment.
        /// </summary>
        DatabaseId AttachmentDatabaseId { get; }

        /// <summary>
        /// Gets or sets the media attachment for the record.
        /// </summary>
        /// <remarks>
        /// The media attachment can be an <see cref="IImageFileRecord"/>, an
        /// <see cref="IAudiovisualFileRecord"/> or a <see cref="IDocumentRecord"/>.
        /// The attached type must already be registered with the case database.
        /// </remarks>
        /// <value>The attachment to the record or null.</value>
        IMediaRecord Attachment { get; set; }

        /// <summary>
        /// Gets a value indicating whether the record is required to have an attachment
        /// (only IDocumentRecord).
        /// </summary>
        /// <remarks>
        /// When true, the user can not detach the document selection from the record.
        /// <p>
        /// Note that segment subclipping can degrade a document for text selection but
        /// the document range is unaffected.  The subclipping is only applied to view
        /// the document (see IMediaRecordWithFile subclipping).
        /// </p>
        /// </remarks>
        /// <value>True if an attachment is required.</value>
        bool IsAttachmentRequired { get; }
    }

    /// <summary>
    /// Describes a record that has an associated file on disk, such as an image or audiovisual file.
    /// </summary>
    public interface IRecordWithFile : IRecord
    {
        /// <summary>
        /// Returns the absolute folder path for the media.
        /// If the folder is not set then a standard folder mapping by type derved from the media domain/type.
        /// </summary>
        string GetAbsoluteFolderPath();

        /// <summary>
        /// Returns the absolute file path for the media.
        /// </summary>
        string GetAbsoluteFilePath();

        /// <summary>
        /// Returns a folder path for the media, relative to the media root folder.
        /// </summary>
        string GetRelativeFolderPath();

        /// <summary>
        /// Returns a file path for the media, relative to the media root folder
        /// </summary>
        string GetRelativeFilePath();

        /// <summary>
        /// Gets a value indicating whether the file path is set and the file exists
        /// within the media collection.
        /// </summary>
        /// <value>True if the file exists.</value>
        bool FileExists { get; }

        /// <summary>
        /// Gets or sets the file name of the asset.
        /// </summary>
        string Filename { get; set; }

        /// <summary>
        /// Gets a value indicating whether the file is part of the case database
        /// or if the file path points to an external file.
        /// </summary>
        /// <value>True if this record owns the file.</value>
        bool OwnsFile { get; }
    }

    /// <summary>
    /// Describes a record that is a parent of one ore more children records of
    /// unspecified type.
    /// </summary>
    public interface IParentRecordBase : ICaseRecord, IHasChildren, ISerializable, IParent
    {
        #region Events

        /// <summary>
        /// Occurs when the child record collection changes.
        /// </summary>
        event EventHandler DescendantsChanged;

        /// <summary>
        /// Occurs when a child has a record association deleted.
        /// </summary>
        event EventHandler<RecordKeysEventArgs> ChildAssociatedDeleted;

        #endregion

        #region Methods

        /// <summary>
        /// Determines if the specified record is allowed to be a child of this record.
        /// </summary>
        /// <param name="source">The child record to test.</param>
        /// <returns>True if the record can be assigned as a child, false otherwise.</returns>
        bool CanChildHaveAttachment(IMediaRecord source);

        /// <summary>
        /// Loads the child record collection for this parent record.  The child collection object
        /// should be instantiated prior to calling this method.  The existing data is discarded.
        /// </summary>
        /// <remarks>
        /// Upon successful load of all children the <see cref="HasLoadedChildren"/> flag
        /// is set to true.
        /// </remarks>
        /// <param name="repo">The read repository to use for querying the case database.</param>
        /// <param name="ct">An optional cancellation token for the call.</param>
        System.Threading.Tasks.Task LoadChildren(IRepository repo, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Loads the child record collection for this parent record. 
        /// Note: this does not update the in-memory children collection.  The existing data is discarded.
        /// </summary>
        /// <param name="repo">The read repository to use for querying the case database.</param>
        /// <param name="ct">An optional cancellation token for the call.</param>
        System.Threading.Tasks.Task LoadChildren(IRepositoryReadContext repo, System.Threading.CancellationToken ct = default);

        /// <summary>
        /// Gets a read-only array of all child records.
        /// </summary>
        /// <param name="repo">The repository read context for querying records.</param>
        /// <param name="doNotUseChildCollection">
        /// When doNotUseChildCollection is true, the retrieved children are not in memory when returned to the caller
        /// </param>
        /// <returns>The array of child records.</returns>
        System.Threading.Tasks.Task<IReadOnlyArray<IChildRecord>> GetChildren(
            IRepositoryReadContext repo,
            bool doNotUseChildCollection = false);
        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether the record has any attached child records loaded into memory.
        /// </summary>
        bool HasLoadedChildren { get; }

        /// <summary>
        /// Gets the numbers of child records assigned to the record.  This controls the reorderability
        /// of the script/case browser view.
        /// </summary>
        int ChildCount { get; set; }

        /// <summary>
        /// Gets a value indicating whether the child records of this parent record can be reordered
        /// by the user.
        /// </summary>
        bool CanReorderChildren { get; }

        #endregion
    }

    /// <summary>
    /// Describes a record that is a parent of one ore more children records which are a specific
    /// <see cref="IChildRecord"/> type.
    /// </summary>
    public interface IParentRecord<TSelf, TChild> : IParentRecordBase, IParentRecord, IParent<TChild>
        where TSelf : IParentRecord<TSelf, TChild>
        where TChild : class, IChildRecord
    {
        /// <summary>
        /// Gets a read-only array of all child records.
        /// </summary>
        /// <param name="repo">The repository from which to retrieve the records.</param>
        /// <returns>The array of child records.</returns>
        System.Threading.Tasks.Task<IReadOnlyArray<TChild>> GetChildren(IRepository repo);

        /// <summary>
        /// Gets a read-only array of all child records.
        /// </summary>
        /// <param name="repo">The repository read context for querying records.</param>
        /// <param name="doNotUseChildCollection">
        /// When doNotUseChildCollection is true, the retrieved children are not in memory when returned to the caller
        /// </param>
        /// <returns>The array of child records.</returns>
        System.Threading.Tasks.Task<IReadOnlyArray<TChild>> GetChildren(
            IRepositoryReadContext repo,
            bool doNotUseChildCollection = false);

        /// <summary>
        /// Creates a new child record with the same type as the existing child records and
        /// sets it <see cref="ScriptRecord.Parent"/> to this record instance.  The child record
        /// is not added to the collection (call <see cref="Children"/>.Add).
        /// </summary>
        /// <returns>A new child record set up to be added to the record.</returns>
        TChild CreateChild();

        /// <summary>
        /// Gets a collection of the child records of type <typeparamref name="TChild"/>.
        /// </summary>
        IChildRecordList<TChild> Children { get; }
    }
}
