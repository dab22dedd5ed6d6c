/*
 * Binds a displayed property to a DataField of a record. The Value getter always reads the field
 * live. The setter converts the text and starts SetValue without waiting for it. SetValue skips
 * read-only or unchanged values, validates the new value, writes the field, asks
 * PropertiesViewModel to save RecordToSave, and puts the old value back if the save fails.
 * RefreshValue writes the field without validating or saving.
 */
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.ViewModels;

public partial class WriteablePropertyValue : PropertyValue
{
    public WriteablePropertyValue(string name, DataField field, IRecord record, PropertiesViewModel vm)
        : this(name, default(string), field, record, vm)
    {
    }

    /// <summary>
    /// A value shown as <paramref name="value"/> that edits <paramref name="field"/> of
    /// <paramref name="record"/>; it is writeable, as text, unless the field is read-only.
    /// </summary>
    protected WriteablePropertyValue(string name, string? value, DataField field, IRecord record, PropertiesViewModel vm)
        : base(name, value)
    {
        this.Field = field;
        this.Record = record;
        this.ViewModel = vm;
        // A null field counts as not writeable, because the null-conditional result is not false.
        this.IsWriteable = field?.IsReadOnly == false;
        this.CanEditAsText = this.IsWriteable;
    }

    public virtual Task ShowPopupEditor()
        => Task.CompletedTask;

    public void RefreshValue(string? value)
    {
        // Returns for a null field as well as a read-only one.
        if (this.Field?.IsReadOnly != false)
        {
            return;
        }

        if (this.Value != value)
        {
            // Unlike SetValue, this skips Validate and saving.
            this.Field.SetValue(this.Record, this.ConvertValueFromString(value));
        }
        this.OnPropertyChanged(nameof(this.Value));
    }

    protected virtual Task<bool> Validate(object? value)
        => Task.FromResult(true);

    protected virtual string ConvertValueToString(object? value)
        => value?.ToString() ?? string.Empty;

    protected virtual object? ConvertValueFromString(string? value)
        => value;

    protected virtual IRecord RecordToSave
        => this.Record;

    protected async Task SetValue(object? value)
    {
        if (this.Field?.IsReadOnly != false)
        {
            return;
        }

        var previous = this.Field.GetValue(this.Record);
        var doSave = !Equals(previous, value);
        // For example, a string field that was null and receives "  " is left unchanged and not
        // saved.
        if (this.Field.Type == typeof(string) && string.IsNullOrEmpty(previous as string) && string.IsNullOrWhiteSpace(value as string))
        {
            doSave = false;
        }
        if (doSave)
        {
            // Validate value
            if (await this.Validate(value))
            {
                // Value is valid, proceed with saving

                var didSave = false;
                try
                {
                    this.Field.SetValue(this.Record, value);

                    // A false result or an exception leaves didSave false, which triggers the
                    // restore below.
                    didSave = await this.ViewModel.SaveChanges(this.RecordToSave);
                }
                catch (Exception)
                {
                    // SetValue should not throw
                }
                finally
                {
                    if (!didSave)
                    {
                        // restore to previous value on failure
                        this.Field.SetValue(this.Record, previous);
                    }
                }
            }
        }

        // Raised even when nothing was saved, so the view re-reads and shows the field's actual
        // value.
        this.OnPropertyChanged(nameof(this.Value));
    }

    protected PropertiesViewModel ViewModel { get; }
    protected IViewModelContext ViewModelContext => this.ViewModel.ViewModelContext;

    public IRecord Record { get; }

    public DataField Field { get; }

    public sealed override string Value
    {
        get => this.ConvertValueToString(this.Field.GetValue(this.Record)) ?? string.Empty;
        // The setter returns before validation and saving finish.
        set => this.SetValue(this.ConvertValueFromString(value)).HandleFaulted();
    }
}
