/*
 * Exposes four settable MediaLabelField properties, L1 through L4, and an integer font weight for
 * page lines.
 */
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Themes;

namespace OblaRo.Settings;

public interface IMediaLabelSettings
{
    MediaLabelField L1LabelFields { get; set; }
    MediaLabelField L2LabelFields { get; set; }
    MediaLabelField L3LabelFields { get; set; }
    MediaLabelField L4LabelFields { get; set; }
    int PageLineFontWeight { get; set; }
}
