using OblaRo;

namespace OblaRo {
	/// <summary>
	/// Thrown to indicate that a case could not be recognized.
	/// </summary>
	public class CaseNotValidException : CaseOpenException {
		/// <summary>
		/// Parameterless form supplies the generic message for an unrecognized case.
		/// </summary>
		public CaseNotValidException() : this("No case could be found in the case folder.") {
		}

		/// <summary>
		/// Lets subclasses such as CaseDatabaseNotFoundException supply their own message.
		/// </summary>
		public CaseNotValidException(string message) : base(message) {

		}
	}
}
