namespace OblaRo.Commands;

/// <summary>
/// The records the new document is built from.
/// </summary>
public interface ICreateDocumentCommandParameter : IRecordCommandParameter
{
}
