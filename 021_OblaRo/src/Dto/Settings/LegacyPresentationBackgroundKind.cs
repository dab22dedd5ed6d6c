/*
 * Background kinds for legacy presentation settings, with fixed values 0 and 1.
 */
namespace OblaRo.Dto.Settings;

public enum LegacyPresentationBackgroundKind
{
    SolidColor = 0,
    Image = 1
}
