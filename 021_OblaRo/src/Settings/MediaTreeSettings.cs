/*
 * Per-tree settings: the shared label levels from MediaLabelSettingsBase plus a first-level sort
 * field and direction, with sort changes raised through SortChanged, separately from LabelChanged.
 */
using System;
using OblaRo;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using Humanizer;

namespace OblaRo.Settings
{
	public class MediaTreeSettings : MediaLabelSettingsBase<MediaTreeSettings>
	{
		private MediaSortField _l1SortField;
		private bool _isL1SortedAscending;

		public MediaTreeSettings()
		{
			// Every instance starts out defaulted; SetDefaults is sealed, so this constructor call
			// cannot reach an override in a further subclass.
			SetDefaults();
		}

		public sealed override void SetDefaults()
		{
			base.SetDefaults();

			// The default sort is by barcode, ascending.
			this.L1SortField = MediaSortField.Barcode;
			this.IsL1SortAscending = true;
		}

		public override void CopyTo(MediaTreeSettings destination, bool deepCopy = false)
		{
			base.CopyTo(destination, deepCopy);

			destination.L1SortField = this.L1SortField;
			destination.IsL1SortAscending = this.IsL1SortAscending;
		}

		public MediaSortField L1SortField
		{
			get => _l1SortField;
			set
			{
				if (!Notifier.SetProperty(ref _l1SortField, value))
					return;

				// Raised before the property notification, after SetProperty has written the new
				// value through its ref field.
				OnSortChanged();
				OnPropertyChanged(nameof(L1SortField));
			}
		}

		public bool IsL1SortAscending
		{
			get => _isL1SortedAscending;
			set
			{
				if (!Notifier.SetProperty(ref _isL1SortedAscending, value))
					return;

				OnSortChanged();
				OnPropertyChanged(nameof(IsL1SortAscending));
			}
		}

		protected void OnSortChanged()
			=> SortChanged?.Invoke(this, EventArgs.Empty);

		public event EventHandler SortChanged;
	}
}
