/*
 * Builds case-creation failures for the user: each static factory returns a new exception whose
 * message says what failed, shows the affected path between Str.Nl2 breaks, and suggests a next
 * step.
 */
using OblaRo.Extensions;

namespace OblaRo.Data
{
  /// <summary>
  /// Reports that a new case could not be created, with a message that says what blocked it and
  /// what to do next.
  /// </summary>
  public class CaseCreationException : CaseDatabaseException, IUserFacingException
  {
    public CaseCreationException(string message) : base(message)
    { }

    public CaseCreationException(string message, System.Exception innerException) : base(message, innerException)
    { }

    /// <summary>
    /// The problem text is placed mid-sentence and followed by a period, so it should be a phrase
    /// with no final stop; for example, "missing table" gives "...is damaged: missing table.".
    /// </summary>
    public static CaseCreationException TemplateInvalid(string templatePath, string problem)
    {
      return new CaseCreationException(
        "The new case could not be created because the case template in the OblaRo installation is damaged: " +
        problem + "." + Str.Nl2 + templatePath + Str.Nl2 +
        "Reinstalling OblaRo replaces the template.");
    }

    /// <summary>
    /// The message tells the user the existing case was not changed, so it fits only a check made
    /// before anything is written.
    /// </summary>
    public static CaseCreationException AlreadyExists(string caseFolder)
    {
      return new CaseCreationException(
        "The new case could not be created because a case already exists in this folder:" + Str.Nl2 +
        caseFolder + Str.Nl2 +
        "Open that case instead, or choose a different name or location for the new case. " +
        "The existing case was not changed.");
    }

    /// <summary>
    /// Takes the same kind of problem phrase as TemplateInvalid.
    /// </summary>
    public static CaseCreationException CopyInvalid(string databasePath, string problem)
    {
      return new CaseCreationException(
        "The new case could not be created because its database could not be written to the case folder: " +
        problem + "." + Str.Nl2 + databasePath + Str.Nl2 +
        "Check that the folder is on a healthy drive and is not being changed by another program " +
        "(such as a sync or antivirus tool), or create the case in another folder.");
    }
  }
}
