/*
 * Tracks one source file or folder queued for import as a top-level media record, together with
 * its selection state, status flags and child records. ResetIdAndName builds the record's Id and
 * Name from the source path by splitting it at a chosen delimiter occurrence. When the child list
 * changes, the record's ChildCount is updated and change notices are raised for Count and
 * PageCount. Status and IsSelected raise notices for every property computed from them, so bound
 * views refresh.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using System;
using System.IO;

namespace OblaRo.Models
{
    public class MediaRegistration : ObservableObject
    {
        bool _isSelected;
        MediaRegistrationStatus _status = MediaRegistrationStatus.Waiting;

        /// <summary>
        /// L2Media is created by its initializer before this body runs, so the subscription always
        /// has a list. Setting IsSelected here moves it off the default false and raises its
        /// notices.
        /// </summary>
        public MediaRegistration(IL1MediaWithFile record, string sourcePath, IReadOnlyArray<string> childSourcePaths, string relativeSourcePath)
        {
            IsSelected = true;
            L1Media = record;
            SourcePath = sourcePath;
            ChildSourcePaths = childSourcePaths;
            RelativeSourcePath = relativeSourcePath;
            L2Media.ItemsChanged += L2Media_ItemsChanged;
        }

        /// <summary>
        /// Splits the source name at the delimiterOccurrence-th delimiter. For "ABC_001_Title" with
        /// '_' and occurrence 2, the split falls at index 7, giving Id "ABC_001" and Name "Title".
        /// With no delimiter, or a split index of 0, the whole name becomes the Id and Name is
        /// empty.
        /// </summary>
        public void ResetIdAndName(char? delimiter, int delimiterOccurrence, bool forceAppendMediaType = false)
        {
            string path;

            // Only an existing file loses its extension; a folder or missing path keeps its full
            // last segment.
            if (File.Exists(SourcePath))
                path = Path.GetFileNameWithoutExtension(SourcePath);
            else
                path = Path.GetFileName(SourcePath);

            if (delimiter != null)
                path = CleanseLeadingAndDuplicateDelimiters(path, delimiter.Value);

            // When cleansing leaves nothing, this falls back to the record's filename without its
            // extension, or to the literal "ID" if there is no filename.
            if (string.IsNullOrWhiteSpace(path))
                path = L1Media.Filename == null ? "ID" : Path.GetFileNameWithoutExtension(L1Media.Filename);

            int occurrenceCount = 0;
            int delimiterIndex = -1;
            if (delimiter.HasValue)
            {
                delimiterIndex = path.IndexOf(delimiter.Value, StringComparison.Ordinal);
                if (delimiterIndex >= 0)
                {
                    // The last character is never examined, so a trailing delimiter cannot be
                    // chosen. If there are fewer delimiters than delimiterOccurrence,
                    // delimiterIndex keeps the first occurrence found above. Occurrence 0 ends at
                    // index 0 and so yields no split.
                    for (int i = 0; i < path.Length - 1; i++)
                    {
                        if (path[i] == delimiter)
                            occurrenceCount++;

                        if (occurrenceCount == delimiterOccurrence)
                        {
                            delimiterIndex = i;
                            break;
                        }
                    }
                }
            }


            string leftSideId;
            string rightSideName;

            if (delimiterIndex <= 0)
            {
                leftSideId = path;
                rightSideName = string.Empty;
            }
            else
            {
                leftSideId = path.Substring(0, delimiterIndex);
                rightSideName = path.Substring(delimiterIndex + 1).TrimStartNonAlphanumeric(@"_`~!@#$%^&*([{<+='""".ToCharArray());
            }

            // The suffix test reads the Id from before this call. If that Id already ended in "_"
            // plus the media type (ignoring case), or forceAppendMediaType is set, the new Id gets
            // the same suffix.
            var typeString = "_" + L1Media.MediaType;
            bool mediaTypeConflicts = L1Media.Id?.EndsWith(typeString, StringComparison.OrdinalIgnoreCase) == true;
            if (forceAppendMediaType | mediaTypeConflicts)
                leftSideId += typeString;

            L1Media.Id = leftSideId;
            L1Media.Name = rightSideName;
        }


        /// <summary>
        /// Strips leading delimiters and collapses each run of them to one, so with '_' the string
        /// "__a___b" becomes "a_b". Replace must repeat because a single pass turns "___" into
        /// "__".
        /// </summary>
        static string CleanseLeadingAndDuplicateDelimiters(string source, char delimiter)
        {
            if (source.Length == 0)
                return source;

            var value = source;

            while (value.StartsWith(delimiter))
                value = value.Substring(1);

            var escapedDelimiter = new string(delimiter, 1);
            var doubleEscapedDelimiter = new string(delimiter, 2);
            while (value.Contains(doubleEscapedDelimiter))
                value = value.Replace(doubleEscapedDelimiter, escapedDelimiter);

            return value;
        }

        /// <summary>
        /// Keeps the record's ChildCount equal to the list size after any change and refreshes both
        /// counts shown for it.
        /// </summary>
        void L2Media_ItemsChanged(object sender, CollectionChangeEventArgs<IL2MediaWithFile> e)
        {
            L1Media.ChildCount = L2Media.Count;
            OnPropertyChanged(nameof(PageCount));
            OnPropertyChanged(nameof(Count));  // Display PageCount.
        }



        public RecordList<IL2MediaWithFile> L2Media { get; } = new RecordList<IL2MediaWithFile>();
        /// <summary>
        /// Null, not zero, for anything but a valid Document with at least one page. Count also
        /// covers Audiovisual records and can report zero.
        /// </summary>
        public int? PageCount =>
            L1Media is Document && L2Media.Count > 0 && IsFileValid
                ? L2Media.Count
                : (int?)null;
        public int? Count =>
            (L1Media is Document || L1Media is Audiovisual) && IsFileValid
                ? L2Media.Count 
                : (int?)null;


        // For assets that already exist in the database but are linked to the package.
        public MediaRegistrationConflictResolutionMethod ConflictResolutionMethod { get; set; }
        // For assets that already exist on disk (outside a package).
        public string KeepReplacedMediaAndAddSuffix { get; set; }


        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Stops when SetProperty reports no change, so the dependent notices fire only on
                // real changes; DisplayStatus depends on this value.
                if (!Notifier.SetProperty(ref _isSelected, value))
                    return;
                OnPropertyChanged(nameof(DisplayStatus));
                OnPropertyChanged(nameof(IsSelected));
            }
        }
        public MediaRegistrationStatus Status
        {
            get { return _status; }
            set
            {
                if (!Notifier.SetProperty(ref _status, value))
                    return;

                // Every property computed from the status flags is re-announced here, so a new
                // derived property must be added to this list.
                OnPropertyChanged(nameof(Count));   // Display PageCount.
                OnPropertyChanged(nameof(DisplayStatus));
                OnPropertyChanged(nameof(IsFileValid));
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(HasWarning));
                OnPropertyChanged(nameof(Status));
            }
        }
        /// <summary>
        /// Unselected rows show NoStatus whatever their flags are.
        /// </summary>
        public MediaRegistrationStatus DisplayStatus => IsSelected ? Status : MediaRegistrationStatus.NoStatus;
        /// <summary>
        /// Status is a flag set, and the file counts as valid only while neither the FileInvalid
        /// bit nor the FileMissing bit is set.
        /// </summary>
        public bool IsFileValid => (Status & MediaRegistrationStatus.FileInvalid) == 0 && (Status & MediaRegistrationStatus.FileMissing) == 0;
        public bool HasError => (Status & MediaRegistrationStatus.FatalErrorMask) != 0;
        public bool HasWarning => (Status & MediaRegistrationStatus.WarningMask) != 0;


        public IL1MediaWithFile L1Media { get; }
        public static ValueProvider<IL1MediaWithFile, string> IdProvider { get; } = new ValueProvider<IL1MediaWithFile, string>(r => r.Id, (r, v) => r.Id = v, "ID");
        public static ValueProvider<IL1MediaWithFile, string> NameProvider { get; } = new ValueProvider<IL1MediaWithFile, string>(r => r.Name, (r, v) => r.Name= v, "Name");

        /// <summary>
        /// A foldered source gives its child paths, and a single file gives a one-element array
        /// holding SourcePath.
        /// </summary>
        public IReadOnlyArray<String> AllSourcePaths => ChildSourcePaths ?? ReadOnlyArray.AsReadOnlyArrayOf<string>(SourcePath);
        public string SourcePath { get; }
        public IReadOnlyArray<String> ChildSourcePaths { get; }
        public string RelativeSourcePath { get; }
        public bool IsSourceFoldered => ChildSourcePaths != null;
    }
}
