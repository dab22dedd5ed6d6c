namespace OblaRo.Controls.Images;

/// <summary>
/// The info icon of a message: a letter i in a circle.
/// </summary>
public class AlertInfo() : AlertIcon("i");
