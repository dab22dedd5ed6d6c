using System;

namespace OblaRo.Views;

/// <summary>
/// Maps view model types to view types.
/// </summary>
public interface IViewRegistry
{
    #region Methods

    /// <summary>
    /// Gets the view type for a given view model type.
    /// </summary>
    Type GetViewType(Type viewModelType);

    /// <summary>
    /// Attempts to get the view type for the given view model type.
    /// </summary>
    bool TryGetViewType(Type viewModelType, out Type viewType);

    #endregion
}
