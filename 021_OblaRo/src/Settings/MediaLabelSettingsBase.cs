/*
 * Generic base for label settings: four label levels, each a MediaLabelField flag set, plus a
 * page-line font weight. Every level setter applies a running exclusion mask, so excluded fields
 * are never stored. Any real change raises LabelChanged before the property-change notification.
 * Derived types call the base SetDefaults and CopyTo, then add their own values.
 */
using System;
using OblaRo.Models;
using OblaRo.Threading;
using Humanizer;

namespace OblaRo.Settings
{
	public class MediaLabelSettingsBase<TSelf> : Settings<TSelf>, IMediaLabelSettings
		where TSelf: MediaLabelSettingsBase<TSelf>, new()
	{
		#region Private data
		private MediaLabelField _l1LabelFields;
		private MediaLabelField _l2LabelFields;
		private MediaLabelField _l3LabelFields;
		private MediaLabelField _l4LabelFields;
		private int _pageLineFontWeight;
		private MediaLabelField _excludedLabelFields;
		#endregion

		public MediaLabelSettingsBase()
		{ }

		/// <summary>
		/// Gets the fields that are currently excluded from the label fields.
		/// </summary>
		public MediaLabelField ExcludedLabelFields => _excludedLabelFields;

		/// <summary>
		/// Sets fields to exclude from all four label fields.
		/// </summary>
		public void ExcludeLabelFields(MediaLabelField fields)
		{
			// Exclusions accumulate, and the mask is widened first so the setters below already
			// strip the new fields; for example, L2 at its default Barcode | Name | BatesNumber
			// becomes Barcode | Name after excluding BatesNumber.
			_excludedLabelFields |= fields;

			this.L1LabelFields &= ~fields;
			this.L2LabelFields &= ~fields;
			this.L3LabelFields &= ~fields;
			this.L4LabelFields &= ~fields;
		}

		public override void SetDefaults()
		{
			// These assignments go through the setters, so any field already excluded is dropped
			// from the defaults as well.
			L1LabelFields = MediaLabelField.Barcode | MediaLabelField.Name;
			L2LabelFields = MediaLabelField.Barcode | MediaLabelField.Name | MediaLabelField.BatesNumber;
			L3LabelFields = MediaLabelField.Barcode | MediaLabelField.Name;
			L4LabelFields = MediaLabelField.Barcode | MediaLabelField.Name;
			PageLineFontWeight = Constants.FontWeightBold;
		}

		public override void CopyTo(TSelf destination, bool deepCopy = false)
		{
			// Values pass through the destination's setters, so they are masked by the
			// destination's own exclusions; the exclusion mask itself is not copied.
			destination.L1LabelFields = this.L1LabelFields;
			destination.L2LabelFields = this.L2LabelFields;
			destination.L3LabelFields = this.L3LabelFields;
			destination.L4LabelFields = this.L4LabelFields;
			destination.PageLineFontWeight = this.PageLineFontWeight;
		}

		public MediaLabelField L1LabelFields
		{
			get { return _l1LabelFields; }
			set
			{
				// Strips excluded fields before the comparison, so assigning only excluded fields
				// yields an empty flag set and may report no change.
				value &= ~_excludedLabelFields;
				if (!Notifier.SetProperty(ref _l1LabelFields, value))
					return;

				OnLabelChanged();
				OnPropertyChanged(nameof(L1LabelFields));
			}
		}

		public MediaLabelField L2LabelFields
		{
			get { return _l2LabelFields; }
			set
			{
				value &= ~_excludedLabelFields;
				if (!Notifier.SetProperty(ref _l2LabelFields, value))
					return;

				OnLabelChanged();
				OnPropertyChanged(nameof(L2LabelFields));
			}
		}

		public MediaLabelField L3LabelFields
		{
			get { return _l3LabelFields; }
			set
			{
				value &= ~_excludedLabelFields;
				if (!Notifier.SetProperty(ref _l3LabelFields, value))
					return;

				OnLabelChanged();
				OnPropertyChanged(nameof(L3LabelFields));
			}
		}

		public MediaLabelField L4LabelFields
		{
			get { return _l4LabelFields; }
			set
			{
				value &= ~_excludedLabelFields;
				if (!Notifier.SetProperty(ref _l4LabelFields, value))
					return;

				OnLabelChanged();
				OnPropertyChanged(nameof(L4LabelFields));
			}
		}

		public int PageLineFontWeight
		{
			get { return _pageLineFontWeight; }
			set 
			{
				if (!Notifier.SetProperty(ref _pageLineFontWeight, value))
					return;

				OnLabelChanged();
				OnPropertyChanged(nameof(PageLineFontWeight));
			}
		}

		protected void OnLabelChanged()
			=> LabelChanged?.Invoke(this, EventArgs.Empty);

		public event EventHandler LabelChanged;
	}
}
