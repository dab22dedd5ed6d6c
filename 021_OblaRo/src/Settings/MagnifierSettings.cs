/*
 * Holds lens-magnifier settings: lens radius, zoom, and several shaping factors for refraction,
 * the flat center and color fringing. SetDefaults builds preset lists for radius and zoom before
 * assigning values. When LensRadius or Zoom changes, every option in its list re-raises
 * IsSelected, so the presets follow the current value. Lens radius is clamped to 40–500, and every
 * fractional factor to 0–1.
 */
namespace OblaRo.Settings;

public class MagnifierSettings : SettingsBase<MagnifierSettings>
{
	/// <summary>
	/// The LensRadius setter enforces these bounds, and all four radius presets (80 to 350) lie
	/// within them.
	/// </summary>
	public const float MinLensRadius = 40;
	public const float MaxLensRadius = 500;

	public override MagnifierSettings CloneEmpty()
	{
		return new MagnifierSettings();
	}

	public override void CopyTo(MagnifierSettings destination, bool deepCopy = false)
	{
		base.CopyTo(destination, deepCopy);
		destination.LensRadius = LensRadius;
		destination.Zoom = Zoom;
		destination.Refraction = Refraction;
		destination.FlatCenter = FlatCenter;
		destination.ColorFringing = ColorFringing;
		destination.FoldsAtRim = FoldsAtRim;
		destination.FringeSaturation = FringeSaturation;
		destination.FringeBrightness = FringeBrightness;
	}

	public override void SetDefaults()
	{
		// The options are built first, so the Zoom and LensRadius assignments below refresh
		// selection on the new option objects.
		InitializeOptions();
		
		Zoom = 2.5f;
		LensRadius = 250;
		Refraction = 0.15f;
		FoldsAtRim = true;
		FlatCenter = 0.75f;
		ColorFringing = 0.25f;
		FringeSaturation = 1;
		FringeBrightness = 1;
	}
	
	void InitializeOptions()
	{
		LensRadiusOptions.SetItems([ new Option<float>("Small", 80, v => LensRadius = v, v => LensRadius.IsEquivalent(v)),
		                             new Option<float>("Medium", 160, v => LensRadius = v, v => LensRadius.IsEquivalent(v)), 
		                             new Option<float>("Large", 250, v => LensRadius = v, v => LensRadius.IsEquivalent(v)), 
		                             new Option<float>("Huge", 350, v => LensRadius = v, v => LensRadius.IsEquivalent(v)) ]);

		// These zoom presets run from 1.5 to 4, and the default 2.5 matches the third one.
		ZoomOptions.SetItems([ new Option<float>("1.5×", 1.5f, v => Zoom = v, v => Zoom.IsEquivalent(v)), 
							   new Option<float>("2×", 2, v => Zoom = v, v => Zoom.IsEquivalent(v)),
							   new Option<float>("2.5×", 2.5f, v => Zoom = v, v => Zoom.IsEquivalent(v)), 
							   new Option<float>("3", 3, v => Zoom = v, v => Zoom.IsEquivalent(v)),
							   new Option<float>("3.5", 3.5f, v => Zoom = v, v => Zoom.IsEquivalent(v)), 
							   new Option<float>("4", 4, v => Zoom = v, v => Zoom.IsEquivalent(v)) ]);
	}

	/// <summary>
	/// The value is clamped before comparison, so 30 is stored as 40 and 600 as 500. If the clamped
	/// value equals the current one, SetProperty reports no change and the options are not
	/// notified. The null checks let the loop skip a missing list or entry.
	/// </summary>
	public float LensRadius { get => _lensRadius; set { if (!Notifier.SetProperty(ref _lensRadius, Math.Clamp(value, MinLensRadius, MaxLensRadius))) return; foreach (var option in LensRadiusOptions ?? []) option?.RaiseIsSelectedPropertyChanged(); } }

	public float Zoom { get => _zoom; set { if (!Notifier.SetProperty(ref _zoom, value)) return; foreach (var option in ZoomOptions ?? []) option?.RaiseIsSelectedPropertyChanged(); } }

	/// <summary>
	/// Like the other fractional factors, 1.2 is stored as 1 and -0.3 as 0.
	/// </summary>
	public float Refraction { get => _refraction; set => Notifier.SetProperty(ref _refraction, Math.Clamp(value, 0, 1)); }

	public float FlatCenter { get => _flatCenter; set => Notifier.SetProperty(ref _flatCenter, Math.Clamp(value, 0, 1)); }

	public float FringeSaturation { get => _fringeSaturation; set => Notifier.SetProperty(ref _fringeSaturation, Math.Clamp(value, 0, 1)); }

	public float FringeBrightness { get => _fringeBrightness; set => Notifier.SetProperty(ref _fringeBrightness, Math.Clamp(value, 0, 1)); }
	
	public bool FoldsAtRim { get => _foldsAtRim; set => Notifier.SetProperty(ref _foldsAtRim, value); }
	
	public float ColorFringing { get => _colorFringing; set => Notifier.SetProperty(ref _colorFringing, Math.Clamp(value, 0, 1)); }

	public Options<float> LensRadiusOptions { get; } = new Options<float>();
	
	public Options<float> ZoomOptions { get; } = new Options<float>();

	/// <summary>
	/// The fields stay at zero until SetDefaults or a copy runs. A zero radius, below the minimum,
	/// exists only because the setter has not run yet.
	/// </summary>
	float _lensRadius;
	float _zoom;
	float _refraction;
	float _flatCenter;
	float _colorFringing;
	bool _foldsAtRim;
	float _fringeSaturation;
	float _fringeBrightness;
}
