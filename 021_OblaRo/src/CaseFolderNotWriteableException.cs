namespace OblaRo {
	/// <summary>
	/// Thrown when the case folder could not be written to.
	/// </summary>
	public class CaseFolderNotWriteableException : CaseOpenException {
		/// <summary>
		/// Fixed message; handlers of CaseOpenException also catch this.
		/// </summary>
		public CaseFolderNotWriteableException() : base("Unable to save to the case folder.") {
		}
	}
}
