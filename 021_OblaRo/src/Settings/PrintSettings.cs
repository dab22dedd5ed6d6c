/*
 * Stores print-job and preview options as change-notifying properties, each written through
 * Notifier.SetProperty. Setters for options that change what the preview shows also raise
 * PreviewSettingChanged and then call OnPropertyChanged. A preview can therefore redraw by
 * listening to one event instead of filtering property names. SetDefaults resets the template
 * list, the current template, the field list built from it and a few flags. CopyTo refills the
 * destination's template and field lists with clones and assigns every other option directly.
 */
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Spatial;

namespace OblaRo.Settings;

public class PrintSettings : Settings<PrintSettings>
{
	/// <summary>
	/// Raised before OnPropertyChanged, and only when a preview-affecting setter actually stores a
	/// new value. Setters that find the value unchanged return before raising it.
	/// </summary>
	public event EventHandler? PreviewSettingChanged;

	public override void SetDefaults()
	{
		Margins = new(48);

		// Order matters here: Template must be set before Fields is filled, because Fields is
		// built from Template.Fields. Filling Fields first would copy the previous template's
		// fields.
		Templates.SetItems(PrintTemplate.Defaults);
		Template = PrintTemplate.Default;

		// Fields is a separate list from Template.Fields. Its items come from
		// SelectClonesToReadOnly with deepCopy false.
		Fields.SetItems(
			Template.Fields
				.SelectClonesToReadOnly(deepCopy: false)
		);

		// Copies the current FontSizeSmall value, which is 22 unless it was changed, because
		// SetDefaults does not reset the font presets. SelectedFontSize is a float copy, so later
		// changes to FontSizeSmall do not move it.
		SelectedFontSize = FontSizeSmall;

		IncludeOnlyAnnotations = false;

		// Only the members assigned in this method are reset. Printer, paper size, copy count and
		// the other options keep their current values.
		NewJobPerDocument = false;
		NewJobPerNotebook = false;
	}

	public override void CopyTo(PrintSettings destination, bool deepCopy = false)
	{
		// Templates and Fields are refilled through SetItems with clones made using the caller's
		// deepCopy flag, and Template is cloned on its own. Each instance keeps its own
		// ObservableList objects; only their items are replaced.
		IReadOnlyArray<PrintTemplate> templates = Templates.ReadOnly.SelectClonesToReadOnly(deepCopy);
		destination.Templates.SetItems(templates);
		destination.Template = Template.Clone(deepCopy);
		destination.Fields.SetItems(Fields.ReadOnly.SelectClonesToReadOnly(deepCopy));

		// The remaining options are assigned directly, without consulting deepCopy.
		// Preview-affecting setters on the destination raise the destination's own
		// PreviewSettingChanged.
		destination.Printer = Printer;
		destination.PaperSizeInches = PaperSizeInches;
		destination.AutoRotate = AutoRotate;
		destination.CopyCount = CopyCount;
		destination.IsDoubleSided = IsDoubleSided;
		destination.IsCollated = IsCollated;
		destination.IsFirstPageOnly = IsFirstPageOnly;
		destination.IncludeSlipSheets = IncludeSlipSheets;
		destination.IncludeSubnotebooks = IncludeSubnotebooks;
		destination.FontSizeLarge = FontSizeLarge;
		destination.FontSizeMedium = FontSizeMedium;
		destination.FontSizeSmall = FontSizeSmall;
		destination.FontSizeTiny = FontSizeTiny;
		destination.MaxIncludedBarcodeSegments = MaxIncludedBarcodeSegments;
		destination.Margins = Margins;
		destination.IncludeNestedAnnotations = IncludeNestedAnnotations;
		destination.IncludeOnlyAnnotations = IncludeOnlyAnnotations;
		destination.SelectedFontSize = SelectedFontSize;

		destination.NewJobPerDocument = NewJobPerDocument;
		destination.NewJobPerNotebook = NewJobPerNotebook;
	}

	/// <summary>
	/// Get-only, so SetDefaults and CopyTo replace the items rather than the list object.
	/// </summary>
	public ObservableList<PrintTemplate> Templates { get; } = new();
	public PrintTemplate Template
	{
		get => _template;
		set => Notifier.SetProperty(ref _template, value);
	}
	private PrintTemplate _template = PrintTemplate.Default;

	public ObservableList<LabelField> Fields { get; } = new();

	public string Printer
	{
		get => _printer;
		set => Notifier.SetProperty(ref _printer, value);
	}
	private string _printer = string.Empty;

	public Size PaperSizeInches
	{
		get => _paperSizeInches;
		set
		{
			// On an unchanged value the setter returns without raising PreviewSettingChanged or
			// calling OnPropertyChanged. Every preview-affecting setter below follows this
			// pattern.
			if (!Notifier.SetProperty(ref _paperSizeInches, value, out Size _))
				return;

			Notifier.RaiseEvent(PreviewSettingChanged);
			OnPropertyChanged();
		}
	}
	/// <summary>
	/// Defaults to 8.5 by 11 inches, US Letter.
	/// </summary>
	private Size _paperSizeInches = new(8.5f, 11f);

