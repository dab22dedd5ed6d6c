/*
 * Computes, checks, writes and clears Bates numbers on L2 media records within the currently held
 * case. GetConsecutiveAssignments and GetSubsequentAssignments build BatesNumberAssignment values
 * in memory. GetConflictingAssignments compares those values with each other and with stored
 * numbers. Assign and Clear set the record property and write the changed records in one
 * repository update. Every step to the next number goes through Increment, which bumps only the
 * last run of digits. Methods that touch the repository first hold the case context and dispose it
 * in a finally block, returning empty or doing nothing when no case can be held.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Services;

/// <summary>
/// Registered as a singleton; every method keeps its working state in locals, so calls share
/// nothing beyond the injected contexts.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IBatesNumberingService))]
public class BatesNumberingService(IDataContext dataContext, Lazy<IOblaRoContext> oblaRoContext) : ServiceBase(oblaRoContext), IBatesNumberingService
{
    public async Task<IReadOnlyArray<BatesNumberAssignment>> GetConflictingAssignments(IReadOnlyArray<BatesNumberAssignment> assignments, IExecutionStatus status)
    {
        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return ReadOnlyArray<BatesNumberAssignment>.Empty;

        try
        {
            List<string> dupeBates = [];

            #region In-Memory

            // Keyed by record AutoId, so two assignments for the same record make ToDictionary
            // throw ArgumentException rather than report a conflict.
            Dictionary<int, string> newBatesByL2Id = assignments.ToDictionary(a => a.Record.AutoId, a => a.BatesNumber);

            // Grouping uses the default case-sensitive comparison, while the later lookup ignores
            // case; proposed numbers A1, A2, A1 yield [A1].
            List<string> matchingBates = newBatesByL2Id.Values
                                                       .ToList()
                                                       .GroupBy(x => x)
                                                       .Where(g => g.Count() > 1)
                                                       .Select(y => y.Key)
                                                       .ToList();

            if (matchingBates.Count > 0)
                dupeBates.AddRange(matchingBates);

            #endregion

            #region Existing

            // The proposed numbers go to the repository, and the result maps record ids to stored
            // Bates numbers.
            Dictionary<int, string> dbBatesByL2Id = await caseContext.Repository
                .Read(r => r.SelectBatesNumbersByPrimaryKey(newBatesByL2Id.Values.ToReadOnly(), status.CancellationToken));

            foreach (KeyValuePair<int, string> p in dbBatesByL2Id)
            {
                // A stored entry for a record in this batch is skipped because that record is
                // being renumbered anyway; any other entry counts as a conflict.
                if (!newBatesByL2Id.Keys.Contains(p.Key))
                    dupeBates.Add(p.Value);
            }

            #endregion

            List<BatesNumberAssignment> conflicts = [];

            foreach (string bates in dupeBates)
            {
                // Every assignment carrying a conflicting number is returned, including the ones
                // that caused the conflict, matched ignoring case.
                IEnumerable<BatesNumberAssignment> dupes =
                    assignments.Where(a => string.Equals(a.BatesNumber, bates, StringComparison.OrdinalIgnoreCase));

                conflicts.AddRange(dupes);
            }

            return conflicts.AsReadOnlyArray();
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Deduplicates the records, then numbers them in the given order from the starting value. With
    /// skipExisting, records that already have a non-blank number are left out and use up no
    /// number. For example, starting at A001 with records (none, X, none), the first and third
    /// records get A001 and A002.
    /// </summary>
    public IReadOnlyArray<BatesNumberAssignment> GetConsecutiveAssignments(IReadOnlyArray<IL2Media> records, string startingBatesNumber, bool skipExisting)
    {
        records = records.DistinctByEquivalence();

        var assignments = new List<BatesNumberAssignment>();
        string bates = startingBatesNumber;

        foreach (IL2Media record in records)
        {
            if (!skipExisting || string.IsNullOrWhiteSpace(record.BatesNumber))
            {
                assignments.Add(new BatesNumberAssignment(record, bates));
                bates = Increment(bates);
            }
        }

        return assignments.AsReadOnlyArray();
    }

    /// <summary>
    /// Extends the starting assignments onward in display order within each L1 parent, continuing
    /// from the last starting or added number. The result holds only the newly added assignments.
    /// With neither flag set, the starting assignments come back unchanged.
    /// </summary>
    public async Task<IReadOnlyArray<BatesNumberAssignment>> GetSubsequentAssignments(
        IReadOnlyArray<BatesNumberAssignment> startingAssignments, bool assignToEndOfL1s, bool assignToEndOfAll,
        bool skipExisting, IExecutionStatus status)
    {
        if (!assignToEndOfL1s && !assignToEndOfAll)
            return startingAssignments;

        if (!OblaRoContext.Case.TryHold(out var caseContext))
            return ReadOnlyArray<BatesNumberAssignment>.Empty;

        try
        {
            string? currentBates = null;
            // Parents are visited in barcode order and children in display order, and numbering
            // follows these two orders.
            IComparer<IRecord> idComparer = RecordComparison.GetComparer(MediaSortField.Barcode);
            IComparer<IRecord> orderComparer = RecordComparison.GetComparer(MediaSortField.DisplayOrder);
            IReadOnlyArray<IL1Media> l1s = ReadOnlyArray<IL1Media>.Empty;
            var subsequent = new List<BatesNumberAssignment>();

            if (assignToEndOfAll)
            {
                using IRepositoryReadContext repo = await caseContext.Repository.OpenRead();

                // Only audio and video L1s are loaded, with their children, so numbering can run
                // past the parents of the starting assignments.
                var l1Filter = new MediaTypeInFilter(MediaType.Audio, MediaType.Video);
                IReadOnlyArray<IL1Media> all = await repo.Select<IL1Media>(new RecordRange(l1Filter));
                l1s = all.OrderBy(r => r, idComparer).ToReadOnly();

                await repo.LoadChildren(l1s, status.CancellationToken);
            }
            else
            {
                // Without assignToEndOfAll, only the parents of the starting records are visited.
                l1s = startingAssignments
                    .Select(r => r.Record.Parent)
                    .Distinct()
                    .WhereNotNull()
                    .OrderBy(l1 => l1, idComparer)
                    .ToReadOnly();
            }

            for (var i = 0; i < l1s.Count; i++)
            {
                IL1Media l1 = l1s[i];
                IReadOnlyArray<IL2Media> l2s = ReadOnlyArray<IL2Media>.Empty;

                status.Message = $"Preparing Bates numbers for '{l1.Id}' ({i + 1:N0} of {l1s.Count:N0})...";
                status.ThrowIfCancellationRequested();

                IReadOnlyArray<BatesNumberAssignment> existing = startingAssignments
                    .Where(r => l1.IsEquivalent(r.Record.Parent))
                    .OrderBy(r => r.Record, orderComparer)
                    .Distinct()
                    .ToReadOnly();

                // All children are walked when numbering should reach the end of this parent;
                // otherwise only the starting records are visited, which adds nothing. Under
                // assignToEndOfAll, once currentBates is set, every later parent is walked in full
                // even with no starting record of its own.
                if (assignToEndOfAll && (currentBates != null || existing.Any()) || assignToEndOfL1s && existing.Any())
                    l2s = l1.Children
                        .Cast<IL2Media>()
                        .OrderBy(r => r, orderComparer)
                        .ToReadOnly();
                else
                    l2s = existing.Select(p => p.Record)
                        .OrderBy(r => r, orderComparer)
                        .ToReadOnly();

                // Reset for each parent, so under assignToEndOfL1s alone the children ordered
                // before the first starting record stay unnumbered.
                var foundMatch = false;

                for (var j = 0; j < l2s.Count; j++)
                {
                    IL2Media l2 = l2s[j];

                    // When nothing matches, FirstOrDefault yields a default struct whose IsEmpty
                    // is true.
                    BatesNumberAssignment match = startingAssignments.FirstOrDefault(s => s.Record.IsEquivalent(l2));
                    BatesNumberAssignment previouslyAdded = subsequent.FirstOrDefault(s => s.Record.IsEquivalent(l2));

                    // A record that already has a chosen number is never renumbered; it only sets
                    // where numbering continues.
                    if (!match.IsEmpty || !previouslyAdded.IsEmpty)
                    {
                        foundMatch = true;

                        if (!match.IsEmpty)
                            currentBates = Increment(match.BatesNumber);
                        else if (!previouslyAdded.IsEmpty)
                            currentBates = Increment(previouslyAdded.BatesNumber);
                    }
                    else if (string.IsNullOrWhiteSpace(l2.BatesNumber) || !skipExisting)
                    {
                        // Children met before any number exists have nothing to continue from and
                        // are skipped. Example under assignToEndOfL1s: children c1, c2, c3 with c2
                        // starting at B005 give c3 = B006 and leave c1 alone.
                        if (currentBates != null)
                        {
                            if (assignToEndOfAll || (assignToEndOfL1s && foundMatch))
                            {
                                foundMatch = true;
                                var assignment = new BatesNumberAssignment(l2, currentBates);

                                currentBates = Increment(currentBates);

                                subsequent.Add(assignment);
                            }
                        }
                    }
                }

                status.SetPercentComplete(i + 1, l1s.Count);
            }

            return subsequent.AsReadOnlyArray();
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Sets each non-empty assignment's number on its record in memory, then writes all changed
    /// records in a single update. Cancellation during the loop therefore leaves the repository
    /// unwritten, though the in-memory records may already be changed.
    /// </summary>
    public async Task Assign(IReadOnlyArray<BatesNumberAssignment> assignments, IExecutionStatus status)
    {
        if (!OblaRoContext.Case.TryHold(out ICaseContext? caseContext))
            return;

        try
        {
            // Each assignment adds an equal share of progress. With no assignments this is
            // infinity, but the loop never runs and progress is then set to 1 anyway.
            float increment = 1.0f / assignments.Count;
            List<IL2Media> l2s = [];

            foreach (BatesNumberAssignment assignment in assignments)
            {
                status.ThrowIfCancellationRequested();

                if (!assignment.IsEmpty)
                {
                    assignment.Record.BatesNumber = assignment.BatesNumber;
                    l2s.Add(assignment.Record);
                }

                status.PercentComplete += increment;
            }

            status.PercentComplete = 1.0f;
            status.Message = "Saving changes...";

            await caseContext.Repository.Write(w => w.Update(l2s.AsReadOnlyArray()));
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Only records with a non-empty number are nulled and written; a whitespace-only number counts
    /// as non-empty here.
    /// </summary>
    public async Task Clear(IReadOnlyArray<IL2Media> records, IExecutionStatus status)
    {
        if (!OblaRoContext.Case.TryHold(out ICaseContext? caseContext))
            return;

        try
        {
            List<IL2Media> l2s = [];

            foreach (IL2Media record in records)
            {
                if (!string.IsNullOrEmpty(record.BatesNumber))
                {
                    record.BatesNumber = null;
                    l2s.Add(record);
                }
            }

            await caseContext.Repository.Write(w => w.Update(l2s.AsReadOnlyArray()));
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    /// <summary>
    /// Increments the last run of digits while keeping every other character and the digit count.
    /// Scanning from the end, suffix collects the non-digits after that run, prefix collects the
    /// run itself and digits collects everything before it. So V2-0010 splits into V2-, 0010 and an
    /// empty suffix, and becomes V2-0011.
    /// </summary>
    public string Increment(string batesNumber)
    {
        string prefix = string.Empty, digits = string.Empty, suffix = string.Empty;
        bool reading = false;

        char[] chars = batesNumber.ToCharArray();
        int numCount = 0;

        for (int i = chars.Length - 1; i >= 0; i--)
        {
            // Digits are taken only while the run is unbroken; once reading turns false after the
            // run, earlier digits fall into the part before it.
            if (Char.IsDigit(chars[i]) && ((numCount == 0 && !reading) || (numCount > 0 && reading)))
            {
                numCount++;
                char c = chars[i];
                prefix = c + prefix;
                reading = true;
            }
            else
            {
                // if digits were found and the characters are no longer digits, then the
                // suffix and prefix are separated and we can stop looking for prefix characters
                if (numCount > 0)
                {
                    reading = false;
                    char c = chars[i];
                    digits = c + digits;
                }
                else
                {
                    char c = chars[i];
                    suffix = c + suffix;
                }
            }
        }

        // An empty input lands in the no-digit branch and returns 2; a null input throws on
        // ToCharArray.
        if (numCount > 0)
        {
            // Convert.ToInt64 throws OverflowException for a run beyond the long range. Example:
            // for ABC0099-X, 99 + 1 gives 100 and padding adds 9 - 3 - 2 - 3 = 1 zero, giving
            // ABC0100-X. For 999 the padding count is negative, so it becomes 1000.
            prefix = (Convert.ToInt64(prefix) + 1).ToString();

            // add left zeroes to keep the length of the original number intact
            for (int i = batesNumber.Length - digits.Length - suffix.Length - prefix.Length; i > 0; i--)
                prefix = "0" + prefix; //Concatenates the corresponding digits for the bates number
            prefix = digits + prefix + suffix;
        }

        else
        {
            prefix = suffix + "2"; //If there are no nums, then its just appending 2. I.E. 'Appex A' + '2'
        }
        return prefix;
    }

    protected IDataContext DataContext { get; } = dataContext;
}

public static class BatesNumberingServiceExtensions
{
    /// <summary>
    /// Builds a confirmation dialog that lists each conflicting number once, ignoring case. The
    /// count after deduplication decides singular or plural wording, and Join receives Str.Nl and
    /// 5.
    /// </summary>
    public static void PrepareConflictDialog(this IBatesNumberingService b, IMessageBoxViewModel dialog, IReadOnlyArray<string> batesNumberConflicts)
    {
        batesNumberConflicts = batesNumberConflicts.Distinct(StringComparer.OrdinalIgnoreCase).ToReadOnly();
        string description = batesNumberConflicts.Count > 1 ? "Bates Numbers are" : "Bates Number is";
        string joined = batesNumberConflicts.Join(Str.Nl, 5);
        string msg = $"The following {description} already assigned:{Str.Nl2}{joined}{Str.Nl2}If you continue, " +
            $"Bates Numbers may be duplicated in the case database. {Str.Nl2}Would you like to continue importing?";

        string title = "Confirm";
        
        dialog.ButtonOrder = MessageBoxButtonOrder.SecondaryPrimary;
        dialog.Icon = MessageBoxIcon.Question;
        dialog.Configure(msg, title, "Continue Import", "Cancel");
    }
}

/// <summary>
/// A default instance has a null Record and a null BatesNumber, which IsEmpty reports; lookups and
/// Assign rely on this to detect no match.
/// </summary>
public readonly struct BatesNumberAssignment
{
    #region Constructors

    public BatesNumberAssignment(IL2Media? record, string batesNumber)
    {
        BatesNumber = batesNumber;
        Record = record;
    }

    #endregion

    #region Properties

    public bool IsEmpty => Record is null;

    public string BatesNumber { get; }

    public IL2Media? Record { get; }

    #endregion
}
