/*
 * Contract for working out Bates-number assignments, checking them for conflicts, applying them,
 * and clearing numbers from media records. Increment maps one number string to another.
 */
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// Behavior contract for Bates-number generation and assignment.
/// </summary>
public interface IBatesNumberingService
{
    Task<IReadOnlyArray<BatesNumberAssignment>> GetSubsequentAssignments(IReadOnlyArray<BatesNumberAssignment> startingAssignments, bool assignToEndOfParents, bool assignToEndOfAll, bool skipExisting, IExecutionStatus status);
    IReadOnlyArray<BatesNumberAssignment> GetConsecutiveAssignments(IReadOnlyArray<IL2Media> records, string startingBatesNumber, bool skipExisting);
    /// <summary>
    /// Conflicts are found from the assignments alone, so a caller can check them before passing
    /// the same array to Assign.
    /// </summary>
    Task<IReadOnlyArray<BatesNumberAssignment>> GetConflictingAssignments(IReadOnlyArray<BatesNumberAssignment> assignments, IExecutionStatus status);
    Task Assign(IReadOnlyArray<BatesNumberAssignment> assignments, IExecutionStatus status);
    Task Clear(IReadOnlyArray<IL2Media> records, IExecutionStatus status);
    string Increment(string batesNumber);
}
