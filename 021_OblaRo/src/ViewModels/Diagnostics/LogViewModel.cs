/*
 * Singleton log panel that shows the logger's messages filtered by three level toggles
 * (diagnostic, warning, error). Toggle state is stored in the settings list LogViewLevels and
 * cached in the three fields. Handlers for the logger, the settings and the selection are attached
 * only while the view is shown. Every filter change, logger count change or settings change
 * rebuilds Messages from Logger.GetMessages and clears the selection. When the view disappears,
 * both lists are emptied.
 */
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;
using OblaRo.Logging;

namespace OblaRo.ViewModels.Diagnostics;

using Autofac;
using OblaRo.Messaging;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ILogViewModel))]
public class LogViewModel : DockableViewModelBase, ILogViewModel
{
    private bool _isDiagnosticVisible;
    private bool _isWarningVisible;
    private bool _isErrorVisible;

    private bool _hasAnyMessages;

    private bool _hasAnySelectedMessages;


    public LogViewModel(
        ILogger logger,
        IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        Logger = logger;

        DisplayName = "Log";

        SelectedMessages = new ObservableList<LogMessage>();
        Messages = new ObservableList<LogMessage>();

        this.SetViewSynchronizationEnabled(SelectedMessages);
        this.SetViewSynchronizationEnabled(Messages);
    }


    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();

        // Each subscription here is removed in OnViewDisappeared; a handler added in one method
        // must be added to the other too, or it is attached again on every appearance.
        OblaRoContext.AppSettings.Diagnostics.LogViewLevels.ItemsChanged += HandleLogViewLevelsChanged;
        OblaRoContext.AppSettings.Diagnostics.PropertyChanged += HandleDiagnosticSettingsPropertyChanged;

        SelectedMessages.ItemsChanged += HandleSelectedMessagesChanged;

        Logger.MessageCountChanged += HandleMessagesChanged;

