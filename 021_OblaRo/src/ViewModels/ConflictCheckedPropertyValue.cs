/*
 * Name and Bates-number property values check for conflicting records before an edit is accepted.
 * The shared Validate holds the case context and opens a read context on its repository. It passes
 * the text from one of two hooks to RecordEditValidator.FindConflicts, then hands the result and
 * the navigation service to ConfirmConflicts. Each subclass fills one hook and returns null from
 * the other.
 */
using System.Threading.Tasks;

using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels;

public abstract class ConflictCheckedPropertyValue : WriteablePropertyValue
{
    protected ConflictCheckedPropertyValue(string name, DataField field, IRecord record, PropertiesViewModel vm)
        : base(name, field, record, vm)
    {
    }

    protected abstract string GetNameToCheck(object value);
    protected abstract string GetBatesNumberToCheck(object value);

    protected sealed override async Task<bool> Validate(object value)
    {
        // When no case can be held, Validate returns false without looking anything up.
        if (!ViewModelContext.Case.TryHold(out ICaseContext caseContext))
        {
            return false;
        }

        try
        {
            RecordEditConflicts conflicts;
            // The using block ends before ConfirmConflicts runs, so the read context is released
            // before the confirmation step is awaited.
            using (IRepositoryReadContext repo = await caseContext.Repository.OpenRead())
            {
                conflicts = await RecordEditValidator.FindConflicts(
                    repo, Record, GetNameToCheck(value), GetBatesNumberToCheck(value));
            }

            return await RecordEditValidator.ConfirmConflicts(ViewModel.NavigationService, conflicts);
        }
        finally
        {
            // The finally block releases the hold taken by TryHold even if the lookup or the
            // confirmation throws.
            caseContext?.Dispose();
        }
    }
}

public class NamePropertyValue : ConflictCheckedPropertyValue
{
    public NamePropertyValue(DataField field, IRecord record, PropertiesViewModel vm)
        : base("Name", field, record, vm)
    {
    }

    protected override string GetNameToCheck(object value) => value as string;
    /// <summary>
    /// Returning null leaves the Bates number out of the conflict lookup for a name edit.
    /// </summary>
    protected override string GetBatesNumberToCheck(object value) => null;
}

public class BatesNumberPropertyValue : ConflictCheckedPropertyValue
{
    public BatesNumberPropertyValue(DataField field, IRecord record, PropertiesViewModel vm)
        : base("Bates Number", field, record, vm)
    {
    }

    protected override string GetNameToCheck(object value) => null;
    protected override string GetBatesNumberToCheck(object value) => value as string;
}
