using OblaRo.Models;

namespace OblaRo.Models;

/// <summary>
/// Provides event data for the <see cref="DatabaseId"/> event access methods.
/// </summary>
public class DatabaseIdEventArgs : ValueEventArgs<DatabaseId>
{
    /// <summary>
    /// Passes the key to the base event data as its value.
    /// </summary>
    public DatabaseIdEventArgs( DatabaseId key ) : base( key )
    {
    }
}
