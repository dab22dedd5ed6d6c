/*
 * Holds the state a message box dialog binds to: message, title, icon, link, up to three buttons
 * with captions and order, an apply-to-all option and a progress-bar flag. Callers configure it
 * from a config object or from strings, then show it as a dialog. It can also be shown while a
 * task runs and closed when that task ends. Each resolution gets a new instance, and the
 * construction defaults show only the Yes/OK button with the Information icon.
 */
using OblaRo.Commands;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Properties;
using OblaRo.Services;
using OblaRo.Logging;
using OblaRo.Threading;

namespace OblaRo.ViewModels
{
  [ServiceRegistration(CreationPolicy.PerDependency, typeof(IMessageBoxViewModel))]
  public class MessageBoxViewModel : DialogViewModelBase, IMessageBoxViewModel, IHasDisplay
  {
    private bool isNoOptionVisible;
    private bool isCancelOptionVisible;
    private bool progressBarVisible;
    private MessageBoxButtonOrder buttonOrder;
    private Action linkAction;
    private bool isApplyToAllVisible;
    private bool applyToAll;
    private string applyToAllCaption;

    private MessageBoxIcon icon = MessageBoxIcon.Information;
    private bool isYesOptionVisible = true;
    private string message = string.Empty;
    private string link = string.Empty;

    public MessageBoxViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
    {
      Title = string.Empty;
      NoCaption = Resources.Caption_No;
      CancelCaption = Resources.Caption_Cancel;
      YesOkCaption = Resources.Caption_OK;
      ApplyToAllCaption = "Apply to All";
    }

    #region Methods

    public void Configure(IMessageBoxConfig config)
    {
      MessageBox.CopyTo(config, this);
    }

    /// <summary>
    /// A null title, No caption or Cancel caption leaves the current value and visibility as they
    /// are. Only the Yes caption falls back, to the OK resource, and Yes is always made visible.
    /// </summary>
    public void Configure(string message, string title = null, string trueButtonLabel = null, string falseButton = null,
      string nullButton = null)
    {
      Message = message;

      if (title != null)
        Title = title;

      YesOkCaption = trueButtonLabel ?? Resources.Caption_OK;
      IsYesOptionVisible = true;

      if (falseButton != null)
      {
        NoCaption = falseButton;
        IsNoOptionVisible = true;
      }

      if (nullButton != null)
      {
        CancelCaption = nullButton;
        IsCancelOptionVisible = true;
      }
    }

    public Task<DialogResult> ShowDialog(IMessageBoxConfig config)
    {
      Configure(config);

      return ShowDialog();
    }

    /// <summary>
    /// Sets ButtonOrder on every call, so LeftToRight applies unless another order is passed.
    /// </summary>
    public Task<DialogResult> ShowDialog(string message, 
      string title = null,
      string trueButtonLabel = null, 
      string falseButton = null,
      string nullButton = null,
      MessageBoxButtonOrder buttonOrder = MessageBoxButtonOrder.LeftToRight)
    {
      Configure(message, title, trueButtonLabel, falseButton, nullButton);
      ButtonOrder = buttonOrder;

      return ShowDialog();
    }

    /// <summary>
    /// Runs the action on the thread pool and shows the dialog until it finishes; its failure
    /// surfaces through the Task overload.
    /// </summary>
    public async Task ShowUntilCompleted(Action action, bool doNotAutoHideButtons = false)
    {
      var task = Task.Run(action);

      await ShowUntilCompleted(task, doNotAutoHideButtons);
    }

