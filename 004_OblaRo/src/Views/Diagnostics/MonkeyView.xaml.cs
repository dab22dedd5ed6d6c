/*
 * Code-behind for a diagnostics window. Its Start and Stop buttons call the view model only when
 * it is a MonkeyViewModel; with any other view model the clicks do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class MonkeyView : MonkeyViewBase
{
    #region Constructors

    public MonkeyView()
    {
        InitializeComponent();
    }

    #endregion Constructors

    #region Event Handlers

    private void HandleStartClick(object sender, RoutedEventArgs e)
    {
        (ViewModel as MonkeyViewModel)?.StartMonkey();
    }

    private void HandleStopClick(object sender, RoutedEventArgs e)
    {
        (ViewModel as MonkeyViewModel)?.StopMonkey();
    }

    #endregion Event Handlers
}

/// <summary>
/// Closes the generic window base over IMonkeyViewModel, giving the partial class a non-generic
/// base type.
/// </summary>
public abstract class MonkeyViewBase : WindowViewBase<IMonkeyViewModel>;
