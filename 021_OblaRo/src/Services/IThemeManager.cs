/*
 * Contract for the theme service. It lists the available themes, lets callers read or switch the
 * current theme by id, and exposes theme-dependent values such as window traffic-light offsets and
 * presentation on-air and off-air colors. Through INotifyPropertyChanged, implementations can tell
 * bindings when these values change.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using Autofac;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Services
{
    public interface IThemeManager : INotifyPropertyChanged
    {
        IReadOnlyList<UITheme> Themes { get; }

        /// <summary>
        /// Themes are selected by string id, not by UITheme instance.
        /// </summary>
        string CurrentThemeId { get; set; }

        double Window_TrafficLightOffsetX { get; }

        double Window_TrafficLightOffsetY { get; }

        Color HighlightColor { get; }

        Color Presentation_OnAirIndicatorColor { get; }

        Color Presentation_OffAirIndicatorColor { get; }

        Color Presentation_OnAirIndicator_BackgroundColor { get; }

        Color Presentation_OffAirIndicator_BackgroundColor { get; }

        Color StatusBar_PresentationPatternColor { get; }
    }
}
