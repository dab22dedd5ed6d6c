/*
 * Concrete label settings type; its Name property builds a fresh defaulted instance whose four
 * label levels show only the Name field.
 */
using OblaRo.Models;

namespace OblaRo.Settings
{
	public class MediaLabelSettings: MediaLabelSettingsBase<MediaLabelSettings>
	{
		public MediaLabelSettings()
		{ }

		public static IMediaLabelSettings Name
		{
			get
			{ 
				var settings = new MediaLabelSettings();
				settings.SetDefaults();
				settings.L1LabelFields = MediaLabelField.Name;
				settings.L2LabelFields = MediaLabelField.Name;
				settings.L3LabelFields = MediaLabelField.Name;
				settings.L4LabelFields = MediaLabelField.Name;
				return settings;
			}
		}
	}
}
