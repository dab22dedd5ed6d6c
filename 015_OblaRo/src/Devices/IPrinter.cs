namespace OblaRo.Devices;

/// <summary>
///   Represents a printer that can be detected and refreshed.
/// </summary>
public interface IPrinter : IObservableObject
{
   //----------------------------------------------------------
   // Methods
   //

   /// <summary>
   ///   Updates the status and destination information about the printer.
   /// </summary>
   /// <returns>A asynchronous task.</returns>
   Task Refresh();

   //----------------------------------------------------------
   // Properties
   //

   /// <summary>
   ///   The name of the printer as set by the user.
   /// </summary>
   string Name { get; }

   /// <summary>
   ///   A human-readable message indicating the status of the printer.
   /// </summary>
   string Status { get; }

   /// <summary>
   ///   Whether the printer is the default for all installed physical printers.
   /// </summary>
   bool IsDefault { get; }

   /// <summary>
   ///   Whether the printer has paper, is online, and not in an error state.
   /// </summary>
   bool IsReady { get; }

   /// <summary>
   ///   Whether the printer is accessed through a local network.
   /// </summary>
   bool IsShared { get; }

   /// <summary>
   ///   For network printers, the hostname where the printer is attached.
   /// </summary>
   string Hostname { get; }
}
