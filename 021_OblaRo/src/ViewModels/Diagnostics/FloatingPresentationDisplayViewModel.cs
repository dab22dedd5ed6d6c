/*
 * Backs a presentation display that is not tied to a real monitor: the base starts with a 640×480
 * placeholder display, the view model offers a fixed list of common resolutions, and its display
 * name gets a per-instance number. Choosing a size only stores the choice and raises change
 * notification; nothing in this class applies it to the display.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.ViewModels.Diagnostics;

using Autofac;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IFloatingPresentationDisplayViewModel))]
public class FloatingPresentationDisplayViewModel : PresentationDisplayViewModelBase, IFloatingPresentationDisplayViewModel
{
    /// <summary>
    /// Shared by every instance and advanced only by Id's initializer, so numbers keep rising for
    /// the life of the process.
    /// </summary>
    private static int _currentId;

    private ItemViewModel? _selectedSize;


    public FloatingPresentationDisplayViewModel(IKeyHookService keyHookService, IPresentationContext presentationContext)
        : base(CreateDummyDisplay(), keyHookService, presentationContext)
    {
        Sizes.SetItems([
            new ItemViewModel(new Size(720, 480), "720x480 (3:2) 480p DVD", ViewModelContext),

            new ItemViewModel(new Size(1024, 768), "1024×768 (4:3)", ViewModelContext),
            new ItemViewModel(new Size(1280, 1024), "1280×1024 (5:4)", ViewModelContext),

            new ItemViewModel(new Size(1280, 720), "1280×720 (16:9) 720p HD", ViewModelContext),
            new ItemViewModel(new Size(1920, 1080), "1920×1080 (16:9) 1080p HD", ViewModelContext),
            new ItemViewModel(new Size(2560, 1440), "2560×1440 (16:9) QHD", ViewModelContext),
            new ItemViewModel(new Size(3840, 2160), "3840×2160 (16:9) 4K", ViewModelContext),
            new ItemViewModel(new Size(5120, 2880), "5120×2880 (16:9) 5K", ViewModelContext),
            new ItemViewModel(new Size(7680, 4320), "7680×4320 (16:9) 8K", ViewModelContext)
        ]);

        // Index 3 is the 1280×720 entry, so reordering the list above changes the default.
        SelectedSize = Sizes[3];
    }


    protected override void RefreshDisplayName()
    {
        base.RefreshDisplayName();

        // Wraps whatever name the base produced, e.g. Id 2 and base name "Main" gives "Floating
        // Display #2: Main".
        var displayName = $"Floating Display #{Id}: {DisplayName}";
        DisplayName = displayName;

        if (TargetDisplay is { } display)
        {
            // Gives the display object the same text as the view model.
            display.Name = displayName;
        }
    }

    private static IDisplay CreateDummyDisplay()
    {
        return new Display { PixelBounds = new ExtentI(0, 0, 640, 480) };
    }


    /// <summary>
    /// Pre-increment, so the first display created gets Id 1; taken before the base constructor names the display.
    /// </summary>
    public int Id { get; } = _currentId += 1;

    public ItemViewModel? SelectedSize
    {
        get => _selectedSize;
        set => Notifier.SetProperty(ref _selectedSize, value);
    }

    public ObservableList<ItemViewModel> Sizes { get; } = [];
}
