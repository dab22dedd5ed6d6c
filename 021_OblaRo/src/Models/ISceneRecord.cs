using System;

using OblaRo.Data;
using OblaRo.Graphics.Media;
using OblaRo.IO;
using OblaRo.Media;

namespace OblaRo.Models
{
    /// <summary>
    /// Describes an OblaRo scene record in the repository.  This type should not be used directly in loops against a collection of script records, but rather
    /// where only this record type is sought.
    /// </summary>
    public interface ISceneRecord : IL2Media, IParentMediaRecord, IChildMediaRecord<ISceneAttributes>, IRecordWithAttachment, IHasDuration
    {
        /// <summary>
        /// Gets the parent script record (if any).
        /// </summary>
        IScriptRecord Parent { get; }

        /// <summary>
        /// Gets the hold duration after the end of media content.
        /// </summary>
        TimeSpan HoldAfterEnd { get; }

        /// <summary>
        /// Determines if the specified attachment type category is owned by the scene record.
        /// </summary>
        /// <param name="type">The type to determine.</param>
        /// <returns>True if the attachment type the case/song sheet record.</returns>
        bool OwnsAttachmentType(MediaType type);

        /// <summary>
        /// Gets a value indicating whether the scene record owns its attachment.
        /// </summary>
        /// <value>True if the attachment belongs to this scene and is stored in the repository.</value>
        bool OwnsAttachment { get; }
    }
}
