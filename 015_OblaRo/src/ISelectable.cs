namespace OblaRo;

/// <summary>
/// An object that can be selected.
/// </summary>
public interface ISelectable : INotify
{
   /// <summary>
   /// Whether this object is selected.
   /// </summary>
   bool IsSelected { get; set; }

   /// <summary>
   /// Whether this object can be selected.
   /// </summary>
   bool IsSelectable { get; set; }
}
