using OblaRo.Media;

namespace OblaRo.ViewModels.Plugins;

/// <summary>
/// A media type the composed extension may receive, selected or not.
/// </summary>
public class ExtensionMediaTypeOption(MediaType mediaType) : ObservableObject
{
    private bool _isSelected;

    public MediaType MediaType { get; } = mediaType;

    public string Caption => MediaType.GetLabel();

    public bool IsSelected
    {
        get => _isSelected;
        set => Notifier.SetProperty(ref _isSelected, value);
    }

    public override string ToString() => Caption;
}
