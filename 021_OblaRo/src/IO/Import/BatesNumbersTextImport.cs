/*
 * Imports a delimited text file whose lines pair a media ID with a starting Bates number,
 * gathering assignments line by line and committing them together in OnComplete. ImportLine looks
 * up media by the cleaned first token. L1 media hand their loaded L2 children to the Bates service
 * for consecutive numbering from the start value, and L2 media take the start value directly.
 * OnComplete can append follow-on assignments, can ask the user to confirm when conflicts exist,
 * and then assigns the whole batch. The pending list is the state shared by both methods, and
 * OnComplete always clears it, even when it throws.
 */
using OblaRo.Collections;
using OblaRo.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.IO.Import
{
    public class BatesNumbersTextImport : TextImport<DelimitedTextLine>
    {
        /// <summary>
        /// Grows with each imported line and is emptied only in OnComplete's finally block, so a
        /// failed or cancelled batch does not carry over into a later one.
        /// </summary>
        private List<Services.BatesNumberAssignment> BatesNumberAssignments { get; } = new List<Services.BatesNumberAssignment>();


        public BatesNumbersTextImport(string path, IImportContext importContext)
            : base(path, importContext)
        {

        }


        protected override async Task OnComplete(Threading.IExecutionStatus status)
        {
            try
            {
                IReadOnlyArray<Services.BatesNumberAssignment> bates = BatesNumberAssignments.ToReadOnly();

                // A file whose lines were all skipped makes no service calls, and the finally
                // block still clears the list.
                if (bates.Count == 0)
                {
                    return;
                }

                if (ImportContext.Settings.AssignBatesNumbersToEnd)
                {
                    IReadOnlyArray<Services.BatesNumberAssignment> trailers = await ImportContext.BatesService.GetSubsequentAssignments(bates, false, true,
                        ImportContext.Settings.SkipExistingBatesNumbers, status);
                    // The trailing assignments are appended before the conflict check, so they are
                    // checked and assigned in the same batch as the file's own assignments.
                    bates = bates.Concat(trailers).ToReadOnly();
                }

                if (ImportContext.Settings.WarnOnDuplicateBatesNumbers)
                {
                    IReadOnlyArray<Services.BatesNumberAssignment> conflicts = await ImportContext.BatesService.GetConflictingAssignments(bates, Threading.ExecutionStatus.None);
                    if (conflicts.Any())
                    {
                        IReadOnlyArray<string> batesNumbers = conflicts.SelectToReadOnly(d => d.BatesNumber);

                        IMessageBoxViewModel dlg = ImportContext.NavigationService.CreateMessageDialog(null);
                        ImportContext.BatesService.PrepareConflictDialog(dlg, batesNumbers);

                        // Any answer other than Yes throws, so Assign never runs and nothing from
                        // this file is written.
                        if (await dlg.ShowDialog() != DialogResult.Yes)
                        {
                            throw new OperationCanceledException("The import operation was cancelled.");
                        }
                    }
                }

                await ImportContext.BatesService.Assign(bates, status);
            }
            finally
            {
                BatesNumberAssignments.Clear();
            }
        }

        protected override async Task ImportLine(DelimitedTextLine line, Threading.IExecutionStatus status)
        {
            // Blank lines, blank barcodes and missing start values are skipped silently, but an
            // unknown media ID stops the import with an exception.
            if (line.IsEmpty) { return; }

            string barcode = BarcodeHelper.CleanBarcode(line.Tokens.FirstOrDefault(), true, false);
            if (string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }

            // Skip(1).Take(1) yields the second token, or null when the line has fewer than two
            // tokens, and null becomes an empty string.
            string start = line.Tokens.Skip(1).Take(1).FirstOrDefault() ?? "";
            if (string.IsNullOrWhiteSpace(start))
            {
                return;
            }

            IReadOnlyArray<Models.IMediaRecord> records = (await ImportContext.Repository.Read(
                r => r.FindByMediaId(barcode, null, status.CancellationToken))).ToReadOnlyWhereOfType<Models.IMediaRecord>();

            if (records.Count == 0)
            {
                throw new Exception("No media found with ID = '" + barcode + "'");
            }

            bool skipExisting = Settings.SkipExistingBatesNumbers;

            foreach (Models.IMediaRecord rec in records)
            {
                if (rec is Models.IL1Media l1)
                {
                    // The children must be loaded before they are read, or the L2 list could be
                    // empty and no assignments would be made.
                    await l1.LoadChildren(ImportContext.Repository);

                    IReadOnlyArray<Models.IL2Media> l2s = l1.Children.ReadOnly.ToReadOnly<Models.IL2Media>();
                    foreach (Services.BatesNumberAssignment assignment in ImportContext.BatesService.GetConsecutiveAssignments(l2s, start, skipExisting))
                    {
                        BatesNumberAssignments.Add(assignment);
                    }
                }
                else if (rec is Models.IL2Media l2)
                {
                    bool hasBates = !string.IsNullOrWhiteSpace(l2.BatesNumber);
                    bool batesMatches = string.Equals(l2.BatesNumber, start, StringComparison.OrdinalIgnoreCase);

                    // match up if we do not skip existing Bates numbers, or if this record has a Bates number that matches the one on the text file,
                    // or if there is no Bates number on this record yet.
                    if (!skipExisting || batesMatches || !hasBates)
                    {
                        var assignment = new Services.BatesNumberAssignment(l2, start);
                        BatesNumberAssignments.Add(assignment);
                    }
                }
                else { continue; }

            }
        }
    }
}
