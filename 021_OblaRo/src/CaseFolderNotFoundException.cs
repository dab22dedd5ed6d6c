namespace OblaRo {
	/// <summary>
	/// Thrown when the case folder could not be found.
	/// </summary>
	public class CaseFolderNotFoundException : CaseOpenException {
		/// <summary>
		/// Fixed message; handlers of CaseOpenException also catch this.
		/// </summary>
		public CaseFolderNotFoundException() : base("The case folder could not be found.") {
		}
	}
}
