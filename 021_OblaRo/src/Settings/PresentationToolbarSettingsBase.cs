/*
 * Holds a show/hide flag for each button of a presentation-style toolbar and adds three operations
 * on top of the ToolbarSettings base: resetting to defaults, copying onto another instance and
 * comparing with one. Each of these operations calls the base version first and then handles the
 * flags declared here, so base state is always processed before these flags. The generic parameter
 * is the concrete subclass itself, which lets CopyTo take a typed destination and lets
 * IsEquivalent cast the other object directly. Every flag starts false from its field initializer
 * and becomes true only once SetDefaults runs, so a subclass that wants these defaults must call
 * it, as ViewerToolbarSettings does from its constructor.
 */
using System;
using System.Collections.Generic;
using OblaRo.Models;
using OblaRo.Spatial;

namespace OblaRo.Settings
{
	/// <summary>
	/// The constraint T : PresentationToolbarSettingsBase&lt;T&gt;, new() ties T to the deriving
	/// class. For ViewerToolbarSettings, T is ViewerToolbarSettings, so CopyTo accepts only that
	/// type. In IsEquivalent, the cast to T yields null for any other type, even one that
	/// implements IPresentationToolbarSettings, and the method returns false.
	/// </summary>
	public class PresentationToolbarSettingsBase<T> : ToolbarSettings<T>, IPresentationToolbarSettings
		where T : PresentationToolbarSettingsBase<T>, new()
	{
		public override void SetDefaults()
		{
			// Base defaults are applied first. Subclasses follow the same pattern, calling this
			// method and then changing individual flags, as ViewerToolbarSettings does for the
			// toggle-visibility button.
			base.SetDefaults();
			// All 31 button flags declared in this class are switched on here, replacing the false
			// from their field initializers. A flag added to the class but not listed here would
			// keep its initializer value of false after a reset.
			IsOnAirButtonVisible = true;
			IsPresentationButtonVisible = true;
			IsAspectButtonVisible = true;
			IsToggleVisiblityButtonVisible = true;
			IsBlankActivePaneButtonVisible = true;
			IsToggleVideoButtonVisible = true;
			IsPublishLockButtonVisible = true;
			IsAddToTargetNotebookButtonVisible = true;
			IsSaveAnnotationButtonVisible = true;
			IsUpdateAnnotationButtonVisible = true;
			IsZoomButtonVisible = true;
			IsFullWidthButtonVisible = true;
			IsFullHeightButtonVisible = true;
			IsSplitScreenButtonVisible = true;
			IsCalloutButtonVisible = true;
			IsHighlightButtonVisible = true;
			IsLineButtonVisible = true;
			IsRectangleButtonVisible = true;
			IsEllipseButtonVisible = true;
			IsPolygonButtonVisible = true;
			IsTextButtonVisible = true;
			IsSelectButtonVisible = true;
			IsEraseButtonVisible = true;
			IsStampButtonVisible = true;
			IsBlurButtonVisible = true;
			IsRotateMediaLeftButtonVisible = true;
			IsRotateMediaRightButtonVisible = true;
			IsMagnifierButtonVisible = true;
			IsLaserPointerButtonVisible = true;
			IsSpotlightButtonVisible = true;
			IsModelOptionsButtonVisible = true;
		}

		public override void CopyTo(T destination, bool deepCopy = false)
		{
			// deepCopy is only forwarded to the base. The flags below are bools, so copying them
			// by value gives the same result for shallow and deep copies.
			base.CopyTo(destination, deepCopy);
			// Every flag is assigned through the destination's property setter, so the
			// destination's Notifier.SetProperty runs once for each flag. This list must stay in
			// step with SetDefaults and IsEquivalent: a flag missing here would keep the
			// destination's old value, while IsEquivalent could still report a difference in it.
			destination.IsOnAirButtonVisible = IsOnAirButtonVisible;
			destination.IsPresentationButtonVisible = IsPresentationButtonVisible;
			destination.IsAspectButtonVisible = IsAspectButtonVisible;
			destination.IsToggleVisiblityButtonVisible = IsToggleVisiblityButtonVisible;
			destination.IsBlankActivePaneButtonVisible = IsBlankActivePaneButtonVisible;
			destination.IsToggleVideoButtonVisible = IsToggleVideoButtonVisible;
			destination.IsAddToTargetNotebookButtonVisible = IsAddToTargetNotebookButtonVisible;
			destination.IsSaveAnnotationButtonVisible = IsSaveAnnotationButtonVisible;
			destination.IsUpdateAnnotationButtonVisible = IsUpdateAnnotationButtonVisible;
			destination.IsZoomButtonVisible = IsZoomButtonVisible;
			destination.IsFullWidthButtonVisible = IsFullWidthButtonVisible;
			destination.IsFullHeightButtonVisible = IsFullHeightButtonVisible;
			destination.IsSplitScreenButtonVisible = IsSplitScreenButtonVisible;
			destination.IsCalloutButtonVisible = IsCalloutButtonVisible;
			destination.IsHighlightButtonVisible = IsHighlightButtonVisible;
			destination.IsLineButtonVisible = IsLineButtonVisible;
			destination.IsRectangleButtonVisible = IsRectangleButtonVisible;
			destination.IsEllipseButtonVisible = IsEllipseButtonVisible;
			destination.IsPolygonButtonVisible = IsPolygonButtonVisible;
			destination.IsTextButtonVisible = IsTextButtonVisible;
			destination.IsStampButtonVisible = IsStampButtonVisible;
			destination.IsBlurButtonVisible = IsBlurButtonVisible;
			destination.IsSelectButtonVisible = IsSelectButtonVisible;
			destination.IsEraseButtonVisible = IsEraseButtonVisible;
			destination.IsRotateMediaLeftButtonVisible = IsRotateMediaLeftButtonVisible;
			destination.IsRotateMediaRightButtonVisible = IsRotateMediaRightButtonVisible;
			// The assignment order here differs from SetDefaults and from the field declarations.
			// Each line writes its own field, so when checking that a new flag appears in all
			// three lists, match by name rather than by position.
			destination.IsPublishLockButtonVisible = IsPublishLockButtonVisible;
			destination.IsMagnifierButtonVisible = IsMagnifierButtonVisible;
			destination.IsLaserPointerButtonVisible = IsLaserPointerButtonVisible;
			destination.IsSpotlightButtonVisible = IsSpotlightButtonVisible;
			destination.IsModelOptionsButtonVisible = IsModelOptionsButtonVisible;
		}

		public override bool IsEquivalent(object other, Tolerance tolerance)
		{
			// The base comparison comes first, so a mismatch in base-level settings returns false
			// without reading any flag here. The tolerance is handed only to the base, because the
			// checks below compare bools exactly.
			if(!base.IsEquivalent(other, tolerance))
				return false;

			// other can be any object. If it is null or not a T, the as cast yields null and the
			// method returns false rather than throwing.
			var that = other as T;
			if(that == null)
				return false;

			// The checks return on the first flag that differs. For example, two instances that
			// match everywhere except IsZoomButtonVisible (true vs false) pass the first nine
			// checks and return false at the zoom check.
			if(that.IsOnAirButtonVisible != IsOnAirButtonVisible)
				return false;

			if(that.IsPresentationButtonVisible != IsPresentationButtonVisible)
				return false;

			if(that.IsAspectButtonVisible != IsAspectButtonVisible)
				return false;

			if(that.IsToggleVisiblityButtonVisible != IsToggleVisiblityButtonVisible)
				return false;

			if(that.IsBlankActivePaneButtonVisible != IsBlankActivePaneButtonVisible)
				return false;

			if(that.IsToggleVideoButtonVisible != IsToggleVideoButtonVisible)
				return false;

			if(that.IsAddToTargetNotebookButtonVisible != IsAddToTargetNotebookButtonVisible)
				return false;

			if(that.IsSaveAnnotationButtonVisible != IsSaveAnnotationButtonVisible)
				return false;

			if(that.IsUpdateAnnotationButtonVisible != IsUpdateAnnotationButtonVisible)
				return false;

			if(that.IsZoomButtonVisible != IsZoomButtonVisible)
				return false;

			if(that.IsFullWidthButtonVisible != IsFullWidthButtonVisible)
				return false;

			if(that.IsFullHeightButtonVisible != IsFullHeightButtonVisible)
				return false;

			if(that.IsSplitScreenButtonVisible != IsSplitScreenButtonVisible)
				return false;

			if(that.IsCalloutButtonVisible != IsCalloutButtonVisible)
				return false;

			if(that.IsHighlightButtonVisible != IsHighlightButtonVisible)
				return false;

			if(that.IsLineButtonVisible != IsLineButtonVisible)
				return false;

			if(that.IsRectangleButtonVisible != IsRectangleButtonVisible)
				return false;

			if(that.IsEllipseButtonVisible != IsEllipseButtonVisible)
				return false;

			if(that.IsPolygonButtonVisible != IsPolygonButtonVisible)
				return false;

			if(that.IsTextButtonVisible != IsTextButtonVisible)
				return false;

			if(that.IsStampButtonVisible != IsStampButtonVisible)
				return false;

			if(that.IsBlurButtonVisible != IsBlurButtonVisible)
				return false;

			if(that.IsSelectButtonVisible != IsSelectButtonVisible)
				return false;

			if(that.IsEraseButtonVisible != IsEraseButtonVisible)
				return false;

			if(that.IsRotateMediaLeftButtonVisible != IsRotateMediaLeftButtonVisible)
				return false;

			if(that.IsRotateMediaRightButtonVisible != IsRotateMediaRightButtonVisible)
				return false;

			if(that.IsPublishLockButtonVisible != IsPublishLockButtonVisible)
				return false;

			if(that.IsMagnifierButtonVisible != IsMagnifierButtonVisible)
				return false;

			if(that.IsLaserPointerButtonVisible != IsLaserPointerButtonVisible)
				return false;

			if(that.IsSpotlightButtonVisible != IsSpotlightButtonVisible)
				return false;

			if(that.IsModelOptionsButtonVisible != IsModelOptionsButtonVisible)
				return false;

			// Reached only when the base comparison succeeded, other is a T, and all 31 flags are
			// equal.
			return true;
		}


		private bool _isOnAirButtonVisible = false;
		public bool IsOnAirButtonVisible
		{
			get { return _isOnAirButtonVisible; }
			// Each setter passes the backing field by reference to Notifier.SetProperty instead of
			// assigning it directly. Whatever that helper does therefore runs on every assignment
			// made through the property, including the bulk assignments in SetDefaults and CopyTo.
			set { Notifier.SetProperty(ref _isOnAirButtonVisible, value); }
		}

		private bool _isPresentationButtonVisible = false;
		public bool IsPresentationButtonVisible
		{
			get { return _isPresentationButtonVisible; }
			set { Notifier.SetProperty(ref _isPresentationButtonVisible, value); }
		}

		private bool _isAspectButtonVisible = false;
		public bool IsAspectButtonVisible
		{
			get { return _isAspectButtonVisible; }
			set { Notifier.SetProperty(ref _isAspectButtonVisible, value); }
		}

		private bool _isToggleVisiblityButtonVisible = false;
		public bool IsToggleVisiblityButtonVisible
		{
			get { return _isToggleVisiblityButtonVisible; }
			// ViewerToolbarSettings sets this flag back to false after the base defaults turn it
			// on, so in that subclass its default differs from the other flags.
			set { Notifier.SetProperty(ref _isToggleVisiblityButtonVisible, value); }
		}

		private bool _isBlankActivePaneButtonVisible = false;
		public bool IsBlankActivePaneButtonVisible
		{
			get { return _isBlankActivePaneButtonVisible; }
			set { Notifier.SetProperty(ref _isBlankActivePaneButtonVisible, value); }
		}

		private bool _isToggleVideoButtonVisible = false;
		public bool IsToggleVideoButtonVisible
		{
			get { return _isToggleVideoButtonVisible; }
			set { Notifier.SetProperty(ref _isToggleVideoButtonVisible, value); }
		}

		private bool _isAddToTargetNotebookButtonVisible = false;
		public bool IsAddToTargetNotebookButtonVisible
		{
			get { return _isAddToTargetNotebookButtonVisible; }
			set { Notifier.SetProperty(ref _isAddToTargetNotebookButtonVisible, value); }
		}

		private bool _isSaveAnnotationButtonVisible = false;
		public bool IsSaveAnnotationButtonVisible
		{
			get { return _isSaveAnnotationButtonVisible; }
			set { Notifier.SetProperty(ref _isSaveAnnotationButtonVisible, value); }
		}

		private bool _isUpdateAnnotationButtonVisible = false;
		public bool IsUpdateAnnotationButtonVisible
		{
			get { return _isUpdateAnnotationButtonVisible; }
			set { Notifier.SetProperty(ref _isUpdateAnnotationButtonVisible, value); }
		}

		private bool _isZoomButtonVisible = false;
		public bool IsZoomButtonVisible
		{
			get { return _isZoomButtonVisible; }
			set { Notifier.SetProperty(ref _isZoomButtonVisible, value); }
		}

		private bool _isFullWidthButtonVisible = false;
		public bool IsFullWidthButtonVisible
		{
			get { return _isFullWidthButtonVisible; }
			set { Notifier.SetProperty(ref _isFullWidthButtonVisible, value); }
		}

		private bool _isFullHeightButtonVisible = false;
		public bool IsFullHeightButtonVisible
		{
			get { return _isFullHeightButtonVisible; }
			set { Notifier.SetProperty(ref _isFullHeightButtonVisible, value); }
		}

		private bool _isSplitScreenButtonVisible = false;
		public bool IsSplitScreenButtonVisible
		{
			get { return _isSplitScreenButtonVisible; }
			set { Notifier.SetProperty(ref _isSplitScreenButtonVisible, value); }
		}

		private bool _isCalloutButtonVisible = false;
		public bool IsCalloutButtonVisible
		{
			get { return _isCalloutButtonVisible; }
			set { Notifier.SetProperty(ref _isCalloutButtonVisible, value); }
		}

		private bool _isHighlightButtonVisible = false;
		public bool IsHighlightButtonVisible
		{
			get { return _isHighlightButtonVisible; }
			set { Notifier.SetProperty(ref _isHighlightButtonVisible, value); }
		}

		private bool _isLineButtonVisible = false;
		public bool IsLineButtonVisible
		{
			get { return _isLineButtonVisible; }
			set { Notifier.SetProperty(ref _isLineButtonVisible, value); }
		}

		private bool _isRectangleButtonVisible = false;
		public bool IsRectangleButtonVisible
		{
			get { return _isRectangleButtonVisible; }
			set { Notifier.SetProperty(ref _isRectangleButtonVisible, value); }
		}

		private bool _isEllipseButtonVisible = false;
		public bool IsEllipseButtonVisible
		{
			get { return _isEllipseButtonVisible; }
			set { Notifier.SetProperty(ref _isEllipseButtonVisible, value); }
		}

		private bool _isPolygonButtonVisible = false;
		public bool IsPolygonButtonVisible
		{
			get { return _isPolygonButtonVisible; }
			set { Notifier.SetProperty(ref _isPolygonButtonVisible, value); }
		}

		private bool _isTextButtonVisible = false;
		public bool IsTextButtonVisible
		{
			get { return _isTextButtonVisible; }
			set { Notifier.SetProperty(ref _isTextButtonVisible, value); }
		}

		private bool _isBlurButtonVisible = false;
		public bool IsBlurButtonVisible
		{
			get { return _isBlurButtonVisible; }
			set { Notifier.SetProperty(ref _isBlurButtonVisible, value); }
		}

		private bool _isStampButtonVisible = false;
		public bool IsStampButtonVisible
		{
			get { return _isStampButtonVisible; }
			set { Notifier.SetProperty(ref _isStampButtonVisible, value); }
		}

		private bool _isSelectButtonVisible = false;
		public bool IsSelectButtonVisible
		{
			get { return _isSelectButtonVisible; }
			set { Notifier.SetProperty(ref _isSelectButtonVisible, value); }
		}

		private bool _isEraseButtonVisible = false;
		public bool IsEraseButtonVisible
		{
			get { return _isEraseButtonVisible; }
			set { Notifier.SetProperty(ref _isEraseButtonVisible, value); }
		}

		private bool _isRotateMediaLeftButtonVisible = false;
		public bool IsRotateMediaLeftButtonVisible
		{
			get { return _isRotateMediaLeftButtonVisible; }
			set { Notifier.SetProperty(ref _isRotateMediaLeftButtonVisible, value); }
		}

		private bool _isRotateMediaRightButtonVisible = false;
		public bool IsRotateMediaRightButtonVisible
		{
			get { return _isRotateMediaRightButtonVisible; }
			set { Notifier.SetProperty(ref _isRotateMediaRightButtonVisible, value); }
		}

		private bool _isPublishLockButtonVisible = false;
		public bool IsPublishLockButtonVisible
		{
			get { return _isPublishLockButtonVisible; }
			set { Notifier.SetProperty(ref _isPublishLockButtonVisible, value); }
		}

		private bool _isMagnifierButtonVisible = false;
		public bool IsMagnifierButtonVisible
		{
			get { return _isMagnifierButtonVisible; }
			set { Notifier.SetProperty(ref _isMagnifierButtonVisible, value); }
		}

		private bool _isLaserPointerButtonVisible = false;
		public bool IsLaserPointerButtonVisible
		{
			get { return _isLaserPointerButtonVisible; }
			set { Notifier.SetProperty(ref _isLaserPointerButtonVisible, value); }
		}

		private bool _isSpotlightButtonVisible = false;
		public bool IsSpotlightButtonVisible
		{
			get { return _isSpotlightButtonVisible; }
			set { Notifier.SetProperty(ref _isSpotlightButtonVisible, value); }
		}

		private bool _isModelOptionsButtonVisible = false;
		public bool IsModelOptionsButtonVisible
		{
			get { return _isModelOptionsButtonVisible; }
			// To add a flag, declare a backing field and property here and add entries to
			// SetDefaults, CopyTo and IsEquivalent. Otherwise, resets, copies and comparisons will
			// skip the new flag without any error.
			set { Notifier.SetProperty(ref _isModelOptionsButtonVisible, value); }
		}

	}
}
