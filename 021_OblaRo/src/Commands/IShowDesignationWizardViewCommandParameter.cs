namespace OblaRo.Commands;

/// <summary>
/// Represents the necessary parameters to show the designation wizard.
/// </summary>
public interface IShowDesignationWizardViewCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    /// Gets the input mode.
    /// </summary>
    DesignationWizardInput InputMode { get; }
}
