namespace OblaRo.Services;

using Spatial;

/// <summary>
/// Service for interaction with macOS
/// </summary>
public interface IInteropHelper
{
	/// <summary>
	/// Sets this windows window level (place in z-order)
	/// </summary>
	/// <param name="nsWindow">this windows window handle (NSWindow)</param>
	/// <param name="level">the level to set</param>
	void SetWindowLevel(nint nsWindow, int level);

	/// <summary>
	/// Protect this windows top bar from being covered
	/// </summary>
	/// <param name="nsWindow">this windows window handle (NSWindow)</param>
	/// <param name="reapplyMenu">a function to reapply the application menu</param>
	void GuardMenuBar(nint nsWindow, Action reapplyMenu);

	/// <summary>
	/// Gets the visible safe area of a display from its bounds
	/// </summary>
	/// <param name="pixelBounds">the bounding area of the display</param>
	/// <param name="safeArea">the safe area of the display</param>
	/// <returns>true if the area was found, otherwise false</returns>
	bool TryGetSafeArea(ExtentI pixelBounds, out ExtentI safeArea);

	/// <summary>
	/// Gets the integral retina scale factor for the display whose bounds match the given pixel rect
	/// </summary>
	/// <param name="pixelBounds">the bounds of the display in pixels</param>
	/// <param name="scale">the scale factor</param>
	/// <returns>true if the display was found, otherwise false</returns>
	bool TryGetBackingScaleFactor(ExtentI pixelBounds, out double scale);

	/// <summary>
	/// Offsets the trafic lights a specified distance
	/// </summary>
	/// <param name="nsWindow">this windows window handle (NSWindow)</param>
	/// <param name="dx">the x axis distance to offset them</param>
	/// <param name="dy">the y axis distance to offset them</param>
	void OffsetTrafficLights(nint nsWindow, double dx, double dy);

	/// <summary>
	/// Performs the double-click action for the window's title bar
	/// </summary>
	/// <param name="nsWindow">this windows window handle (NSWindow)</param>
	/// <returns>true if the action was performed, otherwise false</returns>
	bool PerformTitleBarDoubleClickAction(nint nsWindow);

	/// <summary>
	/// Resizes the window to exactly match the provided frame size (in points).
	/// </summary>
	/// <param name="nsWindow">this windows window handle (NSWindow)</param>
	/// <param name="width">Desired width in logical points.</param>
	/// <param name="height">Desired height in logical points.</param>
	void SetWindowFrameSize(nint nsWindow, double width, double height);

	/// <summary>
	/// Sets the window's content background color using macOS system colors (1.0 scale per component).
	/// Usually used on a fullscreen window only, to set the opaque background color before exiting fullscreen.
	/// </summary>
	/// <param name="nsWindow">this windows window handle (NSWindow)</param>
	/// <param name="red">Red component [0, 1].</param>
	/// <param name="green">Green component [0, 1].</param>
	/// <param name="blue">Blue component [0, 1].</param>
	void SetWindowBackgroundColor(nint nsWindow, double red, double green, double blue);

	/// <summary>
	/// Gets or sets whether the window is extended over the whole screen.
	/// </summary>
	bool ExtendWindowToFullScreen { get; set; }
}
