/*
 * Stores a snapshot of one license activation for history tracking. The status constructor copies
 * the status's identifying and diagnostic fields. FillSerializableFields registers every property
 * with a getter and setter so the base serializer can read and write it.
 */
using System;
using OblaRo.Data;

namespace OblaRo.Licensing;

/// <summary>
/// Serializable model object to store history of license activations for tracking.
/// </summary>
public class LicenseActivation : SerializableObject<LicenseActivation>
{
	/// <summary>
	/// Leaves every property at its default value.
	/// </summary>
	public LicenseActivation() : base()
	{
	}

	/// <summary>
	/// LastSeenDate, InstallationName and IsRemote are not taken from the status and stay null
	/// here. ProviderName is read through status.Provider, so the status must carry a provider.
	/// </summary>
	public LicenseActivation ( LicenseStatus status, DateTime activationDate ) : base()
	{
		this.ActivationDate = activationDate;
		this.State = status.State;
		this.ProviderName = status.Provider.ProviderName;
		this.LicenseType = status.LicenseType;
		this.LicenseKeyMasked = status.LicenseKeyMasked;
		this.ExpirationDate = status.ExpirationDate;
		this.HardwareId = status.HardwareId;
		this.InstallationId = status.InstallationId;
		this.DiagnosticCode = status.DiagnosticCode;
		this.DiagnosticMessage = status.DiagnosticMessage;
	}

	protected override void FillSerializableFields ( IDataFields fields )
	{
		// Base fields are registered first; this type's thirteen fields follow.
		base.FillSerializableFields ( fields );

		// The field names come from nameof, so renaming a property also renames its serialized
		// field.
		fields.ForType<LicenseActivation>()
			.Add ( nameof ( ActivationDate ), r => r.ActivationDate, ( r, v ) => r.ActivationDate = v )
			.Add ( nameof ( LastSeenDate ), r => r.LastSeenDate, ( r, v ) => r.LastSeenDate = v )
			.Add ( nameof ( State ), r => r.State, ( r, v ) => r.State = v )
			.Add ( nameof ( ProviderName ), r => r.ProviderName, ( r, v ) => r.ProviderName = v )
			.Add ( nameof ( LicenseType ), r => r.LicenseType, ( r, v ) => r.LicenseType = v )
			.Add ( nameof ( LicenseKeyMasked ), r => r.LicenseKeyMasked, ( r, v ) => r.LicenseKeyMasked = v )
			.Add ( nameof ( ExpirationDate ), r => r.ExpirationDate, ( r, v ) => r.ExpirationDate = v )
			.Add ( nameof ( HardwareId ), r => r.HardwareId, ( r, v ) => r.HardwareId = v )
			.Add ( nameof ( InstallationId ), r => r.InstallationId, ( r, v ) => r.InstallationId = v )
			.Add ( nameof ( InstallationName ), r => r.InstallationName, ( r, v ) => r.InstallationName = v )
			.Add ( nameof ( DiagnosticCode ), r => r.DiagnosticCode, ( r, v ) => r.DiagnosticCode = v )
			.Add ( nameof ( DiagnosticMessage ), r => r.DiagnosticMessage, ( r, v ) => r.DiagnosticMessage = v )
			.Add ( nameof ( IsRemote ), r => r.IsRemote, ( r, v ) => r.IsRemote = v );
	}

	/// <summary>
	/// Internal, yet still registered above, so it is serialized along with the public fields.
	/// </summary>
	internal LicenseState State { get; set; }

	public DateTime ActivationDate { get; set; }

	public DateTime? LastSeenDate { get; set; }

	public string? ProviderName { get; set; }

	public string? LicenseType { get; set; }

	public string? LicenseKeyMasked { get; set; }

	public DateTime? ExpirationDate { get; set; }

	public string? HardwareId { get; set; }

	public string? InstallationId { get; set; }

	public string? InstallationName { get; set; }

	public string? DiagnosticCode { get; set; }

	public string? DiagnosticMessage { get; set; }

	public bool? IsRemote { get; set; }
}
