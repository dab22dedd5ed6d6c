namespace OblaRo.Commands;

/// <summary>
/// This command parameter describes how the designation wizard will be triggered.
/// </summary>
public class ShowDesignationWizardCommandParameter : RecordCommandParameter, IShowDesignationWizardViewCommandParameter
{
    /// <summary>
    /// Gets or sets how the designation wizard will be used.
    /// </summary>
    public DesignationWizardInput InputMode { get; set; }
}
