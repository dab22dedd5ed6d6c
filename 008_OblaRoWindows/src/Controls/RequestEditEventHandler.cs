namespace OblaRo.Windows.Controls;

/// <summary>
///   Represents the method that handles an edit request.
/// </summary>
public delegate void RequestEditEventHandler(object sender, RequestEditEventArgs e);
