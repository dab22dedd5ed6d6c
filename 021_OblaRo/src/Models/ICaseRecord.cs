using OblaRo.Settings;
using System;

namespace OblaRo.Models
{
    /// <summary>
    /// A record that can be used in <c>Case</c> hierarchy.
    /// </summary>
    public partial interface ICaseRecord : IRecord
    {
        /// <summary>
        /// Asynchronous counterpart of AssociatedChanged, declared with AsyncEventHandler rather
        /// than EventHandler.
        /// </summary>
        event AsyncEventHandler? AssociatedChangedAsync;

        event EventHandler? AssociatedChanged;

        /// <summary>
        /// Deletion has its own event, separate from AssociatedChanged.
        /// </summary>
        event EventHandler? AssociatedDeleted;

        /// <summary>
        /// This is the only associated event that carries arguments; they describe the child
        /// collection change.
        /// </summary>
        event EventHandler<CollectionChangeEventArgs>? AssociatedChildCollectionChanged;

        /// <summary>
        /// Ancestor and descendant changes are reported separately, so subscribe to both to follow
        /// the whole hierarchy.
        /// </summary>
        event EventHandler? AssociatedAncestorsChanged;

        event EventHandler? AssociatedDescendantsChanged;

        /// <summary>
        /// Sets the default name of the record.
        /// </summary>
        /// <returns>Returns <c>true</c> if a name was set, <c>false</c> otherwise.</returns>
        bool SetDefaultName();

        /// <summary>
        /// Gets or sets the auto-increment ID (used to make display names unique, like "Video 006a", "Video 006b", etc).
        /// </summary>
        int AutoId { get; set; }

        /// <summary>
        /// Gets or sets the user-visible name of the record.
        /// </summary>
        string? Name { get; set; }

        /// <summary>
        /// Gets or sets the ID (primary key) of the user that created the record.
        /// </summary>
        int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the creation timestamp.
        /// </summary>
        DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the ID (primary key) of the user that last changed the record.
        /// </summary>
        int? ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the timestamp indicating when the record was last changed.
        /// </summary>
        DateTime? ModifiedOn { get; set; }
    }
}
