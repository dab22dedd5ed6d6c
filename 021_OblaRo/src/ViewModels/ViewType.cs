namespace OblaRo.ViewModels;

/// <summary>
/// How the view of a view model is presented: by the presentation attribute of its view.
/// </summary>
public enum ViewType
{
    /// <summary>The view model has no view.</summary>
    None,

    /// <summary>The view is a window.</summary>
    Window,

    /// <summary>The view is a dockable pane.</summary>
    Dockable,

    /// <summary>The view is content hosted in another view.</summary>
    Content,
}
