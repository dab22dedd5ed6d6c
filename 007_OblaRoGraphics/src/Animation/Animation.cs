namespace OblaRo.Graphics.Animation;

/// <summary>
/// The base of every animation record.
/// </summary>
public abstract record Animation;
