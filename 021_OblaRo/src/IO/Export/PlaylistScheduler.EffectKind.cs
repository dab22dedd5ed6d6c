/*
 * Declares a private enumeration nested in PlaylistScheduler that names four effect kinds: None,
 * Backdrop, Blend and Portal.
 */
using System.Collections.Immutable;
using Autofac;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Humanizer;

using OblaRo.Data;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.IO.Export;
using OblaRo.Media;
using OblaRo.Media.Timelines;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Web;

namespace OblaRo.IO.Export
{
    public partial class PlaylistScheduler : IPlaylistScheduler
    {
        private enum EffectKind
        {
            /// <summary>
            /// None is the enum's zero value, so a field of this type that is never assigned reads
            /// as None.
            /// </summary>
            None,
            Backdrop,
            Blend,
            Portal
        }
    }
}