        // Levels come first because the filter in RefreshMessages reads the cached visibility
        // fields.
        RefreshLogViewLevels();
        RefreshMessages();
    }

    protected override void OnViewDisappeared()
    {
        SelectedMessages.ItemsChanged -= HandleSelectedMessagesChanged;

        OblaRoContext.AppSettings.Diagnostics.LogViewLevels.ItemsChanged -= HandleLogViewLevelsChanged;
        OblaRoContext.AppSettings.Diagnostics.PropertyChanged -= HandleDiagnosticSettingsPropertyChanged;

        Logger.MessageCountChanged -= HandleMessagesChanged;

        // Leaves the hidden view with empty lists; the next appearance loads them again.
        RefreshMessages(true);

        base.OnViewDisappeared();
    }


    public void LogMessage(LogLevel level)
    {
        Log.Message("This is a test message.", "Test", level);
    }


    /// <summary>
    /// The setters write the change into the settings. Any other level throws before the list is
    /// rebuilt.
    /// </summary>
    public void ToggleFilter(LogLevel level)
    {
        switch (level)
        {
            case LogLevel.Diagnostic:
                IsDiagnosticVisible = !IsDiagnosticVisible;
                break;
            case LogLevel.Warning:
                IsWarningVisible = !IsWarningVisible;
                break;
            case LogLevel.Error:
                IsErrorVisible = !IsErrorVisible;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(level), level, null);
        }

        RefreshMessages();
    }

    public void ShowAll()
    {
        IsDiagnosticVisible = IsWarningVisible = IsErrorVisible = true;

        RefreshMessages();
    }

    public void ShowErrors()
    {
        IsDiagnosticVisible = IsWarningVisible = false;
        IsErrorVisible = true;

        RefreshMessages();
    }


    public void CopyMessage()
    {
        try
        {
            // With no selection nothing is copied. Failures are logged and not rethrown.
            if (SelectedMessages.Any())
            {
                // Joined with Str.Nl, so there is no trailing newline. CopyAllMessages appends one
                // after every message.
                string results = string.Join(Str.Nl, SelectedMessages.Select(m => m.ToString(true, false)));
                ViewModelContext.Clipboard.Set(results);
            }
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
        }
    }

    public void ClearMessages()
    {
        // Only the logger is cleared here. The list follows through HandleMessagesChanged while
        // the view is shown.
        Logger.Clear();
    }

    public void CopyAllMessages()
    {
        try
        {
            var sb = new StringBuilder();

            foreach (var message in Messages)
            {
                sb.AppendLine(message.ToString(true, false));
            }

            ViewModelContext.Clipboard.Set(sb.ToString());

            ViewModelContext.AppMessenger.Notify("All messages have been copied to the clipboard.");
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
        }
    }


    /// <summary>
    /// Writes the backing fields directly, so no settings write and no PropertyChanged comes from
    /// this refresh.
    /// </summary>
    protected void RefreshLogViewLevels()
    {
        var logViewLevels = OblaRoContext.AppSettings.Diagnostics.LogViewLevels;

        _isDiagnosticVisible = logViewLevels.Contains(LogLevel.Diagnostic);
        _isWarningVisible = logViewLevels.Contains(LogLevel.Warning);
        _isErrorVisible = logViewLevels.Contains(LogLevel.Error);
    }

    protected void RefreshMessages(bool removeAll = false)
    {
        if (removeAll)
        {
            Messages.Clear();
            SelectedMessages.Clear();
        }
        else
        {
            // A message shows only when the toggle for its level is on. For example, with only
            // warnings on, diagnostics and errors are dropped. Levels other than these three never
            // show.
            var messages = Logger.GetMessages().Where(m =>
                (IsDiagnosticVisible && m.Level == LogLevel.Diagnostic)
                || (IsWarningVisible && m.Level == LogLevel.Warning)
                || (IsErrorVisible && m.Level == LogLevel.Error)).ToReadOnly();

            Messages.SetItems(messages);

            HasAnyMessages = Messages.Any();

            // The selection is cleared on every rebuild, so HasAnySelectedMessages turns false
            // through its handler while that handler is attached.
            SelectedMessages.Clear();
        }
    }

    /// <summary>
    /// Changes the settings list and the ref field only when they differ from the request.
    /// RemoveAll also drops duplicate entries. The result is always true, so every setter call
    /// raises PropertyChanged even when nothing changed.
    /// </summary>
    protected bool SetLogViewLevel(LogLevel level, ref bool property, bool visible)
    {
        var logViewLevels = OblaRoContext.AppSettings.Diagnostics.LogViewLevels;

        if (visible && !logViewLevels.Contains(level))
        {
            property = true;
            logViewLevels.Add(level);
        }
        else if (!visible && logViewLevels.Contains(level))
        {
            property = false;
            logViewLevels.RemoveAll(level);
        }

        return true;
    }

    protected bool GetLogViewLevel(LogLevel level)
    {
        return OblaRoContext.AppSettings.Diagnostics.LogViewLevels.Contains(level);
    }


    private void HandleMessagesChanged(object sender, EventArgs e)
    {
        RefreshMessages();
    }

    private void HandleLogViewLevelsChanged(object sender, CollectionChangeEventArgs<LogLevel> e)
    {
        RefreshLogViewLevels();
    }

    private void HandleSelectedMessagesChanged(object sender, CollectionChangeEventArgs<LogMessage> e)
    {
        HasAnySelectedMessages = SelectedMessages.Any();
    }

    private void HandleDiagnosticSettingsPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A change to the settings' LogLevel re-announces all six enabled/visible properties
        // inside one suspension scope. Any property change still rebuilds the list.
        if (e.PropertyName is nameof(DiagnosticSettings.LogLevel))
        {
            using (BeginNotifySuspensionScope())
            {
                OnPropertyChanged(nameof(IsDiagnosticEnabled));
                OnPropertyChanged(nameof(IsWarningEnabled));
                OnPropertyChanged(nameof(IsErrorEnabled));

                OnPropertyChanged(nameof(IsDiagnosticVisible));
                OnPropertyChanged(nameof(IsWarningVisible));
                OnPropertyChanged(nameof(IsErrorVisible));
            }
        }

        RefreshMessages();
    }


    protected ILogger Logger { get; }


    public ObservableList<LogMessage> Messages { get; }

    public ObservableList<LogMessage> SelectedMessages { get; }


    public bool HasAnyMessages
    {
        get => _hasAnyMessages;
        private set => Notifier.SetProperty(ref _hasAnyMessages, value);
    }

    public bool HasAnySelectedMessages
    {
        get => _hasAnySelectedMessages;
        private set => Notifier.SetProperty(ref _hasAnySelectedMessages, value);
    }

    public bool IsDiagnosticVisible
    {
        // Requires both the cached flag and the matching enabled property; the same pattern
        // applies to the other two levels.
        get => _isDiagnosticVisible && IsDiagnosticEnabled;
        private set
        {
            if (SetLogViewLevel(LogLevel.Diagnostic, ref _isDiagnosticVisible, value))
            {
                OnPropertyChanged();
            }
        }
    }

    public bool IsWarningVisible
    {
        get => _isWarningVisible && IsWarningEnabled;
        private set
        {
            if (SetLogViewLevel(LogLevel.Warning, ref _isWarningVisible, value))
            {
                OnPropertyChanged();
            }
        }
    }

    public bool IsErrorVisible
    {
        get => _isErrorVisible && IsErrorEnabled;
        private set
        {
            if (SetLogViewLevel(LogLevel.Error, ref _isErrorVisible, value))
            {
                OnPropertyChanged();
            }
        }
    }


    /// <summary>
    /// All three are constant true, so each *Visible getter reduces to its field.
    /// </summary>
    public bool IsDiagnosticEnabled => true;

    public bool IsWarningEnabled => true;

    public bool IsErrorEnabled => true;
}
