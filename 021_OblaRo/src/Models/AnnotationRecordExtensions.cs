using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Models {
    /// <summary>
    /// Extension helpers for clips and treatments that can share one split screen. The shared links
    /// are stored in the record's attributes as lists of keys, and the loaded records are held in
    /// SharedAnnotations.
    /// </summary>
    public static class AnnotationRecordExtensions {

        public const string SplitScreenIdSeparator = " / ";

        /// <summary>
        /// A plain Clip needs no treatment file. It needs one only once it shares annotations with
        /// other records in a split screen.
        /// </summary>
        public static bool IsTreatmentFileRequired(this IAnnotationRecord treatment)
            => treatment is Treatment || treatment is ModelTreatment || treatment is Clip c && c.HasSharedAnnotations();

        /// <summary>
        /// Only Clip, Treatment, ModelTreatment and Designation are handled. Any other IAnnotationRecord throws
        /// ArgumentException.
        /// </summary>
        public static IAnnotationAttributes GetAttributes(this IAnnotationRecord r) => r switch {
            Clip       c => c.GetAttributes(),
            Treatment  t => t.GetAttributes(),
            ModelTreatment m => m.GetAttributes(),
            Designation d => d.GetAttributes(),
            _ => throw new ArgumentException(nameof(r))
        };

        public static IAnnotateableAttributes GetAttributes(this IAnnotateableRecord r) => r switch {
            Page             p => p.GetAttributes(),
            AudiovisualSegment a => a.GetAttributes(),
            ModelScene m => m.GetAttributes(),
            _ => throw new ArgumentException(nameof(r))
        };

        /// <summary>Determines whether the specified track or model treatment has any shared annotations.</summary>
        public static bool HasSharedAnnotations(this IAnnotationRecord r) => r.GetSharedL3Ids().Length != 0;

        /// <summary>Determines whether the specified track or model treatment has any shared treatments.</summary>
        public static bool HasSharedTreatments(this IAnnotationRecord r) => r.GetSharedL3Ids<Treatment>().Length != 0;

        /// <summary>Determines whether the specified track treatment has any shared clips.</summary>
        public static bool HasSharedClips(this IAnnotationRecord r) => r.GetSharedL3Ids<Clip>().Length != 0;

        /// <summary>
        /// Returns a collection containing all the track or model treatments making up the split-screen,
        /// including this one.
        /// </summary>
        /// <param name="r">The record to examine.</param>
        /// <returns>An ordered list beginning with this split screen.</returns>
        public static IReadOnlyList<IAnnotationRecord> GetSplitScreenRecords(this IAnnotationRecord r) {

            // Seeding the list with r keeps r first and makes the result non-empty, even when
            // SharedAnnotations is empty.
            List<IAnnotationRecord> splitScreen = [r];

            // The first shared entry is skipped, and r is filtered out as well, so r never appears
            // twice. OrderBy is stable, so treatments keep their stored order and clips follow
            // them.
            splitScreen.AddRange(r.SharedAnnotations.ReadOnly
                .Skip(1)
                .Where( s => s != null && s != r )
                .OrderBy( s => s is Clip ? 1 : 0 ) // Clips last
            );

            return splitScreen;
        }

        /// <summary>
        /// Composes a list of the barcodes of all clips and treatments making up the specified split screen.
        /// </summary>
        /// <param name="r">The record to examine.</param>
        /// <param name="maxBarcodeSegments">The maximum number of barcode segments to return.</param>
        /// <returns>The list of barcodes in the order returned by <see cref="GetSplitScreenRecords"/>.</returns>
        public static string GetSplitScreenIds(this IAnnotationRecord r, int maxBarcodeSegments = 4) {

            // The first entry (r) is always added, even when its barcode is empty. Empty barcodes
            // of the other members are dropped. Example: barcodes "A", null, "B" give "A / B".
            List<string> barcodes = [];

            foreach( IAnnotationRecord s in r.GetSplitScreenRecords() ) {

                string barcode = ((IMediaRecord)s).Barcode;

                if( string.IsNullOrEmpty(barcode) && barcodes.Count > 0 )
                    continue;

                if( maxBarcodeSegments < 4 && !string.IsNullOrEmpty(barcode) )
                    barcode = BarcodeHelper.ReduceBarcode(barcode, maxBarcodeSegments);

                barcodes.Add(barcode ?? string.Empty);
            }

            // If r has no barcode, the result is empty even when other members have barcodes.
            // Example: "", "B" gives "".
            if( !string.IsNullOrEmpty(barcodes[0]) )
                return string.Join(SplitScreenIdSeparator, barcodes);

            return barcodes[0];
        }

        public static string GetDefaultLabel(this IAnnotationRecord r, IMediaLabelSettings? labelSettings = null) {

            labelSettings ??= new MediaTreeSettings();

            // A single shared entry means no split screen, so the record's own label is used.
            if( r.SharedAnnotations.ReadOnly.Count == 1 )
                return r.GetLabel(labelSettings.L3LabelFields);

            List<string> components = [];

            string splitScreenIds = r.GetSplitScreenIds(maxBarcodeSegments: 4);

            if( labelSettings.L3LabelFields.HasFlag(MediaLabelField.Barcode) )
                components.Add(splitScreenIds);
            
            if( labelSettings.L3LabelFields.HasFlag(MediaLabelField.Name) && !string.IsNullOrEmpty(r.Name) )
                components.Add(r.Name);

            // Used when the Barcode flag is off and the name is empty or its flag is off, so the
            // label is not built from nothing.
            if( components.Count == 0 ) // Failsafe
                components.Add(splitScreenIds);

            // Example: "A / B - Interview".
            return string.Join(" - ", components);
        }

        /// <summary>
        /// Folder = L1 id, then the L2 AutoId zero-padded to the digit count of the grandparent's
        /// ChildCount. Example: ChildCount 120, L1Id 5, AutoId 7 gives "5/007". Returns empty when
        /// there is no grandparent or either id is not positive.
        /// </summary>
        public static string GetDefaultRelativeFolderPath(this IAnnotationRecord r) {

            // Equal to L3CasePaths.GetRelativeFolderPath(L3Media media), but without opening a CaseContext
            int pad = r.Parent?.Parent?.ChildCount.ToString().Length ?? 0;
            int l1pk = r.Parent?.L1Id ?? 0;
            int l2pk = r.Parent?.AutoId ?? 0;

            if( pad == 0 || l1pk <= 0 || l2pk <= 0 )
                return string.Empty;

            string relativeL1Path = l1pk.ToString();
            // With pad 3, the interpolation yields the format "{0:D3}".
            string relativeL2Path = string.Format($"{{0:D{pad}}}", l2pk);

            return System.IO.Path.Combine(relativeL1Path, relativeL2Path);
        }

        // Based on L3CasePaths.GetMediaFilePaths(L3Media media) and its static helper methods.
        /// <summary>
        /// Determines what the filename for an L3 analytical track or model treatment would be if it were to be serialized.
        /// </summary>
        public static bool TryGetDefaultFilename(this IAnnotationRecord r, out string defaultFilename) {

            defaultFilename = string.Empty;

            // Phantom records, or records with a broken ancestor chain, have no default file name.
            if( r.Parent == null || r.IsPhantom || !HasRequiredAncestors(r) ) {
                return false;
            }

            string dbps = r.DatabaseId.ToString("_");

            // Keys whose first or last "_"-separated part is 0 are rejected.
            if( dbps == null || dbps.StartsWith("0_") || dbps.EndsWith("_0") ) {
                return false;
            }

            defaultFilename = "Z_" + dbps + ".xml"; // We assume that l3m.MediaType == TRACK

            return true;
        }

        /// <summary>
        /// Walks up the parents. At the first record with no parent, the chain is valid only if
        /// that record does not require one. A non-child record passes.
        /// </summary>
        private static bool HasRequiredAncestors(IRecord? record) {
            for( IChildRecord? c = record as IChildRecord; c is not null; c = c.Parent as IChildRecord ) {
                if( c.Parent == null ) {
                    return !c.IsParentRequired;
                }
            }
            return true;
        }

        /// <summary>
        /// Rewrites the stored shared keys from the loaded SharedAnnotations.
        /// </summary>
        public static void UpdateSharedAnnotationAttributes(this IAnnotationRecord r) {

            var treatments = r.SharedAnnotations.OfType<Treatment>().ToReadOnly();
            var clips      = r.SharedAnnotations.OfType<Clip>().ToReadOnly();
            var attributes = r.GetAttributes();

            // When r is the only member of its split screen, the links are cleared to null. When
            // SharedAnnotations is empty, the lists below become empty arrays instead.
            if( (r is Treatment && treatments.Count == 1 && r.IsEquivalent(treatments[0]) && clips.Count == 0)
             || (r is Clip      && clips.Count == 1      && r.IsEquivalent(clips[0])      && treatments.Count == 0) ) {

                if( attributes != null ) {
                    attributes.SharedTreatments = null;
                    attributes.SharedClips = null;
                }

                return;
            }

            // r's own key is excluded, so the stored lists name only the other members.
            List<DatabaseId> tids = new();

            foreach( Treatment s in treatments ) {
                var t = s.DatabaseId;
                if( t != r.DatabaseId )
                    tids.Add(t);
            }

            List<DatabaseId> cids = new();

            foreach( Clip s in clips ) {
                var c = s.DatabaseId;
                if( c != r.DatabaseId )
                    cids.Add(c);
            }

            attributes.SharedTreatments = tids.ToArray();
            attributes.SharedClips      = cids.ToArray();
        }

        /// <summary>
        /// Returns an array of media identifiers of all track treatments and clips in the same split-screen
        /// as the specified record.
        /// </summary>
        public static MediaId[] GetSharedMediaIds(this IAnnotationRecord r)
            => r.GetSharedMediaIds<IAnnotationRecord>();

        /// <summary>
        /// Returns an array of media identifiers of all track treatments and clips in the same split-screen
        /// as the specified record.
        /// </summary>
        public static MediaId[] GetSharedMediaIds<TAnn>(this IAnnotationRecord r)
            where TAnn: IAnnotationRecord
            => r.SharedAnnotations.ReadOnly.Skip(1).OfType<TAnn>()
            .Select(t => t.MediaId).ToArray();

        /// <summary>
        /// Returns an array of database identifiers of all track treatments and clips, except this record,
        /// in the same split-screen as the specified record.
        /// </summary>
        public static DatabaseId[] GetSharedDatabaseIds(this IAnnotationRecord r)
            => r.GetSharedDatabaseIds<IAnnotationRecord>();

        /// <summary>
        /// Returns an array of database identifiers of all track treatments and clips, except this record,
        /// in the same split-screen as the specified record.
        /// </summary>
        public static DatabaseId[] GetSharedDatabaseIds<TAnn>(this IAnnotationRecord r)
            where TAnn: IAnnotationRecord
            => r.SharedAnnotations.ReadOnly.Skip(1).OfType<TAnn>()
            .Select(t => t.DatabaseId).ToArray();

        /// <summary>
        /// Returns an array of L3 primary key identifiers of all track treatments and clips, except this record,
        /// in the same split-screen as the specified record.
        /// </summary>
        /// <param name="prependThisL3Id"><see langword="true"/> to prepend <see cref="ICaseRecord.AutoId"/>, otherwise
        /// <see langword="false"/> (the default).</param>
        public static int[] GetSharedL3Ids(this IAnnotationRecord r, bool prependThisL3Id = false)
            => r.GetSharedL3Ids<IAnnotationRecord>(prependThisL3Id);

        /// <summary>
        /// Returns an array of L3 primary key identifiers of all track treatments and clips, except this record,
        /// in the same split-screen as the specified record.
        /// </summary>
        /// <param name="prependThisL3Id"><see langword="true"/> to prepend <see cref="ICaseRecord.AutoId"/>, otherwise
        /// <see langword="false"/> (the default).</param>
        public static int[] GetSharedL3Ids<TAnn>(this IAnnotationRecord r, bool prependThisL3Id = false)
            where TAnn: class, IAnnotationRecord {

            // Reads the stored keys rather than SharedAnnotations, so it works before the shared
            // records are loaded. Null lists count as empty. Treatment keys come before clip keys,
            // and TAnn filters both lists by kind.
            var attr = r.GetAttributes();

            IEnumerable<int> treatmentIds = attr.SharedTreatments?
                .Where(t => t.Is<TAnn>())
                .Select(s => s.PrimaryKey)
                ?? Array.Empty<int>();
            IEnumerable<int> clipIds      = attr.SharedClips?
                .Where(t => t.Is<TAnn>())
                .Select(s => s.PrimaryKey)
                ?? Array.Empty<int>();
            var ids = treatmentIds.Concat(clipIds);

            // r.AutoId goes first, ahead of the shared keys.
            if( prependThisL3Id )
                ids = ids.Prepend(r.AutoId);

            return ids.ToArray();
        }

        // This method needs to perform its own XFS cosing fallback search for the actual file because
        // ExtractionProcess/CaseProductionWorker/Analytics use a direct call to FileManager.GetAbsoluteFilePath
        // (instead of the equivalent case paths method) to determine the folder to receive output. So we
        // need to ensure that the actual structure matches what CaseExportPaths would be able to find.
        /// <summary>
        /// If the physical location on disk as <see cref="Record.Filename"/> matches in an existing L3 track
        /// or treatment; otherwise a search through the XFS folders is performed (starting at the current
        /// <see cref="CaseFolder.Treatments"/> path).
        /// </summary>
        /// <param name="r">The track treatment record for which to search.</param>
        /// <param name="absolutePath">The path if <paramref name="r"/> has a media file.</param>
        /// <param name="dataContext">The required extraction data context.</param>
        /// <returns><see langword="true"/> if the file exists; otherwise <see langword="false"/>.</returns>
        public static bool TryFindExistingMediaPath(this IAnnotationRecord r, out string absolutePath, IDataContext dataContext) {

            // r must implement IRecordWithFile, otherwise this cast throws InvalidCastException.
            absolutePath = ((IRecordWithFile)r).GetAbsoluteFilePath();

            if( dataContext.FileManager.IsFile(absolutePath) ) {
                return true;
            }

            absolutePath = string.Empty;

            string filename = r.Filename;

            if( string.IsNullOrWhiteSpace(filename) ) {
                return false;
            }

            // Without a hold on the case there is no treatments folder to search. The using block
            // releases the hold on every exit.
            if( !dataContext.Case.TryHold(out var @case) ) {
                return false;
            }

            using( @case ) {

                string treatmentsPath = @case.CasePaths.GetAbsoluteFolderPath(CaseFolder.Treatments);
                int l1Id = r.Parent?.L1Id ?? 0;
                int l2Id = r.Parent?.AutoId ?? 0;

                // Both the L1 id and the L2 id are needed to build the folder path.
                if( l1Id <= 0 || l2Id <= 0 ) {
                    return false;
                }

                treatmentsPath = System.IO.Path.Combine(treatmentsPath, l1Id.ToString());

                string relPath = l2Id.ToString();

                // the folder name format changes depending on the number of L3 media in the L2 collection (10, 100, ...)
                for( int i = 0, limit = 6; ; i++, relPath = "0" + relPath ) {

                    // Six candidates are tried: for L2 id 7, "7", "07", "007" and so on up to
                    // "000007". The search stops at the first existing file.
                    if( i == limit ) {
                        return false;
                    }

                    string candidatePath = System.IO.Path.Combine(treatmentsPath, relPath, filename);

                    if( dataContext.FileManager.IsFile(candidatePath) ) {
                        absolutePath = candidatePath;
                        break;
                    }
                }
            }

            // Reached only through the break, so absolutePath is set.
            return true;
        }

        /// <summary>
        /// Returns a count of unlisted (not yet fetch) shared treatments (if
        /// <see cref="IAnnotationAttributes.SharedTreatments"/> and/or <see cref="IAnnotationAttributes.SharedClips"/>
        /// which store their L3 primary keys).
        /// </summary>
        public static int GetSharedAnnotationCount(this IAnnotationRecord r, bool includeThis = false) {

            // Reads Attributes directly, so no attributes instance is created. A record without
            // attributes counts 0, or 1 with includeThis.
            int count = 0;
            var attribs = r.Attributes;

            if( attribs != null ) {
                count = (attribs.SharedTreatments?.Length ?? 0)
                      + (attribs.SharedClips?.Length ?? 0);
            }

            if( includeThis ) {
                count++;
            }

            return count;
        }
    }
}
