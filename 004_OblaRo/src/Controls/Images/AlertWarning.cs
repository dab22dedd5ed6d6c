namespace OblaRo.Controls.Images;

/// <summary>
/// The warning icon of a message: an exclamation mark in a circle.
/// </summary>
public class AlertWarning() : AlertIcon("!");