	public bool AutoRotate
	{
		get => _autoRotate;
		set
		{
			if (!Notifier.SetProperty(ref _autoRotate, value, out bool _))
				return;

			Notifier.RaiseEvent(PreviewSettingChanged);
			OnPropertyChanged();
		}
	}
	private bool _autoRotate;

	public int CopyCount
	{
		get => _copyCount;
		set => Notifier.SetProperty(ref _copyCount, value);
	}
	/// <summary>
	/// Defaults to one copy; nothing here bounds the value.
	/// </summary>
	private int _copyCount = 1;

	public bool IsDoubleSided
	{
		get => _isDoubleSided;
		set => Notifier.SetProperty(ref _isDoubleSided, value);
	}
	private bool _isDoubleSided;

	public bool IsCollated
	{
		get => _isCollated;
		set => Notifier.SetProperty(ref _isCollated, value);
	}
	private bool _isCollated = true;

	public bool IsFirstPageOnly
	{
		get => _isFirstPageOnly;
		set
		{
			if (!Notifier.SetProperty(ref _isFirstPageOnly, value, out bool _))
				return;

			Notifier.RaiseEvent(PreviewSettingChanged);
			OnPropertyChanged();
		}
	}
	private bool _isFirstPageOnly;

	public bool IncludeSlipSheets
	{
		get => _includeSlipSheets;
		set
		{
			if (!Notifier.SetProperty(ref _includeSlipSheets, value, out bool _))
				return;

			Notifier.RaiseEvent(PreviewSettingChanged);
			OnPropertyChanged();
		}
	}
	private bool _includeSlipSheets;

	public bool IncludeSubnotebooks
	{
		get => _includeSubnotebooks;
		set
		{
			if (!Notifier.SetProperty(ref _includeSubnotebooks, value, out bool _))
				return;

			Notifier.RaiseEvent(PreviewSettingChanged);
			OnPropertyChanged();
		}
	}
	private bool _includeSubnotebooks = true;

	public bool IncludeNestedAnnotations
	{
		get => _includeNestedAnnotations;
		set
		{
			if (!Notifier.SetProperty(ref _includeNestedAnnotations, value, out bool _))
				return;

			Notifier.RaiseEvent(PreviewSettingChanged);
			OnPropertyChanged();
		}
	}
	private bool _includeNestedAnnotations;

	public bool IncludeOnlyAnnotations
	{
		get => _includeOnlyAnnotations;
		set
		{
			if (!Notifier.SetProperty(ref _includeOnlyAnnotations, value, out bool _))
				return;

			Notifier.RaiseEvent(PreviewSettingChanged);
			OnPropertyChanged();
		}
	}
	private bool _includeOnlyAnnotations;

	public float FontSizeLarge
	{
		get => _fontSizeLarge;
		set => Notifier.SetProperty(ref _fontSizeLarge, value);
	}
	/// <summary>
	/// The four font-size presets default to 44, 32, 22 and 12. SetDefaults selects the small one.
	/// </summary>
	private float _fontSizeLarge = 44;

	public float FontSizeMedium
	{
		get => _fontSizeMedium;
		set => Notifier.SetProperty(ref _fontSizeMedium, value);
	}
	private float _fontSizeMedium = 32;

	public float FontSizeSmall
	{
		get => _fontSizeSmall;
		set => Notifier.SetProperty(ref _fontSizeSmall, value);
	}
	private float _fontSizeSmall = 22;

	public float FontSizeTiny
	{
		get => _fontSizeTiny;
		set => Notifier.SetProperty(ref _fontSizeTiny, value);
	}
	private float _fontSizeTiny = 12;

	public float SelectedFontSize
	{
		get => _selectedFontSize;
		set => Notifier.SetProperty(ref _selectedFontSize, value);
	}
	/// <summary>
	/// Zero until SetDefaults assigns it from FontSizeSmall.
	/// </summary>
	private float _selectedFontSize;

	public int MaxIncludedBarcodeSegments
	{
		get => _maxIncludedBarcodeSegments;
		set
		{
			if (!Notifier.SetProperty(ref _maxIncludedBarcodeSegments, value, out int _))
				return;

			Notifier.RaiseEvent(PreviewSettingChanged);
			OnPropertyChanged();
		}
	}
	/// <summary>
	/// Defaults to 4; the value is not range-checked.
	/// </summary>
	private int _maxIncludedBarcodeSegments = 4;

	public bool NewJobPerDocument
	{
		get => _newJobPerDocument;
		set
		{
			if (!Notifier.SetProperty(ref _newJobPerDocument, value, out bool _))
				return;

			Notifier.RaiseEvent(PreviewSettingChanged);
			OnPropertyChanged();
		}
	}
	private bool _newJobPerDocument;

	public bool NewJobPerNotebook
	{
		get => _newJobPerNotebook;
		set
		{
			if (!Notifier.SetProperty(ref _newJobPerNotebook, value, out bool _))
				return;

			Notifier.RaiseEvent(PreviewSettingChanged);
			OnPropertyChanged();
		}
	}
	private bool _newJobPerNotebook;

	public Thickness Margins
	{
		get => _margins;
		set => Notifier.SetProperty(ref _margins, value);
	}
	private Thickness _margins;
}
