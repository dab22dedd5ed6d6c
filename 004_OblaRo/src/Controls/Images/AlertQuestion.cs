namespace OblaRo.Controls.Images;

/// <summary>
/// The question icon of a message: a question mark in a circle.
/// </summary>
public class AlertQuestion() : AlertIcon("?");
