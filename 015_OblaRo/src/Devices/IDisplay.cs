using System.ComponentModel;

using OblaRo.Spatial;

namespace OblaRo.Devices;

/// <summary>
/// Produces information about the system display.
/// </summary>
public interface IDisplay : IDisplayInfo, IObservableObject
{
   //----------------------------------------------------------
   // Events
   //

   /// <summary>
   /// Raised when the display changes.
   /// </summary>
   event EventHandler? Changed;

   //----------------------------------------------------------
   // Properties
   //

   ///<summary>
   ///   The bounds of the display in device pixels.
   ///</summary>
   ExtentI SafePixelBounds { get; set; }

   /// <summary>
   /// Space between the full display bounds and the safe pixel bounds, kept separate so content can
   /// be placed inside the safe area without recomputing it from both extents.
   /// </summary>
   Thickness SafeMargin { get; }

   ///<summary>
   ///   Display size according to the device's current DPI.
   ///</summary>
   Size ScaledSize { get; }

   /// <summary>
   /// Whether this is the system primary display.
   /// </summary>
   new bool IsPrimary { get; set; }

   /// <summary>
   /// Name of this display.
   /// </summary>
   new string DisplayName { get; }

   /// <summary>
   /// Name of this display as defined by the system.
   /// </summary>
   string DefaultName { get; }

   /// <summary>
   /// Display aspect.
   /// </summary>
   Aspect Aspect { get; }

   ///<summary>
   ///   The amount by which the device pixel bounds must be multiplied by to determine the
   ///   device-independent bounds size (<see cref="ScaledSize"/>).
   ///</summary>
   Vector DpiScale { get; set; }

   ///<summary>
   ///   True when <see cref="IDisplayInfo.PixelBounds"/> is in real device pixels; false
   ///   when the bounds is in device-independent pixels.
   ///</summary>
   bool BoundsAreDevicePixels { get; }
}

/// <summary>
/// Updateable view of display information. Needed for mocking.
/// </summary>
public interface IDisplayInfo
{
   //----------------------------------------------------------
   // Properties
   //

   /// <summary>
   /// The bounds of the display in device pixels.
   /// </summary>
   ExtentI PixelBounds { get; set; }

   /// <summary>
   /// Display name.
   /// </summary>
   string Name { get; set; }
}
