/*
 * Hosts the extension composer and the console in one tabbed window and switches to the Output tab
 * when the composer raises RunStarted. The handler is subscribed when the view appears and removed
 * when it closes. A flag makes repeated calls do nothing, so the handler is never attached twice
 * or removed when it isn't attached. Appearing also refreshes the composer's list of installed
 * plugins.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace OblaRo.ViewModels.Plugins;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IExtensionStudioViewModel))]
public class ExtensionStudioViewModel
    : WindowViewModelBase, IExtensionStudioViewModel
{
    ExtensionStudioTab _selectedTab;
    bool _isWatchingRuns;

    public ExtensionStudioViewModel(
        IExtensionComposerViewModel composer,
        IExtensionConsoleViewModel console,
        IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        Composer = composer;
        Console = console;

        DisplayName = "Extension Studio";
    }

    public IExtensionComposerViewModel Composer { get; }

    public IExtensionConsoleViewModel Console { get; }

    public ExtensionStudioTab SelectedTab
    {
        get => _selectedTab;
        set
        {
            if (SetProperty(ref _selectedTab, value))
                OnPropertyChanged(nameof(SelectedTabIndex));
        }
    }

    public int SelectedTabIndex
    {
        get => (int)SelectedTab;
        // Casts the tab number straight to the enum, and the enum back to its underlying number.
        set => SelectedTab = (ExtensionStudioTab)value;
    }

    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();
        WatchRuns(true);
        Composer.RefreshInstalledPlugins();
    }

    protected override void OnViewClosed()
    {
        WatchRuns(false);
        base.OnViewClosed();
    }

    void WatchRuns(bool watch)
    {
        // Skips a repeated subscribe or unsubscribe, so the event keeps at most one handler from
        // this view model.
        if (watch == _isWatchingRuns)
            return;

        _isWatchingRuns = watch;
        if (watch)
            Composer.RunStarted += HandleRunStarted;
        else
            Composer.RunStarted -= HandleRunStarted;
    }

    void HandleRunStarted(object? sender, EventArgs e)
    {
        SelectedTab = ExtensionStudioTab.Output;
    }
}
