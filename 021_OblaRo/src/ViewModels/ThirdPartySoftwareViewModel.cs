/*
 * Shows a list of third-party software and the license text of the selected entry. When the view
 * appears, a background task waits 100 ms, then reads third-party-software.json from the install
 * folder's Assets directory and publishes its Software list. Read or parse failures are only
 * logged, so the list stays empty. ShowLicense and HideLicense set SelectedSoftware and then raise
 * HasSelectedSoftware themselves, because that computed property has no notification of its own.
 */
using System.IO;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;

namespace OblaRo.ViewModels;

public partial interface IThirdPartySoftwareViewModel : IDialogViewModel
{
	ThirdPartySoftware SelectedSoftware { get; }
	bool HasSelectedSoftware { get; }

	void HideLicense();
}

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IThirdPartySoftwareViewModel))]
public class ThirdPartySoftwareViewModel : DialogViewModelBase, IThirdPartySoftwareViewModel
{
	private ThirdPartySoftware _selectedSoftware;

	public IReadOnlyArray<ThirdPartySoftware> Software { get; set; }

	public ThirdPartySoftware SelectedSoftware
	{
		get => _selectedSoftware;
		set => Notifier.SetProperty(ref _selectedSoftware, value);
	}

	public bool HasSelectedSoftware => SelectedSoftware != null;

	public ThirdPartySoftwareViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
	{
		DisplayName = "Third Party Software";
	}

	public void ShowLicense(ThirdPartySoftware software)
	{
		// Escaped "\n" sequences stored in the JSON become real line breaks, and a null license
		// becomes an empty string; the passed object itself is modified.
		software.License = software.License?.Replace("\\n", Str.Nl) ?? string.Empty;

		SelectedSoftware = software;
		OnPropertyChanged(nameof(HasSelectedSoftware));
	}

	public void HideLicense()
	{
		SelectedSoftware = null;
		OnPropertyChanged(nameof(HasSelectedSoftware));
	}

	protected override void OnViewAppearing()
	{
		base.OnViewAppearing();

		Task.Run(async () =>
		{
			await Task.Delay(100);

			try
			{
				var licensesFilePath = Path.Combine(OblaRoContext.Paths.InstallFolder, "Assets", "third-party-software.json");

				var json = new JsonSerializer();
				var fileContents = File.ReadAllText(licensesFilePath);
				var obj = json.DeserializeObject<ThirdPartySoftwares>(fileContents);

				if (obj?.Software != null)
				{
					// Assigned from the background task, followed by an explicit change
					// notification so the view picks up the new list.
					Software = obj?.Software?.AsReadOnlyArray();
					OnPropertyChanged(nameof(Software));
				}
			}
			catch (Exception e)
			{
				// Missing files and bad JSON end here as warnings, and Software keeps its previous
				// value.
				Log.Warning(e.ToString());
			}
		}).HandleFaulted();
	}
}
