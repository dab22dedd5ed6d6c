/*
 * Code-behind of a dockable sidebar view typed to IMediaScriptsSidebarViewModel; like the
 * designations sidebar, it requests a 200-wide left-docked pane and adds no logic beyond loading
 * its XAML.
 */
using System.Windows;
using System.Windows.Controls;

using Infragistics.Windows;
using Infragistics.Windows.DockManager;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;

using OblaRo;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees
{
  /// <summary>
  /// Interaction logic for MediaScriptsSidebarView
  /// </summary>
  [ServiceRegistration]
  [DockablePresentation(DesiredPaneWidth=200, Position=DockPosition.Left)]
  public partial class MediaScriptsSidebarView : DockableViewBase<IMediaScriptsSidebarViewModel>
  {
    // MARK: - Construction

    public MediaScriptsSidebarView()
      :base()
    {
      // Runs after the base constructor and builds the XAML-declared content of the sidebar.
      this.InitializeComponent();
    }
  } // class MediaScriptsSidebarView
} // namespace OblaRo.Views.MediaTrees
