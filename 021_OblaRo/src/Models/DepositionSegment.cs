/*
 * Holds a deposition segment record whose media file is looked up first at the standard location
 * and then by trying the configured audiovisual file extensions. The segment reports that it does
 * not own that file.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Media;

namespace OblaRo.Models
{
    /// <summary>
    /// Represents an OblaRo <see cref="DepositionSegment">DepositionSegment</see> record.
    /// </summary>
    public class DepositionSegment : SegmentBase<DepositionSegment, SegmentAttributes, Deposition, Designation>
    {
        public DepositionSegment(IDataContext dataContext)
            : base(MediaType.DepositionSegment, dataContext)
        {
            // Starts with the no-sync filename constant instead of a real file name.
            Filename = Constants.FilenameNoSync;
        }

        public override bool TryFindExistingMediaPath(out string absolutePath)
        {
            //  Check standard location
            if (base.TryFindExistingMediaPath(out absolutePath))
                return true;

            // As a fallback, the absolute file path is probed with each registered audiovisual
            // extension, and absolutePath comes from this second probe.
            IReadOnlyArray<string> exts = DataContext.AppSettings.MediaRegistration.AudiovisualFileExtensions;
            return PathHelper.TryFindExistingPath(GetAbsoluteFilePath(), out absolutePath, exts);
        }

        public override bool OwnsFile => false;
    }
}
