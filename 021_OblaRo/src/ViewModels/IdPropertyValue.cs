/*
 * Checks a new record ID before SetValue saves it. Validate holds the case context and runs
 * RecordEditValidator.ValidateId against a read repository. An empty, badly formatted or already
 * used ID gets a warning and a false result, so SetValue skips the write and the save.
 */
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels;

public class IdPropertyValue : WriteablePropertyValue
{
    public IdPropertyValue(DataField field, IRecord record, PropertiesViewModel vm)
        : base("ID", field, record, vm)
    {
    }

    protected override async Task<bool> Validate(object? value)
    {
        // Without a case context the ID counts as invalid, so nothing is saved.
        if (!this.ViewModel.ViewModelContext.Case.TryHold(out var caseContext))
        {
            return false;
        }

        try
        {
            RecordIdValidation r;
            // The read repository is disposed before any warning dialog is shown.
            using (var repo = await caseContext.Repository.OpenRead())
            {
                r = await Services.RecordEditValidator.ValidateId(repo, this.Record, value as string);
            }

            // Only the first failing check, in the order empty, format, in use, is reported.
            if (r.IsEmpty)
            {
                // Deposition records get transcript wording; every other record type gets media-ID
                // wording.
                var msg = this.Record is Deposition
                    ? $"A transcript must have an ID.{Str.Nl2}Please enter an ID."
                    : $"The media ID cannot be empty.{Str.Nl2}Please use a valid ID consisting only of letters and numbers.";
                await this.ViewModel.NavigationService.ShowWarningDialog(msg);
                return false;
            }

            if (r.IsInvalidFormat)
            {
                var msg = $"The media ID '{r.Id}' is not valid.{Str.Nl2}Please use a valid ID consisting only of letters and numbers.";
                await this.ViewModel.NavigationService.ShowWarningDialog(msg);
                return false;
            }

            if (r.IsInUse)
            {
                var msg = $"The media ID '{r.Id}' is already in use. {Str.Nl2}Please choose a different media ID.";
                await this.ViewModel.NavigationService.ShowWarningDialog(msg);
                return false;
            }
        }
        finally
        {
            caseContext?.Dispose();
        }

        return true;
    }
}
