/*
 * Exposes LavAudiovisualPlayer as the ILavAudiovisualPlayer service, passing every dependency
 * straight to the base constructor and routing IWpfAudiovisualPlayer.ToWpfBrush to the base
 * conversion of a MediaBrush into a WPF TileBrush.
 */
namespace OblaRo.Media;

using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using System.Windows.Media;

[ServiceRegistration(CreationPolicy.Instanced, typeof(ILavAudiovisualPlayer))]
public class LavAudiovisualPlayerService : LavAudiovisualPlayer, ILavAudiovisualPlayer
{
    public LavAudiovisualPlayerService(LavPlayerSettings settings, IDispatcher dispatcher, IMediaContext mediaContext, Lazy<IOblaRoContext> oblaRoContext)
        : base(settings, dispatcher, mediaContext, oblaRoContext)
    {
    }

    TileBrush IWpfAudiovisualPlayer.ToWpfBrush(MediaBrush source)
    {
        return base.ToWpfBrush(source);
    }
}
