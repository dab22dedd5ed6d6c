/*
 * Runs an interactive script console for plugins. Submitted input is trimmed, added to history,
 * echoed, and then evaluated in a plugin session that is created on first use; the result or error
 * is appended to a bounded list of entries. The same session serves completion requests and keeps
 * its state between commands until ResetSession disposes it. Output that scripts write comes in
 * through a callback and is appended on the main thread dispatcher. History navigation uses an
 * index in which Count means "past the newest entry, empty input".
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Plugins;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Plugins;

/// <summary>
/// One line of console output.
/// </summary>
public sealed record ConsoleEntry(ConsoleEntryKind Kind, string Text);

[ServiceRegistration(CreationPolicy.Singleton, typeof(IExtensionConsoleViewModel))]
public class ExtensionConsoleViewModel
    : ViewModelBase, IExtensionConsoleViewModel
{
    /// <summary>
    /// Upper bound on Entries: AddEntry drops entries from the front once it is exceeded, so adding
    /// the 2001st entry removes the first one.
    /// </summary>
    const int MaxEntries = 2000;
    const string WelcomeText = "OblaRo Console — the oblaro API is available (oblaro.case, oblaro.media, " +
        "oblaro.imaging, oblaro.output, oblaro.lib). Try: oblaro.case.depositions.all()";

    readonly IPluginHost _scriptHost;
    readonly List<string> _history = new();
    PluginSession? _session;
    bool _isBusy;
    /// <summary>
    /// History cursor: each evaluation sets it to _history.Count (past the newest item); it stays
    /// -1 only until the first submission.
    /// </summary>
    int _historyIndex = -1;
    string _input = "";

    public ExtensionConsoleViewModel(
        IPluginHost scriptHost,
        IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        _scriptHost = scriptHost;
        DisplayName = "Console";
        Entries = new ObservableList<ConsoleEntry>();
        SetViewSynchronizationEnabled(Entries);

        AddEntry(ConsoleEntryKind.Console, WelcomeText);
    }

    public ObservableList<ConsoleEntry> Entries { get; }

    public string Input
    {
        get => _input;
        set => SetProperty(ref _input, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
                OnPropertyChanged(nameof(CanRun));
        }
    }

    public bool CanRun => !IsBusy;

    public void Run() => Evaluate().HandleFaulted();

    public async Task Evaluate()
    {
        var script = Input.Trim();
        // While an evaluation is awaited, a second Run returns here without recording the script
        // or clearing Input.
        if (script.Length == 0 || IsBusy)
            return;

        _history.Add(script);
        _historyIndex = _history.Count;
        Input = "";
        AddEntry(ConsoleEntryKind.Input, script);
        IsBusy = true;
        try
        {
            // The session is shared with GetCompletions. If CreateSession throws, the catch
            // reports it and _session stays null, so the next call tries again.
            _session ??= CreateSession();
            var result = await _session.EvaluateAsync(script);
            AddEntry(result.IsError ? ConsoleEntryKind.Error : ConsoleEntryKind.Result, result.Output);
        }
        catch (Exception ex)
        {
            ex.Handle();
            AddEntry(ConsoleEntryKind.Error, ex.Message);
        }
        finally
        {
            // The busy flag is cleared even after an error, so CanRun becomes true again.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only clears the output; the session and history are kept.
    /// </summary>
    public void ClearOutput() => Entries.Clear();

    public void ResetSession()
    {
        _session?.Dispose();
        _session = null;
        Entries.Clear();
        AddEntry(ConsoleEntryKind.Console, "Session reset. " + WelcomeText);
    }

    public void HistoryPrevious()
    {
        // Stops at the oldest item. With history [a, b] and the index at 2, one call gives "b",
        // the next gives "a", and after that nothing changes.
        if (_history.Count == 0 || _historyIndex <= 0)
            return;

        _historyIndex--;
        Input = _history[_historyIndex];
    }

    public void HistoryNext()
    {
        // Moving past the newest item parks the index at Count and empties Input. With two items
        // and the index at 1, the index becomes 2 and Input becomes "". With empty history and the
        // index at -1, the index becomes 0.
        if (_historyIndex >= _history.Count - 1)
        {
            _historyIndex = _history.Count;
            Input = "";
            return;
        }

        _historyIndex++;
        Input = _history[_historyIndex];
    }

    public PluginCompletions GetCompletions(string textBeforeCaret)
    {
        try
        {
            // Any failure is reported and yields PluginCompletions.Empty instead of propagating to
            // the caller.
            _session ??= CreateSession();
            return _session.GetCompletions(textBeforeCaret);
        }
        catch (Exception ex)
        {
            ex.Handle();
            return PluginCompletions.Empty;
        }
    }

    PluginSession CreateSession()
        => _scriptHost.CreateSession(HandleConsoleOutput);

    void HandleConsoleOutput(PluginConsoleLevel level, string text)
    {
        var prefixed = level switch
        {
            PluginConsoleLevel.Warning => "⚠ " + text,
            PluginConsoleLevel.Error => "✖ " + text,
            _ => text,
        };

        var kind = level == PluginConsoleLevel.Error
            ? ConsoleEntryKind.Error
            : ConsoleEntryKind.Console;

        // The entry is added through the main thread dispatcher, not on the thread that called
        // back, because AddEntry changes Entries. Faults in the posted call go to HandleFaulted.
        OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() => AddEntry(kind, prefixed))
            .HandleFaulted();
    }

    void AddEntry(ConsoleEntryKind kind, string text)
    {
        Entries.Add(new ConsoleEntry(kind, text));
        while (Entries.Count > MaxEntries)
            Entries.RemoveAt(0);
    }
}
