using System;

namespace OblaRo {
	/// <summary>
	/// The base type for any exceptions related to opening a case.
	/// </summary>
	public class CaseOpenException : Exception {
		public CaseOpenException(string message) : base(message) {
		}

		/// <summary>
		/// Keeps the underlying failure available as InnerException for callers.
		/// </summary>
		public CaseOpenException(string message, Exception innerException) : base(message, innerException) {
		}
	}
}
