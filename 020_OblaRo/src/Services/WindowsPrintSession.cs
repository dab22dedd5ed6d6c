/*
 * Keeps a print session for a Windows printer, with a private copy of the queue's user print
 * ticket kept in step with PrintSettings in both directions. Changes to collation, copy count or
 * template are written into the ticket, and the paper size is then read back from the ticket into
 * the settings. EditProperties shows the printer's document properties and adopts the returned
 * ticket. Dispose unsubscribes from the settings and drops the ticket, after which Ticket throws
 * ObjectDisposedException.
 */
using System;
using System.Printing;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Extensions;
using OblaRo.Printing;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Services;

[ServiceRegistration(typeof(IWindowsPrintSession), typeof(IPrintSession))]
public class WindowsPrintSession : DisposableObject, IWindowsPrintSession
{
    public bool HasProperties { get; } = true;

    public IndexedList<IPrintJob> Jobs { get; } = [];

    public WindowsPrintSession(
        IWindowsPrinter printer,
        PrintSettings settings,
        IWindowsNavigationService navigationService,
        IOblaRoContext oblaRoContext)
    {
        OblaRoContext = oblaRoContext;
        NavigationService = navigationService;

        Printer = printer;
        Settings = settings;

        // Cloned, so edits in this session change this ticket and not the queue's own user ticket.
        _ticket = printer.PrintQueue.UserPrintTicket.Clone();

        Settings.PropertyChanged += Settings_PropertyChanged;
        // Seeds PaperSizeInches from the cloned ticket right away.
        UpdateSettingsFromTicket();
    }

    public async Task EditProperties()
    {
        var ticket = await NavigationService.ShowPrintDocumentProperties(Printer.PrintQueue, Ticket);

        // Avoids the event from firing if the user didn't make any changes
        if (ReferenceEquals(ticket, Ticket))
            return;

        Ticket = ticket;
        UpdateSettingsFromTicket();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (!disposing)
            return;

        Settings.PropertyChanged -= Settings_PropertyChanged;
        _ticket = null!;
    }

    protected IOblaRoContext OblaRoContext { get; }
    protected IWindowsNavigationService NavigationService { get; }

    IPrinter IPrintSession.Printer => Printer;
    public IWindowsPrinter Printer { get; }

    public PrintSettings Settings { get; }

    public PrintTicket Ticket
    {
        get => _ticket ?? throw new ObjectDisposedException(null);
        private set => Notifier.SetProperty(ref _ticket, value);
    }
    private PrintTicket? _ticket;

    private void UpdateSettingsFromTicket()
    {
        if (IsDisposed)
            return;

        // The flag is checked and set under the lock. A nested call, such as the one caused by
        // setting PaperSizeInches below, returns at once instead of recursing.
        using (var lck = Lock())
        {
            if (_isUpdatingFromTicket)
                return;

            _isUpdatingFromTicket = true;
        }

        try
        {
            // PageMediaSize is in 1/96-inch units. For example, a Width of 816 gives 8.5 inches
            // when the divisor is 96.
            var sizeW = Ticket.PageMediaSize.Width / OblaRo.Spatial.Size.Standard96DotsPerInch;
            var sizeH = Ticket.PageMediaSize.Height / OblaRo.Spatial.Size.Standard96DotsPerInch;
            // If either dimension is missing, the paper size is reset to default.
            if (sizeW.HasValue && sizeH.HasValue)
                Settings.PaperSizeInches = new((float)sizeW.Value, (float)sizeH.Value);
            else
                Settings.PaperSizeInches = default;
        }
        finally
        {
            // The finally block clears the flag even if reading the ticket throws, so later
            // updates are not blocked.
            using (var lck = Lock())
                _isUpdatingFromTicket = false;
        }
    }

    private void Settings_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (IsDisposed)
            return;

        switch (e.PropertyName)
        {
            case nameof(Settings.IsCollated):
                Ticket.Collation = Settings.IsCollated ? Collation.Collated : Collation.Uncollated;
                break;
            case nameof(Settings.CopyCount):
                Ticket.CopyCount = Settings.CopyCount;
                break;
            case nameof(Settings.Template):
                Ticket.PageOrientation = Settings.Template.Orientation.ToWindowsPageOrientation();
                break;
            default:
                break;
        }

        // This runs after every settings change, including ones this class makes itself. The flag
        // in UpdateSettingsFromTicket stops the loop.
        UpdateSettingsFromTicket();
    }

    private bool _isUpdatingFromTicket;
}
