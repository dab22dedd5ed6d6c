/*
 * Clipboard service registered as the shared IClipboard, built on the Windows Forms clipboard.
 * Each read or write runs through the main-thread dispatcher of the lazily supplied context, and
 * the method returns the dispatcher's task. HasText is the exception, because it reads the
 * clipboard directly on the calling thread.
 */
using OblaRo.Media;
using OblaRo.Threading;

namespace OblaRo.Services;

[ServiceRegistration(CreationPolicy.Shared, typeof(OblaRo.Services.IClipboard))]
public class WindowsFormsClipboard : OblaRo.Services.Clipboard
{
    public WindowsFormsClipboard(
        IClipboardSerializer serializer,
        Lazy<IOblaRoContext> oblaRoContext)
        : base(serializer, oblaRoContext) { }

    /// <summary>
    /// Only PNG rasters are written. Any other encoding leaves the clipboard untouched, but the
    /// task still completes.
    /// </summary>
    public override Task Set(Raster image)
    {
        return OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
        {
            if (image.Encoding == RasterEncoding.Png)
            {
                System.Windows.Forms.Clipboard.Clear();

                var dataObject = new System.Windows.Forms.DataObject();

                // Rewinding a seekable stream ensures the whole image is stored and not just the
                // bytes after an earlier read.
                if (image.Stream.CanSeek)
                {
                    image.Stream.Position = 0;
                }

                dataObject.SetData("PNG", false, image.Stream);

                // Passing true asks the clipboard to keep the data after the application exits.
                System.Windows.Forms.Clipboard.SetDataObject(dataObject, true);
            }
        });
    }

    public override Task<ClipboardResult<string>> GetText()
    {
        return OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
        {
            if (System.Windows.Forms.Clipboard.ContainsText())
            {
                var value = System.Windows.Forms.Clipboard.GetText();

                if (value is not null)
                {
                    return new ClipboardResult<string>(true, value);
                }
            }

            // No text, or a null result, gives a failed ClipboardResult with a null value.
            return new ClipboardResult<string>(false, null);
        });
    }

    protected override Task SetTextInternal(string value)
    {
        return OblaRoContext.MainThreadDispatcher.InvokeAsync(() =>
        {
            var dataObject = new System.Windows.Forms.DataObject();

            dataObject.SetText(value);

            // Unlike Set, no copy flag is passed here.
            System.Windows.Forms.Clipboard.SetDataObject(dataObject);
        });
    }

    public override bool HasText => System.Windows.Forms.Clipboard.ContainsText();
}
