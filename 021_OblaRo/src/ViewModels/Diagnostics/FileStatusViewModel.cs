/*
 * Shows a list of per-file status entries, errors by default, in a dialog with only a Close
 * button, and lets the user save that list as a text file. Callers set Items and may change
 * ItemCaption and SaveToFileDefaultName, which shape the save dialog title, the suggested file
 * name and the notification. The button visibility flags are derived from the captions.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Services;
using System.Text;

namespace OblaRo.ViewModels.Diagnostics;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IFileStatusViewModel))]
public class FileStatusViewModel : DialogViewModelBase, IFileStatusViewModel
{
    private string? _status;
    private string? _footer;
    private IReadOnlyArray<IFileStatus> _items = ReadOnlyArray<IFileStatus>.Empty;
    private string _saveToFileDefaultName = "OblaRo File Errors.txt";
    private string _itemCaption = "Error";

    public FileStatusViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
    {
        YesOkCaption = "Close";
        // Null No and Cancel captions make IsNoOptionVisible and IsCancelOptionVisible false,
        // leaving only Close.
        NoCaption = null;
        CancelCaption = null;
    }

    #region Commands

    /// <summary>
    /// Runs on the thread pool: it proposes a free file name on the desktop, asks for a target path
    /// and writes one tab-separated line per item. A cancelled dialog or a null path writes
    /// nothing. Example: with the default caption 'Error', the caption becomes 'Errors' and the
    /// dialog title 'Save Errors As'.
    /// </summary>
    public Task SaveErrors()
    {
        return TaskHelper.InvokeOnThreadPool(async () =>
        {
            var name = SaveToFileDefaultName;
            var initial = Path.Combine(OblaRoContext.FileManager.Paths.DesktopFolder, name);
            var itemCaption = ItemCaption.Pluralize(true).Titleize();
            // Replaces the suggested path with an unused one so the proposed name does not point
            // at an existing file.
            initial = OblaRoContext.FileManager.GetFirstAvailableFilePath(initial);
            var dialog = await NavigationService.ShowSaveFileDialog(FileFilter.TextFiles, initial, $"Save {itemCaption} As");

            if (!dialog.Result)
            {
                return;
            }

            var filename = dialog.Paths[0];

            if (filename is null)
            {
                return;
            }

            var sb = new StringBuilder();

            foreach (var error in Items)
            {
                // Entries from text files add a third column with the line number; other entries
                // write only the summary and file name.
                if (error is ITextFileStatus textError)
                {
                    sb.AppendLine(error.Summary + "\t" + textError.Filename + "\tLine: " + textError.LineNumber);
                    continue;
                }
                sb.AppendLine(error.Summary + "\t" + error.Filename);
            }

            // Writes the whole list at once and replaces any existing file at the chosen path.
            File.WriteAllText(filename, sb.ToString());

            ViewModelContext.AppMessenger.Notify($"Saved {itemCaption} to '{filename}'.");
        });
    }

    #endregion

    #region Properties

    public IReadOnlyArray<IFileStatus> Items
    {
        get => _items;
        set
        {
            // When the value is unchanged, no extra notification is raised.
            if (!SetProperty(ref _items, value)) return;

            OnPropertyChanged(nameof(Items));
        }
    }

    public string SaveToFileDefaultName
    {
        get => _saveToFileDefaultName;
        set => SetProperty(ref _saveToFileDefaultName, value);
    }

    public string ItemCaption
    {
        get => _itemCaption;
        set => SetProperty(ref _itemCaption, value);
    }

    public string? Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }

    public string? Footer
    {
        get => _footer;
        set
        {
            // HasFooter is raised alongside Footer, so footer visibility follows the text.
            if (!SetProperty(ref _footer, value)) return;

            OnPropertyChanged(nameof(HasFooter));
            OnPropertyChanged(nameof(Footer));
        }
    }

    public bool HasFooter => !string.IsNullOrWhiteSpace(Footer);

    public bool IsYesOptionVisible => !string.IsNullOrWhiteSpace(YesOkCaption);

    public bool IsNoOptionVisible => !string.IsNullOrWhiteSpace(NoCaption);

    public bool IsCancelOptionVisible => !string.IsNullOrWhiteSpace(CancelCaption);

    #endregion
}