    public async Task ShowUntilCompleted(Task task, bool doNotAutoHideButtons = false)
    {
      // Unless doNotAutoHideButtons is set, all three buttons are hidden while the work runs.
      if (!doNotAutoHideButtons)
      {
        IsNoOptionVisible = false;
        IsYesOptionVisible = false;
        IsCancelOptionVisible = false;
      }

      // The dialog is started without being awaited, so this method can await the work at the same
      // time; faults from showing it are logged.
      Task.Run(ShowDialog).HandleFaulted(LogAspect.Plugins | LogAspect.Ui);

      // A failure is stored in Exception instead of being thrown at once, so TryClose still runs
      // first; it is rethrown after the dialog closes.
      try
      {
        await task;
      }
      catch (Exception err)
      {
        Exception = err;
      }

      await TryClose();

      if (Exception != null)
        throw Exception;
    }

    /// <summary>
    /// LinkAction takes priority. Link is opened in the browser only when no action is set and Link
    /// is not null.
    /// </summary>
    public void HandleLink()
    {
      if (LinkAction != null)
        LinkAction();
      else if (Link != null)
        Commands.OpenInBrowser.Execute(Link);
    }

    #endregion

    #region Properties

    public bool IsNoOptionVisible
    {
      get => isNoOptionVisible;
      set => Notifier.SetProperty(ref isNoOptionVisible, value);
    }

    public bool IsCancelOptionVisible
    {
      get => isCancelOptionVisible;
      set => Notifier.SetProperty(ref isCancelOptionVisible, value);
    }

    public bool IsYesOptionVisible
    {
      get => isYesOptionVisible;
      set => Notifier.SetProperty(ref isYesOptionVisible, value);
    }

    public bool IsApplyToAllVisible
    {
      get => isApplyToAllVisible;
      set => Notifier.SetProperty(ref isApplyToAllVisible, value);
    }

    public MessageBoxIcon Icon
    {
      get => icon;

      set
      {
        // Returns early when the icon is unchanged. Otherwise it re-raises the three icon flags,
        // each true only for its own value, with Exclamation driving the warning flag.
        if (!Notifier.SetProperty(ref icon, value))
          return;
        
        OnPropertyChanged(nameof(IsInfoIconVisible));
        OnPropertyChanged(nameof(IsQuestionIconVisible));
        OnPropertyChanged(nameof(IsWarningIconVisible));
        OnPropertyChanged(nameof(Icon));
      }
    }

    public bool IsInfoIconVisible => Icon == MessageBoxIcon.Information;

    public bool IsQuestionIconVisible => Icon == MessageBoxIcon.Question;

    public bool IsWarningIconVisible => Icon == MessageBoxIcon.Exclamation;

    public string Message
    {
      get => message;
      set => Notifier.SetProperty(ref message, value);
    }

    public bool ProgressBarVisible
    {
      get => progressBarVisible;

      set => Notifier.SetProperty(ref progressBarVisible, value);
    }

    /// <summary>
    /// A whitespace-only link counts as absent.
    /// </summary>
    public bool IsLinkVisible => !string.IsNullOrWhiteSpace(Link);

    public string Title
    {
      // Stored as DisplayName; a null DisplayName reads as an empty string.
      get => DisplayName ?? string.Empty;
      set { DisplayName = value; OnPropertyChanged(nameof(Title)); }
    }

    public string Link
    {
      get => link;
      // IsLinkVisible is raised on every set, even when Link did not change.
      set { Notifier.SetProperty(ref link, value); OnPropertyChanged(nameof(IsLinkVisible)); }
    }

    public Action LinkAction
    {
      get => linkAction;
      set => Notifier.SetProperty(ref linkAction, value);
    }

    public bool ApplyToAll
    {
      get => applyToAll;
      set => Notifier.SetProperty(ref applyToAll, value);
    }

    public string ApplyToAllCaption
    {
      get => applyToAllCaption;
      set => Notifier.SetProperty(ref applyToAllCaption, value);
    }

    /// <summary>The error the work shown by ShowUntilCompleted ended with, if it failed.</summary>
    public Exception? Exception { get; private set; }

    public MessageBoxButtonOrder ButtonOrder
    {
      get => buttonOrder;
      set => Notifier.SetProperty(ref buttonOrder, value);
    }

    #endregion
  }
}
