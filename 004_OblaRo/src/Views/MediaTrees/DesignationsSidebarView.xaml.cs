/*
 * Code-behind of a dockable sidebar view typed to IDesignationsSidebarViewModel; its
 * DockablePresentation attribute sets a desired pane width of 200 and a left dock position, and
 * the class only loads its XAML.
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
  /// Interaction logic for DesignationsSidebarView
  /// </summary>
  [ServiceRegistration]
  [DockablePresentation(DesiredPaneWidth=200, Position=DockPosition.Left)]
  public partial class DesignationsSidebarView : DockableViewBase<IDesignationsSidebarViewModel>
  {
    // MARK: - Construction

    public DesignationsSidebarView()
      :base()
    {
      // Runs after the base constructor and builds the XAML-declared content of the sidebar.
      this.InitializeComponent();
    }
  } // class DesignationsSidebarView
} // namespace OblaRo.Views.MediaTrees
