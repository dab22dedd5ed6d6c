namespace OblaRo.ViewModels;

/// <summary>
/// A showcase card that a theme's start page plays when it is clicked.
/// </summary>
public interface IShowcaseTile
{
    /// <summary>Plays the suggested item.</summary>
    void Play();
}
