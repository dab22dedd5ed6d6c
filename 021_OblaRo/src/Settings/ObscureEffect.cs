/*
 * Two ways to obscure content; Blur is value 0, so it is the default.
 */
namespace OblaRo.Settings;

public enum ObscureEffect
{
    Blur,
    Pixelate
}
