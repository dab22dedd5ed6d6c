/*
 * Edits one label field of an exhibit sticker: it offers option lists for content type,
 * exhibit-number source, font family and font size, and keeps a chosen option or flag for each.
 * The constructor seeds those choices from the item's current values. Each setter first asks
 * Notifier.SetProperty whether the value changed, then writes the choice back into the item or its
 * text format and raises notifications for the flags that depend on it. The number-source and
 * font-family setters refresh the owner's preview at once. The item's Changed event, hooked in
 * BindItem and released in UnbindItem, triggers the owner's throttled refresh.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;

namespace OblaRo.ViewModels;

public class ExhibitLabelFieldViewModel : ItemViewModel<ExhibitLabelField>
{
    /// <summary>
    /// Backing field for SelectedContent; it starts as the ContentOptions entry matching
    /// item.Content, or null if no entry matches.
    /// </summary>
    private Option<ExhibitLabelContent>? _selectedContent;
    /// <summary>
    /// Shared point sizes: 6 to 16 in steps of 1, then 18, 20, 22, 24, 28 and 32, for 17 entries in
    /// all.
    /// </summary>
    private static Options<float> DefaultFontSizes { get; }

    static ExhibitLabelFieldViewModel()
    {
        DefaultFontSizes =
        [
            Option.Create<float>(6),
            Option.Create<float>(7),
            Option.Create<float>(8),
            Option.Create<float>(9),
            Option.Create<float>(10),
            Option.Create<float>(11),
            Option.Create<float>(12),
            Option.Create<float>(13),
            Option.Create<float>(14),
            Option.Create<float>(15),
            Option.Create<float>(16),
            Option.Create<float>(18),
            Option.Create<float>(20),
            Option.Create<float>(22),
            Option.Create<float>(24),
            Option.Create<float>(28),
            Option.Create<float>(32),
        ];
    }

    /// <summary>
    /// A row for <paramref name="item"/> in the sticker editor <paramref name="owner"/>. The
    /// selections start from the item's own values, without refreshing the preview.
    /// </summary>
    public ExhibitLabelFieldViewModel(ExhibitLabelField item, ExhibitStickerViewModel owner)
        : base(item, owner.ViewModelContext)
    {
        Owner = owner;
        // Every ExhibitLabelContent value becomes an option, labelled by Label.
        ContentOptions = [.. Enum.GetValues<ExhibitLabelContent>().Select(v => Option.Create(Label(v), v))];
        // None is left out, so an item whose ExhibitNumberContent is None starts with a null
        // selection.
        ExhibitNumberContentOptions = [.. Enum.GetValues<ExhibitNumberContent>()
            .Where(v => v != ExhibitNumberContent.None)
            .Select(v => Option.Create(Label(v), v))];
        // Options show the display name but carry the persisted name, which is what gets matched
        // and stored.
        FontFamilyOptions = [.. FontFamily.Selectable.Select(f => new Option<string>(f.DisplayName, f.PersistedName))];
        // Both lists refer to the one static instance shared by every row.
        FontSizes = DefaultFontSizes;
        BlankFontSizes = DefaultFontSizes;

        // The backing fields are assigned directly rather than through the setters, so nothing is
        // written back to the item and no notifications are raised.
        var format = item.TextStyle.Format;
        _selectedContent = ContentOptions.FirstOrDefault(o => o.Value == item.Content);
        _selectedExhibitNumberContent = ExhibitNumberContentOptions.FirstOrDefault(o => o.Value == item.ExhibitNumberContent);
        _selectedFontFamily = FontFamilyOptions.FirstOrDefault(o => o.Value == format.FontFamily);
        // The match uses exact float equality, so a stored size such as 17, which is not in the
        // list, leaves the selection null.
        _selectedFontSize = FontSizes.FirstOrDefault(o => o.Value == format.FontSize);
        _isBold = format.Weight == Drawing.TextWeight.Bold;
        _isItalic = format.IsItalic;
    }

    /// <summary>"Case Name", "Media ID": the enum name split into words.</summary>
    private static string Label(Enum value) => value.Humanize(LetterCasing.Title).Replace("Id", "ID");

    /// <summary>
    /// Binds to the item and subscribes to its <see cref="ExhibitLabelField.Changed"/>
    /// event so edits refresh this row's prefix/suffix state and the preview.
    /// </summary>
    protected override void BindItem(ExhibitLabelField item)
    {
        base.BindItem(item);
        item.Changed += Item_Changed;
    }

    /// <summary>
    /// HasPrefix and HasSuffix read the item directly, so they are re-raised on any item change;
    /// the refresh uses the throttled variant rather than RefreshPreview.
    /// </summary>
    private void Item_Changed(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(HasPrefix));
        OnPropertyChanged(nameof(HasSuffix));
        Owner.RefreshPreviewThrottled();
    }

    /// <summary>
    /// Detaching the handler stops a released item from still updating this row and the owner's
    /// preview.
    /// </summary>
    protected override void UnbindItem(ExhibitLabelField item)
    {
        base.UnbindItem(item);
        item.Changed -= Item_Changed;
    }

    public Options<ExhibitLabelContent> ContentOptions { get; }
    public Options<ExhibitNumberContent> ExhibitNumberContentOptions { get; }
    public Options<string> FontFamilyOptions { get; }
    public Options<float> FontSizes { get; }
    public Options<float> BlankFontSizes { get; }

    /// <summary>
    /// These four flags all read false while SelectedContent is null; only the SelectedContent
    /// setter raises their change notifications.
    /// </summary>
    public bool IsBlankSelected => SelectedContent?.Value == ExhibitLabelContent.Blank;
    public bool IsCaseNameSelected => SelectedContent?.Value == ExhibitLabelContent.CaseName;
    public bool IsCustomTextSelected => SelectedContent?.Value == ExhibitLabelContent.CustomText;
    public bool IsExhibitNumberSelected => SelectedContent?.Value == ExhibitLabelContent.ExhibitNumber;

    /// <summary>
    /// These four flags follow SelectedExhibitNumberContent and are all false when it is null.
    /// </summary>
    public bool IsExhibitNumberUsingDocName => SelectedExhibitNumberContent?.Value == ExhibitNumberContent.Name;

    public bool IsExhibitNumberUsingDocID => SelectedExhibitNumberContent?.Value == ExhibitNumberContent.MediaId;

    public bool IsExhibitNumberUsingDocBates => SelectedExhibitNumberContent?.Value == ExhibitNumberContent.BatesNumber;

    public bool IsExhibitNumberIncremented => SelectedExhibitNumberContent?.Value == ExhibitNumberContent.IncrementedNumber;

    /// <summary>
    /// True when this field is configured with non-empty prepend (prefix) text.
    /// </summary>
    public bool HasPrefix => !string.IsNullOrEmpty(this.Item.PrependValue);

    /// <summary>
    /// True when this field is configured with non-empty append (suffix) text.
    /// </summary>
    public bool HasSuffix => !string.IsNullOrEmpty(this.Item.AppendValue);

    public ExhibitStickerViewModel Owner { get; }

    public Option<ExhibitNumberContent>? SelectedExhibitNumberContent
    {
        get => _selectedExhibitNumberContent;
        set
        {
            // An unchanged value returns here, skipping the item write and the preview refresh.
            if (!Notifier.SetProperty(ref _selectedExhibitNumberContent, value, false)) return;

            // A null selection clears the choice but leaves the item's stored value as it was.
            if (value is not null)
                Item.ExhibitNumberContent = value.Value;

            OnPropertyChanged(nameof(IsExhibitNumberIncremented));
            OnPropertyChanged(nameof(IsExhibitNumberUsingDocBates));
            OnPropertyChanged(nameof(IsExhibitNumberUsingDocID));
            OnPropertyChanged(nameof(IsExhibitNumberUsingDocName));
            // The returned task is not awaited; any fault is passed to HandleFaulted under the
            // ViewModel log aspect.
            Owner.RefreshPreview()
                 .HandleFaulted(LogAspect.ViewModel);

            OnPropertyChanged();
        }
    }

    public Option<string>? SelectedFontFamily
    {
        get => _selectedFontFamily;
        set
        {
            if (!Notifier.SetProperty(ref _selectedFontFamily, value, false)) return;

            if (value is not null)
            {
                Item.TextStyle.Format.FontFamily = value.Value;
                // Unlike the font-size setter, this one also calls RaiseFormatPropertyChanged on
                // the text style and refreshes the preview.
                Item.TextStyle.RaiseFormatPropertyChanged();
            }

            Owner.RefreshPreview()
                 .HandleFaulted(LogAspect.ViewModel);

            OnPropertyChanged();
        }
    }

    public Option<ExhibitLabelContent>? SelectedContent
    {
        get => _selectedContent;
        set
        {
            // This setter does not call RefreshPreview; any refresh comes only from the item's
            // Changed event.
            if (!Notifier.SetProperty(ref _selectedContent, value, false)) return;

            if (value is not null)
                Item.Content = value.Value;

            OnPropertyChanged(nameof(IsBlankSelected));
            OnPropertyChanged(nameof(IsCaseNameSelected));
            OnPropertyChanged(nameof(IsCustomTextSelected));
            OnPropertyChanged(nameof(IsExhibitNumberSelected));

            OnPropertyChanged();
        }
    }

    public Option<float>? SelectedFontSize
    {
        get => _selectedFontSize;
        set
        {
            // This setter writes the size without a format notification or a preview refresh.
            if (!Notifier.SetProperty(ref _selectedFontSize, value, false)) return;

            if (value is not null)
                Item.TextStyle.Format.FontSize = value.Value;

            OnPropertyChanged();
        }
    }

    public bool IsBold
    {
        get => _isBold;
        set
        {
            if (!Notifier.SetProperty(ref _isBold, value, false)) return;

            // True maps to Bold and false to Normal.
            var weight = value ? Drawing.TextWeight.Bold : Drawing.TextWeight.Normal;
            Item.TextStyle.Format.Weight = weight;

            // A change notification for Item prompts bindings on the item to re-read it after the
            // format change.
            OnPropertyChanged(nameof(Item));
            OnPropertyChanged();
        }
    }

    public bool IsItalic
    {
        get => _isItalic;
        set
        {
            if (!Notifier.SetProperty(ref _isItalic, value, false)) return;

            Item.TextStyle.Format.IsItalic = value;

            OnPropertyChanged(nameof(Item));
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// This value lives only in the view model and is never written into the item.
    /// </summary>
    public int LabelNumber
    {
        get => _labelNumber;
        set
        {
            if (!Notifier.SetProperty(ref _labelNumber, value, false)) return;

            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Backing fields for the properties above; the constructor sets every one except _labelNumber,
    /// which stays 0.
    /// </summary>
    private Option<ExhibitNumberContent>? _selectedExhibitNumberContent;
    private Option<float>? _selectedFontSize;
    private Option<string>? _selectedFontFamily;
    private bool _isBold;
    private bool _isItalic;
    private int _labelNumber;
}
