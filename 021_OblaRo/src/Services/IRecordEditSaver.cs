using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Services;

/// <summary>Persists record edits in the case database and returns the saved (possibly reloaded) records.</summary>
public interface IRecordEditSaver
{
    /// <summary>
    /// Use the returned records afterwards, since saving may reload them and replace the instances
    /// passed in.
    /// </summary>
    Task<IReadOnlyArray<ICaseRecord>> SaveEdited(IReadOnlyArray<ICaseRecord> records, ICaseContext caseContext);
}
