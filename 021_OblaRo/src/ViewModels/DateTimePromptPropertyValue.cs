/*
 * Edits a date-and-time field only through a popup dialog, not as typed text, keeping stored
 * values in UTC and showing them in local time. The constructor formats the field's current value
 * as local text for the display string. ShowPopupEditor runs only for IMediaRecord records: it
 * seeds the dialog from AdmittedOn, converted to local time, and passes the chosen value back to
 * UTC through SetValue.
 */
using System.Globalization;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels;

public class DateTimePromptPropertyValue : WriteablePropertyValue
{
    public DateTimePromptPropertyValue(string name, DataField field, IRecord record, PropertiesViewModel vm)
        : base(name, GetValueString(field, record), field, record, vm)
    {
        this.HasPopupEditor = true;

        this.ShowPopupCaption = "Edit Date and Time";
        this.CanEditAsText = false;
    }

    public override async Task ShowPopupEditor()
    {
        // If the case context cannot be held, the dialog is never shown; a held context is
        // released in the finally block.
        if (!this.ViewModelContext.Case.TryHold(out var caseContext))
        {
            return;
        }

        try
        {
            if (this.Record is IMediaRecord m)
            {
                var vm = this.ViewModel.CreateDateTimePrompt();
                // A record with no AdmittedOn opens the dialog at the current local time.
                vm.DateTimeValue = m.AdmittedOn?.ToLocalTime() ?? DateTime.Now;
                vm.DisplayName = "Edit Date and Time";
                vm.Prompt = "Please enter a date and time:";
                var ret = await vm.ShowDialog();
                if (ret == DialogResult.Yes)
                {
                    await this.SetValue(vm.DateTimeValue.ToUniversalTime());
                }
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

    /// <summary>
    /// A string with no offset is read as local time, and unparseable text yields null.
    /// </summary>
    protected sealed override object? ConvertValueFromString(string? value)
        => DateTime.TryParse(value, null, DateTimeStyles.AssumeLocal, out var dt)
               ? dt
               : null;

    protected sealed override string ConvertValueToString(object? value)
        => value is DateTime dt
               ? dt.ToLocalTime().ToString()
               : string.Empty;

    /// <summary>
    /// Static because it runs inside the base constructor call, before the instance exists.
    /// </summary>
    protected static string GetValueString(DataField field, IRecord record)
        => (field.GetValue(record) as DateTime?)?.ToLocalTime().ToString()
            ?? string.Empty;
}
