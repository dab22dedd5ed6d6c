using System;

namespace OblaRo {
	/// <summary>
	/// No case was present in the context.
	/// </summary>
	public class CaseNotAvailableException : InvalidOperationException {
		/// <summary>
		/// Derives from InvalidOperationException, so CaseOpenException handlers never catch it.
		/// </summary>
		public CaseNotAvailableException() : this("No case is available for the requested operation.") {
		}

		public CaseNotAvailableException(string message) : base(message) {
		}
	}
}
