namespace OblaRo.Media;

/// <summary>
/// Animation path
/// </summary>
public enum ModelAnimationPath
{
    /// <summary>
    /// Translation
    /// </summary>
    Translation,

    /// <summary>
    /// Rotation
    /// </summary>
    Rotation,

    /// <summary>
    /// Scale
    /// </summary>
    Scale
}

/// <summary>
/// Interpolation
/// </summary>
public enum ModelInterpolation
{
    /// <summary>
    /// Linear
    /// </summary>
    Linear,

    /// <summary>
    /// Step
    /// </summary>
    Step,

    /// <summary>
    /// Cubic Spline
    /// </summary>
    CubicSpline
}

/// <summary>
/// Shadow mode for 3D models
/// </summary>
public enum ModelShadowMode
{
    /// <summary>
    /// Shadows disabled
    /// </summary>
    Off,

    /// <summary>
    /// Shadows always enabled
    /// </summary>
    On,

    /// <summary>
    /// Shadows enabled only in fullscreen view
    /// </summary>
    View
}

/// <summary>
/// SSAO mode for 3D models
/// </summary>
public enum ModelSsaoMode
{
    /// <summary>
    /// SSAO disabled
    /// </summary>
    Off,

    /// <summary>
    /// SSAO always enabled
    /// </summary>
    On,

    /// <summary>
    /// SSAO enabled only in fullscreen view
    /// </summary>
    View
}

/// <summary>
/// Ground shadow mode for 3D models
/// </summary>
public enum ModelGroundShadowMode
{
    /// <summary>
    /// Ground shadows disabled
    /// </summary>
    Off,

    /// <summary>
    /// Ground shadows always enabled
    /// </summary>
    On,

    /// <summary>
    /// Ground shadows enabled only in fullscreen view
    /// </summary>
    View,

    /// <summary>
    /// Ground shadows enabled in both application and fullscreen view
    /// </summary>
    Always
}
