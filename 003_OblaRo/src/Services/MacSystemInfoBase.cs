/*
 * Holds the observable lists that back the macOS system-info service. A derived class fills them,
 * and the display and adapter lists are exposed through the SystemInfo overrides as read-only
 * views of the same instances, so observers see changes without needing the lists replaced.
 */
using System;

using OblaRo.Collections;
using OblaRo.Devices;

namespace OblaRo.Services;

public abstract class MacSystemInfoBase : SystemInfo
{
    #region Properties

    protected ObservableList<IMacDisplay> DisplaysInternal { get; } = [];

    protected ObservableList<DisplayAdapterInfo> DisplayAdaptersInternal { get; } = [];

    protected ObservableList<IMacPrinter> PrintersInternal { get; } = [];

    #endregion

    #region Constructors

    public MacSystemInfoBase( string hardwareFingerprint, Lazy<IOblaRoContext> oblaRoContext )
        : base( hardwareFingerprint, oblaRoContext ) {}

    #endregion

    #region Platform

    public override IReadOnlyObservableList<IDisplay> Displays => DisplaysInternal;

    public override IReadOnlyObservableList<DisplayAdapterInfo> DisplayAdapters => DisplayAdaptersInternal;

    #endregion
}
