/*
 * Reports a licensing failure together with the license state that caused it. The state-only
 * constructors use the state's caption as the message. A null state is stored as its default
 * value.
 */
using System;
using System.Collections.Generic;

namespace OblaRo.Licensing;

public class LicenseException : Exception
{
	#region Constructors

	/// <summary>
	/// Uses LicenseState.Unknown and its caption.
	/// </summary>
	public LicenseException() : this ( LicenseState.Unknown )
	{
	}

	public LicenseException ( LicenseState state ) : this ( state.GetCaption(), state )
	{
	}

	public LicenseException ( LicenseState state, Exception innerException )
		: this ( state.GetCaption(), state, innerException )
	{
	}

	public LicenseException ( string? message, LicenseState? state ) : base ( message )
	{
		this.State = state.GetValueOrDefault();
	}

	public LicenseException ( string? message, LicenseState? state, Exception? innerException )
		: base ( message, innerException )
	{
		this.State = state.GetValueOrDefault();
	}

	#endregion

	#region Properties

	public LicenseState State { get; }

	#endregion
}
