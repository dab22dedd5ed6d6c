/*
 * Applies one text edit to a chosen field across a list of items: adding text before and after,
 * find and replace, sequential numbering, or clearing. Each edit setting refreshes ExampleText, a
 * preview built from the first three items, and OnViewAppearing resets numbering to 1. On Yes,
 * edits to an ID field are first replayed and checked for valid format, uniqueness within the
 * batch and clashes with media already in the case database. Only if those checks pass are the new
 * values written on the main thread. Items and Field must be set before the dialog is shown,
 * because nothing refreshes the preview when they change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IBatchEditViewModel) })]
public class BatchEditViewModel : CaseScopedDialogViewModel, IBatchEditViewModel
{
    public BatchEditViewModel(ICaseContext caseContext, IViewModelContext viewModelContext)
        : base( caseContext, viewModelContext )
    {
        EditModes = ReadOnlyArray.AsReadOnlyArray(
            Option.Create( "Add Text", BatchEditMode.AddText ),
            Option.Create( "Replace Text", BatchEditMode.ReplaceText ),
            Option.Create( "Format", BatchEditMode.Format ),
            Option.Create( "Clear All", BatchEditMode.ClearAll )
        );
        // Add Text becomes the initial mode. The setter's preview refresh returns early here,
        // because Items is still null.
        SelectedEditMode = EditModes[ 0 ];
    }

    #region Public/Protected Methods

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();
        FormatBeginNumber = 1;
        // Called directly because the FormatBeginNumber setter does not refresh when the value is
        // already 1.
        RefreshExample();
    }

    protected override async Task<bool> ValidateYesResult()
    {
        if (!await base.ValidateYesResult()) return false;
        // ID checks run only after the base validation passes, and only when the chosen field is
        // named ID and the checks have not been suppressed.
        if( !SuppressIDValidation && IsFieldId && !await ValidateIds())
            return false;
        return true;
    }

    /// <summary>
    /// Prevents the items from being edited with IDs that are invalid or conflicting
    /// </summary>
    protected async Task<bool> ValidateIds()
    {
        var items = Items?.OfType<IL1Media>().ToReadOnly();
        if( !IsFieldId || items == null ) return true;

        // Find all edited IDs
        var idMap = new Dictionary<DatabaseId, MediaId>();
        // A separate counter that starts at FormatBeginNumber numbers the items in Format mode, as
        // OnYesResult does, so no real value is changed during validation.
        var sn = FormatBeginNumber;
        foreach( var item in items )
        {
            // Each item needs a distinct DatabaseId, because Dictionary.Add throws on a repeated
            // key.
            idMap.Add( item.DatabaseId, new MediaId( EditValue( FieldOf( item )?.GetValue( item )?.ToString(), ref sn ) ) );
        }

        // Ensure all IDs are valid
        var badIds = new List<string>();
        foreach( var idp in idMap )
        {
            // Deposition items are left out of the format check only; they still take part in the
            // uniqueness and database checks.
            if( idp.Key.Is<Deposition>() ) continue;
            if( !BarcodeHelper.IsValidId( idp.Value.ToString() ) ) badIds.Add(idp.Value.ToString());
        }
        if( badIds.Count > 0 )
        {
            var badIdsMsg = badIds.Join( Str.Nl, 5 );
            var message = NavigationService.CreateMessageDialog();
            message.Title = "Invalid IDs";
            message.Message = $"The following IDs aren't valid and can't be set:{Str.Nl2}{badIdsMsg}";
            message.Icon = MessageBoxIcon.Error;
            await message.ShowDialog();
            return false;
        }

        var editedDatabaseIds = idMap.Keys.ToReadOnly();
        var editedIds = idMap.Values.ToReadOnly();

        // Ensure none of the edited ids are the same
        var uniqIdsCount = editedIds.Select( m => m.ToString() ).Distinct( IdComparer.Default ).Count();
        if( editedIds.Count != uniqIdsCount )
        {
            var message = NavigationService.CreateMessageDialog();
            message.Title = "ID Conflict";
            message.Message = $"There are conflicting IDs which can't be assigned.{Str.Nl2}All IDs must be unique.";
            message.Icon = MessageBoxIcon.Error;
            await message.ShowDialog();
            return false;
        }

        // Ensure the IDs aren't already used by something else in the database
        var hasDbConflict = false;
        var repo = CaseContext.Repository;
        using( var q = await repo.OpenRead() )
        {
            // This finds every media record that already holds one of the new IDs, including
            // records in this batch.
            var existing = await q.FindByMediaId( editedIds );
            var exList = existing.ToList();
            // The loop walks the query result while removing from the exList copy, so the
            // collection being enumerated is never changed. Records in the batch are removed
            // because they are receiving new IDs themselves. Example: X now has "A" and the batch
            // gives Y "A" and X "B"; X is found but removed, so there is no conflict.
            foreach( var media in existing )
            {
                var dbId = media.DatabaseId;
                if( editedDatabaseIds.Contains( dbId ) ) exList.Remove( media );
            }
            if( exList.Count > 0 ) hasDbConflict = true;
        }
        if( hasDbConflict )
        {
            var message = NavigationService.CreateMessageDialog();
            message.Title = "ID Conflict";
            message.Message = $"One or more IDs are already assigned to other media.{Str.Nl2}All IDs must be unique.";
            message.Icon = MessageBoxIcon.Error;
            await message.ShowDialog();
            return false;
        }
        return true;
    }

    protected override async Task OnYesResult()
    {
        // The counter restarts at FormatBeginNumber, so the numbers written match those shown in
        // ExampleText.
        var i = FormatBeginNumber;
        var items = Items;
        if( items != null )
        {
            // Values are read and written on the main thread dispatcher. The base result runs only
            // after the dispatched writes have completed.
            await OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked( () =>
            {
                foreach( var t in items )
                {
                    var field = FieldOf( t );
                    var newValue = EditValue(field?.GetValue( t )?.ToString(), ref i);
                    // Items with no matching field are skipped, but they still pass through
                    // EditValue, so in Format mode they use up a number.
                    field?.SetValue( t, newValue );
                }
            } );
        }
        await base.OnYesResult();
    }

    #endregion

    #region Private Methods

    private void RefreshExample()
    {
        var items = Items;
        if( items == null || items.Count == 0 ) return;
        var i = FormatBeginNumber;
        // Only the first three items are previewed, each advancing the shared counter as the real
        // edit would.
        var exampleItems = items.Take( 3 ).ToArray();
        var exText = string.Empty;
        exText = string.Join( ", ", exampleItems.Select( t => EditValue(FieldOf( t )?.GetValue( t )?.ToString(), ref i) )
            .Where( t => !string.IsNullOrWhiteSpace( t ) ) );
        // Example: FormatText "Box", a begin number of 1 and five items give "Box1, Box2,
        // Box3...". Results that are blank, such as those from Clear All, are dropped, and when
        // none remain the ellipsis is left off as well.
        if( ( Items?.Count ?? 0 ) > 3 && !string.IsNullOrWhiteSpace( exText ) )
            exText += "...";
        ExampleText = exText;
    }

    // Turns one current value into its edited form for the selected mode. In Format mode it also
    // advances number, so it has to be called once per item, in item order.
    private string EditValue(string value, ref int number)
    {
        // Null becomes empty, so even the fallthrough cases return a non-null string.
        value ??= string.Empty;
        switch (SelectedEditMode?.Value)
        {
            case BatchEditMode.AddText:
                // Null before or after text adds nothing, because C# string concatenation treats
                // null as empty.
                return AddTextBefore + value + AddTextAfter;
            case BatchEditMode.ReplaceText:
                // With an empty search text, the value is returned unchanged.
                if (string.IsNullOrEmpty(ReplaceTextFind)) break;
                StringComparison sc;
                if(IsReplaceCaseSensitive) sc = StringComparison.Ordinal;
                else sc = StringComparison.OrdinalIgnoreCase;
                var rvalue = ReplaceTextReplacement ?? string.Empty;
                if( OnlyReplaceFirstInstance )
                {
                    var i = value.IndexOf( ReplaceTextFind, sc );
                    if (i < 0) return value;
                    // Only the first match is spliced out. Example: "a-b-c" with find "-" and
                    // replacement "+" gives "a+b-c".
                    return string.Concat(value.AsSpan(0, i), rvalue.AsSpan(), value.AsSpan(i + ReplaceTextFind.Length));
                }
                else
                {
                    return value.Replace( ReplaceTextFind, rvalue, sc );
                }
            case BatchEditMode.Format:
                // The original value is ignored, and the text becomes FormatText followed by the
                // running number; a null FormatText leaves just the number.
                value = FormatText + number;
                number++;
                return value;
            case BatchEditMode.ClearAll:
                return string.Empty;
        }
        return value;
    }

    // Records of different types have different fields: each item is read and written through
    // its own field of the chosen field's name.
    private IValueProvider<string> FieldOf( object item ) =>
        item is ISerializable record ? record.DataFields.Find( Field?.Name ) as IValueProvider<string> : Field;

    // The match is case-insensitive, and with no Field or no field name the result is false.
    private bool IsFieldId => Field?.Name?.Equals( "ID", StringComparison.OrdinalIgnoreCase ) ?? false;

    #endregion

    #region Data

    private string _exampleText;
    public string ExampleText
    {
        get { return _exampleText; }
        set { Notifier.SetProperty( ref _exampleText, value ); }
    }

    // A plain property: setting it raises no notification and does not refresh ExampleText.
    public IReadOnlyArray<object> Items { get; set; }

    public IReadOnlyArray<Option<BatchEditMode>> EditModes { get; }

    private Option<BatchEditMode> _selectedEditMode;
    public Option<BatchEditMode> SelectedEditMode
    {
        get { return _selectedEditMode; }
        set
        {
            if( !Notifier.SetProperty( ref _selectedEditMode, value ) ) return;
            RefreshExample();
            OnPropertyChanged( nameof( IsModeAddText ) );
            OnPropertyChanged( nameof( IsModeReplaceText ) );
            OnPropertyChanged( nameof( IsClearAll ) );
            OnPropertyChanged( nameof( IsModeFormat ) );
            OnPropertyChanged( nameof( SelectedEditMode ) );
        }
    }

    public bool IsModeAddText => SelectedEditMode?.Value == BatchEditMode.AddText;
    public bool IsModeReplaceText => SelectedEditMode?.Value == BatchEditMode.ReplaceText;
    public bool IsClearAll => SelectedEditMode?.Value == BatchEditMode.ClearAll;
    public bool IsModeFormat => SelectedEditMode?.Value == BatchEditMode.Format;

    private string _addTextBefore;
    public string AddTextBefore
    {
        get { return _addTextBefore; }
        set
        {
            if( !Notifier.SetProperty( ref _addTextBefore, value ) ) return;
            RefreshExample();
            OnPropertyChanged( nameof( AddTextBefore ) );
        }
    }

    private string _addTextAfter;
    public string AddTextAfter
    {
        get { return _addTextAfter; }
        set
        {
            if( !Notifier.SetProperty( ref _addTextAfter, value ) ) return;
            RefreshExample();
            OnPropertyChanged( nameof( AddTextAfter ) );
        }
    }

    private string _replaceTextFind;
    public string ReplaceTextFind
    {
        get { return _replaceTextFind; }
        set
        {
            if( !Notifier.SetProperty( ref _replaceTextFind, value ) ) return;
            RefreshExample();
            OnPropertyChanged( nameof( ReplaceTextFind ) );
        }
    }

    private string _replaceTextReplacement;
    public string ReplaceTextReplacement
    {
        get { return _replaceTextReplacement; }
        set
        {
            if( !Notifier.SetProperty( ref _replaceTextReplacement, value ) ) return;
            RefreshExample();
            OnPropertyChanged( nameof( ReplaceTextReplacement ) );
        }
    }

    private bool _isReplaceCaseSensitive;
    public bool IsReplaceCaseSensitive
    {
        get { return _isReplaceCaseSensitive; }
        set
        {
            if( !Notifier.SetProperty( ref _isReplaceCaseSensitive, value ) ) return;
            RefreshExample();
            OnPropertyChanged( nameof( IsReplaceCaseSensitive ) );
        }
    }

    private bool _onlyReplaceFirstInstance;
    public bool OnlyReplaceFirstInstance
    {
        get { return _onlyReplaceFirstInstance; }
        set
        {
            if( !Notifier.SetProperty( ref _onlyReplaceFirstInstance, value ) ) return;
            RefreshExample();
            OnPropertyChanged( nameof( OnlyReplaceFirstInstance ) );
        }
    }

    private int _formatBeginNumber;
    public int FormatBeginNumber
    {
        get { return _formatBeginNumber; }
        set
        {
            if( !Notifier.SetProperty( ref _formatBeginNumber, value ) ) return;
            RefreshExample();
            OnPropertyChanged( nameof( FormatBeginNumber ) );
        }
    }

    private string _formatText;
    public string FormatText
    {
        get { return _formatText; }
        set
        {
            if( !Notifier.SetProperty( ref _formatText, value ) ) return;
            RefreshExample();
            OnPropertyChanged( nameof( FormatText ) );
        }
    }

    private bool _suppressIDValidation;
    public bool SuppressIDValidation
    {
        get { return _suppressIDValidation; }
        set { Notifier.SetProperty(ref _suppressIDValidation, value); }
    }

    private IValueProvider<string> _field;
    public IValueProvider<string> Field
    {
        get { return _field; }
        set
        {
            if( !Notifier.SetProperty( ref _field, value ) ) return;
            // The title shows "Edit IDs" for the ID field; any other field's name is pluralized
            // and formatted with Humanizer.
            if( IsFieldId )
                DisplayName = "Edit IDs";
            else
                DisplayName = "Edit " + value?.Name?.ToQuantity( 2 ).Humanize().Titleize();
            OnPropertyChanged( nameof( Field ) );
        }
    }

    #endregion
}
