namespace OblaRo.Web
{
	public static class ServerStatusExtensions
	{
		/// <summary>
		/// True only when a status is known, it names the licence activation server, and it reports
		/// a problem (unreachable or other). An unknown status, as before any check, gives false.
		/// </summary>
		public static bool IsLicenseActivationUnavailable(this ServerStatus status)
			=> status.HasFlag(ServerStatus.Flag_Status_Known)
				&& status.HasFlag(ServerStatus.Flag_Server_LicenseActivation)
				&& (status & ServerStatus.Mask_Status_Problem) != 0;
	}
}
