namespace OblaRo.Graphics.Media;

public enum BindingState
{
    /// <summary>Requested, with no content yet.</summary>
    Unresolved,
    Resolved,
    Faulted,
}
