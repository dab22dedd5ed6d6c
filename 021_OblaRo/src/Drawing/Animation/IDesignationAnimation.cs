using OblaRo.Models;

namespace OblaRo.Drawing.Animation;

/// <summary>
/// A scene that plays a designation of a deposition video; see <see cref="DesignationAnimation"/>.
/// </summary>
public interface IDesignationAnimation : IMediaAnimation
{
    Designation Designation { get; }

    /// <summary>The range of the video that the designation plays.</summary>
    TimeRange VideoRange { get; }

    ITimeline? VideoTimeline { get; }
}
