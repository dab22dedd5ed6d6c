namespace OblaRo.Devices;

/// <summary>
/// An entity that can be shown on a <see cref="IDisplay"/>.
/// </summary>
public interface IHasDisplay
{
   /// <summary>
   /// Display this entity is shown on; settable so it can move to another display.
   /// </summary>
   IDisplay ShownOn { get; set; }
}
