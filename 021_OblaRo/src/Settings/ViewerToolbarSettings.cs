/*
 * Concrete settings for the viewer toolbar. It inherits all presentation-toolbar flags and
 * operations, adds a play-clip button flag, and sets its own defaults for visibility, floating,
 * position and scale.
 */
using System;
using System.Collections.Generic;
using OblaRo.Models;
using OblaRo.Spatial;

namespace OblaRo.Settings
{
	public class ViewerToolbarSettings : PresentationToolbarSettingsBase<ViewerToolbarSettings>
	{
		public ViewerToolbarSettings()
		{
			// Runs the sealed SetDefaults so a new instance starts with the presentation defaults
			// plus the viewer-specific values, rather than the all-false field initializers.
			SetDefaults();
		}

		public override sealed void SetDefaults()
		{
			base.SetDefaults();
			IsVisible = true;
			IsFloating = false;
			Position = OblaRo.Spatial.Side.Left;
			UIScale = 1f;
			IsPlayClipButtonVisible = true;
			// This must follow base.SetDefaults, which sets the flag to true; reversing the order
			// would leave it true.
			IsToggleVisiblityButtonVisible = false;
		}


		public override void CopyTo(ViewerToolbarSettings destination, bool deepCopy = false)
		{
			base.CopyTo(destination, deepCopy);

			destination.IsVisible = IsVisible;
			destination.IsFloating = IsFloating;
			destination.Position = Position;
			destination.UIScale = UIScale;
			destination.IsPlayClipButtonVisible = IsPlayClipButtonVisible;
		}

		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			if(!base.IsEquivalent(other, tolerance))
				return false;

			var that = other as ViewerToolbarSettings;
			if(that == null)
				return false;

			if(that.IsVisible != IsVisible)
				return false;

			if(that.IsFloating != IsFloating)
				return false;

			if(that.Position != Position)
				return false;

			// UIScale is compared exactly with !=; the tolerance reaches only the base comparison.
			if(that.UIScale != UIScale)
				return false;

			if(that.IsPlayClipButtonVisible != IsPlayClipButtonVisible)
				return false;

			return true;
		}


		private bool _isPlayClipButtonVisible = false;
		public bool IsPlayClipButtonVisible
		{
			get { return _isPlayClipButtonVisible; }
			set { Notifier.SetProperty(ref _isPlayClipButtonVisible, value); }
		}

	}
}
