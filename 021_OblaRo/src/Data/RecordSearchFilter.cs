using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;

namespace OblaRo.Data
{
    /// <summary>
    /// Every property is set only from the constructor, so instances never change after creation.
    /// </summary>
    public class RecordSearchFilter(
    MediaType? mediaType,
    MediaType? sceneType = null,
    bool? isLinked = null,
    bool? hasSynchedTranscript = null,
    RecordSearchNotebookType? notebookType = null,
    bool? isRoot = null)
    : ICanClone<RecordSearchFilter>
    {
        #region static methods

        /// <summary>
        /// Gives one filter for each of Container, Media, NativeFile and Smart. Any is not
        /// included.
        /// </summary>
        public static IReadOnlyArray<RecordSearchFilter> ForAnyNotebook()
            => new RecordSearchFilter[]
            {
                new(null, null, null,
                    null, RecordSearchNotebookType.Container),
            new(null, null, null,
                    null, RecordSearchNotebookType.Media),
            new(null, null, null,
                    null, RecordSearchNotebookType.NativeFile),
            new(null, null, null,
                    null, RecordSearchNotebookType.Smart)
            }.AsReadOnlyArray();

        public static RecordSearchFilter ForDeposition(bool? hasSynchedTranscript = null) =>
            new(Media.MediaType.Deposition, null, null,
                hasSynchedTranscript);

        public static RecordSearchFilter ForMedia(
            MediaType? mediaType,
            MediaType? sceneType = null,
            bool? isLinked = null,
            bool? hasSynchedTranscript = null) =>
            new(mediaType, sceneType, isLinked,
                hasSynchedTranscript);

        /// <summary>
        /// Gives one filter per type, in argument order. An empty argument list gives an empty
        /// array.
        /// </summary>
        public static IReadOnlyArray<RecordSearchFilter> ForMediaType(params MediaType[] mediaTypes) =>
            mediaTypes.SelectToArray(t => new RecordSearchFilter(t))
            .AsReadOnlyArray();

        /// <summary>
        /// deepCopy is ignored because all state is immutable values.
        /// </summary>
        public RecordSearchFilter Clone(bool deepCopy = false) =>
            new RecordSearchFilter(
                MediaType, SceneType, IsLinked, HasSyncedTranscript, NotebookType, IsRoot
                );

        object ICanClone.Clone(bool deepCopy) =>
            Clone(deepCopy);

        /// <summary>
        /// Returns filters corresponding to each search tab shown top-level in the search results.
        /// 
        /// don't show alias/catalogue refs
        /// </summary>
        public static IReadOnlyArray<RecordSearchFilter> ForAllTabs() => AllTabsFilters;
        /// <summary>
        /// Built once into a static field. The tab order is every media type in ascending enum
        /// value order, then the alias scene kinds, then the Container and NativeFile notebooks.
        /// </summary>
        private static IReadOnlyArray<RecordSearchFilter> BuildAllTabsFilters()
        {
            List<RecordSearchFilter> filters = [];

            foreach (var mediaType in Enum.GetValues<MediaType>())
            {
                // some generic and catalogue references are filtered out by design:
                if (mediaType is Media.MediaType.Undefined or Media.MediaType.Alias or Media.MediaType.Catalogue)
                    continue;
                filters.Add(new(mediaType));
            }
            // add named scenes, marks:
            filters.Add(new(Media.MediaType.Alias, Media.MediaType.Scene));
            filters.Add(new(Media.MediaType.Alias, Media.MediaType.Clip));
            filters.Add(new(Media.MediaType.Alias, Media.MediaType.MarkBin));

            filters.Add(new(null, null, null, null, RecordSearchNotebookType.Container));
            filters.Add(new(null, null, null, null, RecordSearchNotebookType.NativeFile));

            return filters.AsReadOnlyArray();
        }

        #endregion

        #region properties

        /// <summary>
        /// Gets the media type descended directly from Media
        ///
        /// Not all media types can be coupled with a scene type; ie. depositions, depoExhibits & synchedTranscripts
        /// Very few medias are not scenemedia
        /// </summary>
        public MediaType? MediaType { get; } = mediaType;

        /// <summary>
        /// The media type of the scene (type + top not default for all media types, defaults filter to only normal scenes)
        /// </summary>
        public MediaType? SceneType { get; } = sceneType;

        /// <summary>
        /// Restricts the query parameter (can ignore this)
        /// </summary>
        public bool? IsLinked { get; } = isLinked;

        /// <summary>
		///  Selects data by what kind of notebook each of its scenes are within
        /// </summary>
        public RecordSearchNotebookType? NotebookType { get; } = notebookType;

        /// <summary>
        /// These notebook flags are null when NotebookType is unset, and true or false otherwise.
        /// </summary>
        public bool? IsNotebookMedia => NotebookType.HasValue ? NotebookType == RecordSearchNotebookType.Media : null;

        public bool? IsNotebookContainer => NotebookType.HasValue ? NotebookType == RecordSearchNotebookType.Container : null;

        public bool? IsNotebookNativeFile => NotebookType.HasValue ? NotebookType == RecordSearchNotebookType.NativeFile : null;

        /// <summary>
        /// Is true only for a Container notebook whose IsRoot is true.
        /// </summary>
        public bool? IsNotebookRoot => NotebookType.HasValue
            ? this.IsNotebookContainer == true && IsRoot == true : null;

        public bool IsAnyNotebook => NotebookType.HasValue && NotebookType != RecordSearchNotebookType.Any;

        /// <summary>
        /// IsLinked false does not count here. Only an explicit true does.
        /// </summary>
        public bool IsAnyMedia =>
            MediaType != null
            || SceneType != null
            || IsLinked == true;

        /// <summary>
        /// A null value defaults to the media scene level:  either FTS:RecordSearchOptions or DB:ORM query builder can set the scene level appropriately.
        ///     L1: Media, Container
        ///     L2: Deposition, Scene, Synched Transcript
        ///     L3: MarkBin, ...the rest
        /// </summary>
        public bool? IsRoot { get; } = isRoot ?? (mediaType?.IsL1MediaType() ?? null);

        public bool? HasSyncedTranscript { get; } = hasSynchedTranscript;

        /// <summary>
        /// Is true only when hasSynchedTranscript was passed as false. If it was null, this is
        /// false, not null.
        /// </summary>
        public bool? HasUnsynchedTranscript { get; } = hasSynchedTranscript == false;

        /// <summary>
        /// Unlike ForAllTabs, this keeps Alias and Catalogue and drops only Undefined.
        /// </summary>
        public static IReadOnlyArray<RecordSearchFilter> AllMediaTypes { get; }
            = ForMediaType(Enum.GetValues<MediaType>()
                .Where(i => i != Media.MediaType.Undefined)
                .ToArray());

        /// <summary>
        /// BuildAllTabsFilters reads no other static field, so its place among the initializers
        /// does not matter. ForAllTabs returns this same array every time.
        /// </summary>
        private static readonly IReadOnlyArray<RecordSearchFilter> AllTabsFilters = BuildAllTabsFilters();

        #endregion
    }
}
