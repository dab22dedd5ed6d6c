namespace OblaRo {
	/// <summary>
	/// Thrown when the case database could not be found.
	/// </summary>
	public class CaseDatabaseNotFoundException : CaseNotValidException {
		/// <summary>
		/// Derives from CaseNotValidException, so handlers of either type catch it.
		/// </summary>
		public CaseDatabaseNotFoundException() : base("No case database could be found in the case folder.") {
		}
	}
}
