namespace OblaRo.Graphics;

/// <summary>
/// The lighting environment a model is shown in. Custom names an imported map file.
/// </summary>
public enum ModelEnvironment
{
    StudioSoft,
    OpenSky,
    CityStreet,
    NightStars,
    Custom,
}
