namespace OblaRo.Graphics.Composition;

public interface ILayoutManager
{
    /// <summary>Lays out every visual of the frame, the root first.</summary>
    void UpdateLayout(ILayoutFrame frame, IFrameBindingContext context);
}
