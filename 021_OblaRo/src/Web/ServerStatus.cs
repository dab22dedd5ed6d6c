/*
 * Packs a status byte and server capability bits into one flags value, which the masks split
 * apart.
 */
using System;

namespace OblaRo.Web
{
	/// <summary>Represents a status / capability set for the OblaRo web services.</summary>
	[Flags]
	public enum ServerStatus
	{
		Unknown							= 0b00000000_00000000_00000000_00000000,

		Ok								= 0b00000000_00000000_00000000_00000001,
			
		/// <summary>
		/// Covers bits 8 through 30, leaving out the sign bit and status byte; Ok |
		/// Flag_Server_OblaRoWebApi masked with this leaves just the web API flag.
		/// </summary>
		Mask_Server						= 0b01111111_11111111_11111111_00000000,

		Flag_Server_LicenseActivation	= 0b00000000_00000000_00000001_00000000,

		Flag_Server_LicenseValidation	= 0b00000000_00000000_00000010_00000000,

		Flag_Server_LicenseManagement	= 0b00000000_00000000_00000100_00000000,


		
		Flag_Server_OblaRoWebsite		= 0b00000000_00000001_00000000_00000000,

		Flag_Server_DownloadsWebsite	= 0b00000000_00000010_00000000_00000000,

		Flag_Server_SupportWebsite		= 0b00000000_00000100_00000000_00000000,

		Flag_Server_OblaRoWebApi			= 0b00000000_00001000_00000000_00000000,


		Mask_Status						= 0b00000000_00000000_00000000_11111111,

		/// <summary>
		/// Shares bit 0 with Ok, so testing either gives the same result.
		/// </summary>
		Flag_Status_Known				= 0b00000000_00000000_00000000_00000001,

		/// <summary>
		/// A nonzero result after masking means some problem flag is set.
		/// </summary>
		Mask_Status_Problem				= 0b00000000_00000000_00000000_11111110,

		Flag_Status_Unreachable 		= 0b00000000_00000000_00000000_00000010,

		Flag_Status_OtherProblem		= 0b00000000_00000000_00000000_10000000

	}
}
