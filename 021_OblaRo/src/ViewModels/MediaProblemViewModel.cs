/*
 * Describes one media problem shown on a canvas, with a user-facing message chosen from the
 * problem kind and the record's label and path. Its actions remove problem entries from the owning
 * canvas's list and either start media optimization for the record or switch off automatic
 * optimization.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.ViewModels;

public class MediaProblemViewModel : ViewModelBase
{
  private string _path;
  private IMediaRecord _record;
  private string _label;
  private bool _hasPath;

  public MediaProblemViewModel(IMediaRecord record, string path, MediaProblem problem, CanvasViewModel owner) : base(owner.ViewModelContext)
  {
    Owner   = owner;
    Message = GetMessage(problem);
    _label  = record.GetLabel();
    _record = record;
    Problem = problem;

    // HasPath is set true only when a path is given; otherwise both fields keep their defaults.
    if (path != null)
    {
      _path = path;
      _hasPath = true;
    }
  }

  public async Task OptimizePdf()
  {
    // The entry is removed before the command is awaited, so it leaves the list even if
    // optimization fails.
    Owner.MediaProblems.Remove(this);
    RecordCommandParameter parameter = new() {Records = Record.AsReadOnlyArrayOf()};
    await Commands.OptimizeMedia.Execute(parameter);
  }

  public void TurnOffAutoOptimize()
  {
    // Clears every Slow problem on the owner, not just this one, since the setting they point to
    // is now off.
    AppSettings.MediaBar.AutoOptimizeSlowDocs = false;
    Owner.MediaProblems.RemoveAll(r => r.Problem == MediaProblem.Slow);
  }

  private static string GetMessage(MediaProblem problem)
  {
    switch (problem)
    {
      case MediaProblem.NonVideoDeposition:
        return "Unsynced transcript";
      case MediaProblem.Slow:
        return "Needs Optimizing";
      case MediaProblem.Missing:
        return "File not found";
      // Any problem kind not listed, including values added later to MediaProblem, gets the
      // generic message.
      default:
        return "Unable to load media";
    }
  }

  private CanvasViewModel Owner { get; }

  public bool HasPath
  {
    get => _hasPath;
    set => Notifier.SetProperty(ref _hasPath, value);
  }

  public string Message { get; }

  public MediaProblem Problem { get; }

  public bool IsMissing => Problem == MediaProblem.Missing;

  public bool IsSlow => Problem == MediaProblem.Slow;

  public string Path
  {
    get => _path;
    set => Notifier.SetProperty(ref _path, value);
  }

  public IMediaRecord Record
  {
    get => _record;
    set => Notifier.SetProperty(ref _record, value);
  }

  public string Label
  {
    get => _label;
    set => Notifier.SetProperty(ref _label, value);
  }
}
