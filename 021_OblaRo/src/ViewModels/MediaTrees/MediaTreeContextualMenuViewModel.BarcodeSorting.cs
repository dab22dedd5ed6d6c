/*
 * Reorders the children of each selected parent record and saves the new order. Media children are
 * sorted by barcode id. Notebook children with a required attachment come first, ordered by
 * attachment barcode, followed by the rest ordered by name ignoring case. For each parent, the
 * children are replaced, renumbered and updated through one read-write repository context, which
 * is committed once after all parents.
 */
using Autofac;
using CommunityToolkit.Mvvm.Input;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using System.Collections.Immutable;

namespace OblaRo.ViewModels.MediaTrees
{
    public partial class MediaTreeContextualMenuViewModel : ContextualMenuViewModel, IMediaTreeContextualMenuViewModel
    {
        private async Task SortAllBarcodesAsync()
        {
            // Children are loaded with the records because every branch below sorts them.
            var selectedRecords = await GetSelectedRecords<IParentRecord>(loadChildren: true);
            // The case is held only when records exist, so the finally block disposes only a hold
            // that was taken.
            if (selectedRecords.Count == 0 || !OblaRoContext.Case.TryHold(out var caseContext))
                return;

            try
            {
                // Change notifications on each record stay suspended while its children are
                // replaced.
                using (selectedRecords.BeginNotifySuspensionScopeOnEach(true))
                {
                    // The first record's type picks the branch for the whole selection.
                    if (selectedRecords[0] is IMediaRecord)
                    {
                        using var repositoryContext = await caseContext.Repository
                            .OpenReadWrite();

                        foreach (var parentRecord in selectedRecords)
                        {
                            var sortedChildren = parentRecord.Children
                                .ToReadOnly<IChildMediaRecord>()
                                .OrderBy(static c => c.BarcodeId)
                                .ThenBy(static s => s.DisplayOrder)
                                .ToReadOnly();

                            parentRecord.Children.SetItems(sortedChildren);

                            // Renumbers display order to match the new positions.
                            parentRecord.Children.ReassignDisplayOrder().ToReadOnly<IChildMediaRecord>();

                            await repositoryContext.Update(sortedChildren);
                        }

                        await repositoryContext.CommitChanges();
                    }
                    else
                    {
                        using var repositoryContext = await caseContext.Repository
                            .OpenReadWrite();

                        foreach (var parentRecord in selectedRecords)
                        {
                            var allNotebooks = parentRecord.Children.ToReadOnly<Notebook>();

                            var namedNotebooks = allNotebooks
                                .Where(static c => !c.IsAttachmentRequired)
                                .OrderBy(static c => c.Name, StringComparer.OrdinalIgnoreCase)
                                .ThenBy(static s => s.DisplayOrder)
                                .ToReadOnly();

                            // Attachment-required notebooks are placed before the named ones.
                            var sortedChildren = ReadOnlyArray.Create<Notebook>(
                                allNotebooks
                                    .Where(static c => c.IsAttachmentRequired)
                                    .OrderBy(static c => c.Attachment?.Barcode, BarcodeComparer.Default)
                                    .ThenBy(static s => s.DisplayOrder)
                                    .ToReadOnly(),
                                namedNotebooks);

                            parentRecord.Children.SetItems(sortedChildren);

                            parentRecord.Children.ReassignDisplayOrder().ToReadOnly<Notebook>();

                            await repositoryContext.Update(sortedChildren);
                        }

                        await repositoryContext.CommitChanges();
                    }
                }
            }
            finally
            {
                // Releases the case hold even when an update or commit throws.
                caseContext.Dispose();
            }
        }
    }
}
