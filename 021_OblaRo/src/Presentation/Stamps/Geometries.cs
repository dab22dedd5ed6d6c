using OblaRo.Spatial;
using Path = OblaRo.Graphics.Geometry.Path;

namespace OblaRo.Presentation.Stamps;

/// <summary>
/// The shapes of the built-in stamps, as filled SVG path data whose larger side is
/// <see cref="StampImportResult.NormalizedSize"/> units, as imported stamps are. Every outline runs
/// clockwise, so overlapping parts join under the non-zero fill rule, and holes run the other way.
/// </summary>
public static class Geometries
{
    /// <summary>A check mark.</summary>
    public static Path Check { get; } = new(
        "M0 420 L140 280 L360 500 L860 0 L1000 140 L360 780 Z",
        new Extent(0, 0, 1000f, 780f));

    /// <summary>Two crossed bars.</summary>
    public static Path X { get; } = new(
        "M0 140 L140 0 L500 360 L860 0 L1000 140 L640 500 L1000 860 L860 1000 L500 640 L140 1000 L0 860 L360 500 Z",
        new Extent(0, 0, 1000f, 1000f));

    /// <summary>A ring crossed by a bar from its top left to its bottom right.</summary>
    public static Path NoSymbol { get; } = new(
        "M0 500 A500 500 0 1 1 1000 500 A500 500 0 1 1 0 500 Z M839.2 712 A400 400 0 0 0 288 160.8 Z M160.8 288 A400 400 0 0 0 712 839.2 Z",
        new Extent(0, 0, 1000f, 1000f));

    /// <summary>The word YES in block capitals.</summary>
    public static Path Yes { get; } = new(
        "M0 0 L105.2 0 L183.3 266.7 L102.4 266.7 Z M180.5 0 L285.7 0 L183.3 266.7 L102.4 266.7 Z M102.4 197.6 L183.3 197.6 L183.3 476.2 L102.4 476.2 Z M357.1 0 L438.1 0 L438.1 476.2 L357.1 476.2 Z M357.1 0 L642.9 0 L642.9 81 L357.1 81 Z M357.1 197.6 L600 197.6 L600 278.6 L357.1 278.6 Z M357.1 395.2 L642.9 395.2 L642.9 476.2 L357.1 476.2 Z M714.3 0 L1000 0 L1000 81 L714.3 81 Z M714.3 0 L795.2 0 L795.2 278.6 L714.3 278.6 Z M714.3 197.6 L1000 197.6 L1000 278.6 L714.3 278.6 Z M919 197.6 L1000 197.6 L1000 476.2 L919 476.2 Z M714.3 395.2 L1000 395.2 L1000 476.2 L714.3 476.2 Z",
        new Extent(0, 0, 1000f, 476.2f));

    /// <summary>The word NO in block capitals.</summary>
    public static Path No { get; } = new(
        "M0 0 L125.9 0 L125.9 740.7 L0 740.7 Z M318.5 0 L444.4 0 L444.4 740.7 L318.5 740.7 Z M0 0 L163.7 0 L444.4 740.7 L280.7 740.7 Z M555.6 0 L681.5 0 L681.5 740.7 L555.6 740.7 Z M874.1 0 L1000 0 L1000 740.7 L874.1 740.7 Z M555.6 0 L1000 0 L1000 125.9 L555.6 125.9 Z M555.6 614.8 L1000 614.8 L1000 740.7 L555.6 740.7 Z",
        new Extent(0, 0, 1000f, 740.7f));

    /// <summary>The word TRUE in block capitals.</summary>
    public static Path True { get; } = new(
        "M0 0 L210.5 0 L210.5 59.6 L0 59.6 Z M75.4 0 L135.1 0 L135.1 350.9 L75.4 350.9 Z M263.2 0 L322.8 0 L322.8 350.9 L263.2 350.9 Z M263.2 0 L473.7 0 L473.7 59.6 L263.2 59.6 Z M414 0 L473.7 0 L473.7 205.3 L414 205.3 Z M263.2 145.6 L473.7 145.6 L473.7 205.3 L263.2 205.3 Z M336.8 145.6 L414.4 145.6 L473.7 350.9 L396.1 350.9 Z M526.3 0 L586 0 L586 350.9 L526.3 350.9 Z M677.2 0 L736.8 0 L736.8 350.9 L677.2 350.9 Z M526.3 291.2 L736.8 291.2 L736.8 350.9 L526.3 350.9 Z M789.5 0 L849.1 0 L849.1 350.9 L789.5 350.9 Z M789.5 0 L1000 0 L1000 59.6 L789.5 59.6 Z M789.5 145.6 L968.4 145.6 L968.4 205.3 L789.5 205.3 Z M789.5 291.2 L1000 291.2 L1000 350.9 L789.5 350.9 Z",
        new Extent(0, 0, 1000f, 350.9f));

    /// <summary>The word FALSE in block capitals.</summary>
    public static Path False { get; } = new(
        "M0 0 L47.2 0 L47.2 277.8 L0 277.8 Z M0 0 L166.7 0 L166.7 47.2 L0 47.2 Z M0 115.3 L141.7 115.3 L141.7 162.5 L0 162.5 Z M208.3 0 L255.6 0 L255.6 277.8 L208.3 277.8 Z M327.8 0 L375 0 L375 277.8 L327.8 277.8 Z M208.3 0 L375 0 L375 47.2 L208.3 47.2 Z M208.3 115.3 L375 115.3 L375 162.5 L208.3 162.5 Z M416.7 0 L463.9 0 L463.9 277.8 L416.7 277.8 Z M416.7 230.6 L583.3 230.6 L583.3 277.8 L416.7 277.8 Z M625 0 L791.7 0 L791.7 47.2 L625 47.2 Z M625 0 L672.2 0 L672.2 162.5 L625 162.5 Z M625 115.3 L791.7 115.3 L791.7 162.5 L625 162.5 Z M744.4 115.3 L791.7 115.3 L791.7 277.8 L744.4 277.8 Z M625 230.6 L791.7 230.6 L791.7 277.8 L625 277.8 Z M833.3 0 L880.6 0 L880.6 277.8 L833.3 277.8 Z M833.3 0 L1000 0 L1000 47.2 L833.3 47.2 Z M833.3 115.3 L975 115.3 L975 162.5 L833.3 162.5 Z M833.3 230.6 L1000 230.6 L1000 277.8 L833.3 277.8 Z",
        new Extent(0, 0, 1000f, 277.8f));
}
