using OblaRo.Collections;
using System;

namespace OblaRo.Threading;

public interface IWorkList
{
    event EventHandler ActiveWorkCountChanged;
    event EventHandler InactiveWorkCountChanged;
    event EventHandler WorkCountChanged;

    /// <summary>
    /// Work moves from active to inactive when removed, until dismissed.
    /// </summary>
    void AddActiveWork(IWork work);
    void RemoveActiveWork(IWork work);

    /// <summary>
    /// Returns all the work in this list.
    /// </summary>
    IReadOnlyArray<IWork> GetWork(bool includeActive = true, bool includeInactive = false);

    /// <summary>
    /// Cancels <b>ONLY</b> active work.
    /// </summary>
    void CancelActiveWork();

    /// <summary>
    /// Removes finished work from the inactive set, lowering InactiveWorkCount.
    /// </summary>
    void DismissInactiveWork(IWork work);

    bool HasActiveWork { get; }
    /// <summary>
    /// True when two or more items are active.
    /// </summary>
    bool HasMultipleActiveWork { get; }
    int ActiveWorkCount { get; }

    bool HasInactiveWork { get; }
    int InactiveWorkCount { get; }
}
