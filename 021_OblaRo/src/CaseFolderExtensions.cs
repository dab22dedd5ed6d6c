/*
 * Maps records and media types to the case folder they belong in, and maps a case folder to its
 * default relative folder name. A record's default location comes from GetCaseFolder followed by
 * GetDefaultRelativeFolderPath, and GetCaseFolder hands media records to ToCaseFolder.
 */
using OblaRo.Media;
using OblaRo.Models;
using System;

namespace OblaRo
{
    public static class CaseFolderExtensions
    {
        /// <summary>
        /// Patterns are tried top to bottom, so any IMediaRecord is resolved by its MediaType
        /// first; a Notebook that is not native, a null record or any other type falls to Unknown.
        /// </summary>
        public static CaseFolder GetCaseFolder(this IRecordWithFile file) => file switch
        {
            IMediaRecord mediaRecord => mediaRecord.MediaType.ToCaseFolder(),
            Transcript => CaseFolder.Transcripts,
            Notebook notebook when notebook.IsNative => CaseFolder.Native,
            _ => CaseFolder.Unknown
        };

        /// <summary>
        /// Related media types share a folder: AudiovisualSegment goes to Audiovisuals,
        /// DepositionSegment to SynchedVideos, and ModelTreatment to Treatments rather than Models;
        /// any unlisted type yields Unknown.
        /// </summary>
        public static CaseFolder ToCaseFolder(this MediaType mediaType) => mediaType switch
        {
            MediaType.Document or
            MediaType.DocumentOcr or
            MediaType.Page => CaseFolder.Documents,
            MediaType.Audiovisual or
            MediaType.AudiovisualPartial or
            MediaType.AudiovisualSegment => CaseFolder.Audiovisuals,
            MediaType.SynchedVideo or
            MediaType.SynchedVideoPartial or
            MediaType.DepositionSegment => CaseFolder.SynchedVideos,
            MediaType.Treatment or
            MediaType.Clip or
            MediaType.Designation or
            MediaType.ModelTreatment => CaseFolder.Treatments,
            MediaType.Model or
            MediaType.ModelScene or
            MediaType.ModelDerivative => CaseFolder.Models,
            _ => CaseFolder.Unknown
        };

        /// <summary>
        /// Unknown, or any folder without a listed constant, throws ArgumentOutOfRangeException, so
        /// callers should filter out Unknown before asking for a path.
        /// </summary>
        public static string GetDefaultRelativeFolderPath(this CaseFolder folder) => folder switch
        {
            CaseFolder.Audiovisuals => Constants.DefaultAudiovisualsFolder,
            CaseFolder.Exports => Constants.DefaultExportsFolder,
            CaseFolder.Documents => Constants.DefaultDocumentsFolder,
            CaseFolder.Native => Constants.DefaultNativeFolder,
            CaseFolder.Reports => Constants.DefaultReportsFolder,
            CaseFolder.SynchedVideos => Constants.DefaultSynchedVideosFolder,
            CaseFolder.Transcripts => Constants.DefaultTranscriptsFolder,
            CaseFolder.Treatments => Constants.DefaultTreatmentsFolder,
            CaseFolder.Models => Constants.DefaultModelsFolder,
            _ => throw new ArgumentOutOfRangeException(nameof(folder))
        };
    }
}
