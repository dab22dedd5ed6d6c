using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Messaging;
using OblaRo.Settings;
using System;
using System.Threading.Tasks;

namespace OblaRo.Models
{
    /// <summary>
    /// A record that has a parent, e.g., L1/L2/L3/L4 media, documents, analysis objects, outlines and bulk printing configurations (which are <see cref="IParentRecord"/>s).
    /// </summary>
    public interface IChildRecord : ICaseRecord, IChild, IComparable
    {
        /// <summary>
        /// This is a separate event from the inherited AssociatedAncestorsChanged; every child
        /// record exposes both.
        /// </summary>
        event EventHandler? AncestorsChanged;

        /// <summary>
        /// Gets the parent of the record.
        /// </summary>
        new IParentRecord? Parent { get; set; }

        /// <summary>
        /// Gets or sets the display order, which can be re-sorted in UI contexts.
        /// </summary>
        int DisplayOrder { get; set; }

        /// <summary>
        /// Gets or sets the ID of the parent — is the same as <see cref="Parent" />.
        /// This value may belong to a parent type other than <see cref="IParentRecord" />,
        /// e.g., an L2 could have a parent value that represents an L1.
        /// </summary>
        int ParentPrimaryKey { get; set; }

        /// <summary>
        /// Gets the <see cref="RecordKey" /> of the parent (uses <see cref="ParentPrimaryKey" />).
        /// </summary>
        RecordKey ParentKey { get; }

        /// <summary>
        /// Indicates if, for the record type, the parent has a a dependent relationship to the child, which never changes (e.g., an L3 is always related to its L2 — it does not change.)
        /// </summary>
        bool CanBeReparented { get; }

        /// <summary>
        /// Indicates if the display order has been changed, but not yet persisted.
        /// </summary>
        bool IsDisplayOrderDirty { get; }

        /// <summary>
        /// Indicates if the parent primary key has been changed, but not yet persisted.
        /// </summary>
        bool IsParentPrimaryKeyDirty { get; }

        /// <summary>
        /// When <see cref="IsDisplayOrderDirty" /> or <see cref="IsParentPrimaryKeyDirty" /> are true,
        /// this property is used to know what to revert the display order
        /// field to when there's something to undo.
        /// </summary>
        int PreviousDisplayOrder { get; }

        /// <summary>
        /// When <see cref="IsParentPrimaryKeyDirty" /> is true,
        /// this property is used to know what to revert the parent
        /// field to when there's something to undo.
        /// </summary>
        IParentRecord? PreviousParent { get; }

        /// <summary>
        /// Indicates if <see cref="Parent" /> is required. This is always
        /// <c>true</c> except in top-level records where <see cref="IParentRecord" />
        /// and <see cref="IChildRecord" /> are mixed together (the only current example is L1).
        /// </summary>
        bool IsParentRequired { get; }

        /// <summary>
        /// Takes a repository read context and returns a task, because the position is resolved
        /// through the repository.
        /// </summary>
        Task<int> GetChildIndex(IRepositoryReadContext repo);

        /// <summary>
        /// The result is nullable, so callers must handle the case where no sibling exists.
        /// </summary>
        Task<IChildRecord?> GetPreviousSibling(IRepositoryReadContext repo);

        /// <summary>
        /// Same contract as GetPreviousSibling, in the other direction.
        /// </summary>
        Task<IChildRecord?> GetNextSibling(IRepositoryReadContext repo);
    }

    /// <summary>
    /// T is constrained to the implementing type itself, so CompareTo always compares records of
    /// the same kind.
    /// </summary>
    public interface IChildRecord<T, TParent> : IChildRecord, IChild<TParent>, IComparable<T>
        where T : IChildRecord<T, TParent>
        where TParent : class, IRecord, IParent
    {
        /// <summary>
        /// Hides the IParentRecord-typed Parent; TParent only has to implement IRecord and IParent,
        /// not IParentRecord.
        /// </summary>
        new TParent? Parent { get; set; }
    }
}
