using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

using OblaRo.Commands;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.Views.MediaTrees;

/// <summary>
/// Interaction logic for the media tree's contextual menu view.
/// </summary>
[ServiceRegistration(CreationPolicy.Isolated)]
public partial class MediaTreeContextualMenuView : ContextualMenuViewBase<IMediaTreeContextualMenuViewModel>
{
    #region Private Static Fields

    /// <summary>
    /// Shared marker object. On each opening, only items tagged with this exact reference are
    /// removed, so items declared in XAML stay.
    /// </summary>
    private static readonly object ExtensionItemTag = new();

    #endregion

    #region Initializers

    /// <summary>
    /// Initializes a new instance of the <see cref="MediaTreeContextualMenuView"/> class.
    /// </summary>
    public MediaTreeContextualMenuView()
    {
        InitializeComponent();
        Opened += HandleOpened;
    }

    #endregion

    #region Non-Public Methods

    /// <summary>
    /// Runs on every opening, so the extension items always match the current view model.
    /// </summary>
    private void HandleOpened(object sender, RoutedEventArgs e)
    {
        // Add or remove extension menu items based on the view model state.
        IMediaTreeContextualMenuViewModel? viewModel = ViewModel;
        // A missing view model counts as having no extensions feature. The empty lists then only
        // clear any old items.
        bool hasExtensionsFeature = viewModel?.HasExtensionsFeature == true;

        FillExtensionItems(ReportsMenuItem, hasExtensionsFeature ? viewModel!.ReportExtensions : []);
        FillExtensionItems(ExportMenuItem, hasExtensionsFeature ? viewModel!.ExportExtensions : []);
    }

    private void FillExtensionItems(MenuItem menu, IReadOnlyList<PluginReportMenuItem> extensions)
    {
        // Iterates backwards so RemoveAt does not shift the indices still to be visited.
        for (int i = menu.Items.Count - 1; i >= 0; i--)
        {
            if (menu.Items[i] is FrameworkElement item && item.Tag == ExtensionItemTag)
            {
                menu.Items.RemoveAt(i);
            }
        }

        if (extensions.Count == 0)
        {
            return;
        }

        menu.Items.Add(new Separator { Tag = ExtensionItemTag });
        // Non-clickable caption above the extension entries.
        menu.Items.Add(new MenuItem
        {
            Header = "AVAILABLE EXTENSIONS:",
            IsHitTestVisible = false,
            Margin = new Thickness(0, 0, 0, -2),
            FontSize = 11,
            FontWeight = FontWeights.DemiBold,
            Opacity = 0.55,
            Tag = ExtensionItemTag
        });

        foreach (PluginReportMenuItem extension in extensions)
        {
            // Underscores are doubled so WPF shows them literally instead of treating them as
            // access-key markers. The automation name keeps the plain name.
            MenuItem item = new()
            {
                Header = extension.DisplayName.Replace("_", "__"),
                ToolTip = string.IsNullOrWhiteSpace(extension.Plugin.Manifest.Description) ? null : extension.Plugin.Manifest.Description,
                DataContext = extension,
                Tag = ExtensionItemTag
            };

            AutomationProperties.SetName(item, extension.DisplayName);
            item.Click += HandleExtensionMenuItemClick;
            menu.Items.Add(item);
        }
    }

    private void HandleExtensionMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem handler && handler.DataContext is PluginReportMenuItem extension && ViewModel is IMediaTreeContextualMenuViewModel viewModel)
        {
            e.Handled = true;
            // Closes the menu before the command runs.
            IsOpen = false;
            viewModel.Commands.RunPluginReport.Execute(extension);
        }
    }

    #endregion
}
