using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// View base class for the manage ProSync credits dialog.
/// </summary>
public abstract class ManageProSyncCreditsViewBase : DialogViewBase<IManageProSyncCreditsViewModel>;
