/*
 * Lets the user pick a record's media file in an open-file dialog and stores it as a folder
 * relative to the case folder plus a file name. ShowPopupEditor holds the case context.
 * BrowseToSetFilename reopens the dialog until IsPathValid accepts a path inside the case folder,
 * then writes RelativePath and passes the file name to SetValue. For L2 media at child index 0,
 * the parent gets the same path and is saved too. Cancelling either dialog throws
 * OperationCanceledException, which ShowPopupEditor swallows so that nothing changes.
 */
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.IO;

namespace OblaRo.ViewModels;

public class FileBrowsePropertyValue : WriteablePropertyValue
{
    public FileBrowsePropertyValue(string name, DataField field, IRecord record, PropertiesViewModel vm)
        : base(name, field, record, vm)
    {
        this.HasPopupEditor = true;

        this.ShowPopupCaption = "Choose a File";
    }

    public override async Task ShowPopupEditor()
    {
        if (!this.ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        try
        {
            if (this.Record is IRecordWithFile r)
            {
                await this.BrowseToSetFilename(r, caseContext);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            caseContext?.Dispose();
        }
    }

    private async Task BrowseToSetFilename(IRecordWithFile r, ICaseContext caseContext)
    {
        /* NOTE: All failures in that block occur before the value is changed.
         *       No rollback is so necessary.
         */

        var caseFolder = r.GetCaseFolder();
        // The absolute case folder is used both to check the chosen path and to make it relative.
        var caseFolderPath = caseContext.CasePaths.GetAbsoluteFolderPath(caseFolder);

        #region Get file path from user

        string chosenFilePath;
        // Choosing "Go Back" in the warning makes IsPathValid return false, which reopens the file
        // dialog; Cancel throws and ends the loop.
        while (true)
        {
            // The dialog opens at the record's current file and folder, since nothing is changed
            // inside the loop.
            var filePath = r.GetAbsoluteFilePath();
            var dir = Path.GetDirectoryName(filePath);
            var filename = Path.GetFileName(filePath);

            var filter = this.ViewModel.ViewModelContext.FileManager.GetFileFilter(r);
            var title = $"Select media file for '{Models.Record.GetLabel(r)}'";
            var dlgResult = await this.ViewModelContext.NavigationService.ShowOpenFileDialog(filter, dir, title, false, filename);
            if (!dlgResult.Result)
            {
                throw new OperationCanceledException();
            }

            chosenFilePath = dlgResult.Paths[0];

            if (await this.IsPathValid(chosenFilePath, caseFolderPath))
            {
                break;
            }
        }

        // This repeats the check IsPathValid just passed, here to obtain the relative path.
        if (!((IPathResolver)this.ViewModelContext.FileManager).TryGetRelativePath(caseFolderPath, chosenFilePath, out var relativePath))
        {
            // never happens because path is valid
            return;
        }

        // For example, a relative path "day1\a.mp4" gives folder "day1" and name "a.mp4"; a file
        // directly in the case folder gives an empty folder.
        var newRelDir = Path.GetDirectoryName(relativePath);
        var newFilename = Path.GetFileName(relativePath);
        #endregion

        // update record
        if (r is IL1Media l1)
        {
            // RelativePath is set before SetValue so that the save SetValue triggers carries the
            // new folder with the new name.
            l1.RelativePath = newRelDir;
            await this.SetValue(newFilename);
        }
        else
        {
            var l2 = r as IL2Media;
            if (l2 != null)
            {
                l2.RelativePath = newRelDir;
                await this.SetValue(newFilename);

                // update parent too
                var childIndex = await caseContext.Repository.Read(l2.GetChildIndex);
                // Only the child at index 0 has its path and file name copied onto the parent.
                if (childIndex == 0)
                {
                    var l2Parent = l2.Parent;
                    if (l2Parent != null)
                    {
                        l2Parent.RelativePath = newRelDir;
                        l2Parent.Filename = newFilename;
                        // The parent is saved directly through the repository, not through
                        // SetValue's validate-and-restore path.
                        await caseContext.Repository.Write(w => w.Save(l2Parent));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns true when the path lies inside the case folder; otherwise shows a warning that
    /// either returns false (Go Back) or throws to cancel.
    /// </summary>
    private async Task<bool> IsPathValid(string path, string caseFolderPath)
    {
        if (!((IPathResolver)this.ViewModelContext.FileManager).TryGetRelativePath(caseFolderPath, path, out var relativePath))
        {
            var msg = $"The selected path must be within the following case folder:"
                + $"{Str.Nl2}{caseFolderPath}{Str.Nl2}"
                + $"If you'd like to use media in a different folder, you can remap case folders in Settings.";

            var vm = this.ViewModelContext.NavigationService.CreateMessageDialog();
            vm.Configure(msg, yesCaption: "Go Back", cancelCaption: "Cancel");
            vm.Icon = MessageBoxIcon.Warning;
            var r = await vm.ShowDialog();
            if (r != DialogResult.Yes)
            {
                throw new OperationCanceledException();
            }
            else
            {
                return false;
            }
        }

        return true;
    }
}
