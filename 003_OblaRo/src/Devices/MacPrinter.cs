namespace OblaRo.Devices;

/// <summary>
/// The printer chosen in the macOS print dialog: jobs go to the dialog as PDF, and the user picks
/// the physical printer there, so this one is always ready.
/// </summary>
public class MacPrinter : ObservableObject, IMacPrinter
{
   public Task Refresh() => Task.CompletedTask;

   public string Name => "macOS Print Dialog";

   public string Status => "Ready";

   public bool IsDefault => true;

   public bool IsReady => true;

   public bool IsShared => false;

   public string Hostname => string.Empty;
}
