namespace OblaRo.Web
{
	/// <summary>
	/// Where the program's own web services (updates, help, showcase and plugin feeds) are reached.
	/// The addresses the resources name keep their paths; their scheme, host and port come from
	/// <see cref="ServicesBaseUrl"/>, which points at this machine unless it is set otherwise.
	/// </summary>
	public static class WebServiceAddress
	{
		/// <summary>The scheme, host and port the service addresses are sent to.</summary>
		public static string ServicesBaseUrl { get; set; } = "http://localhost";

		/// <summary>
		/// "https://www.vendor.example/updates/stable.json" gives
		/// "http://localhost/updates/stable.json" with the default base.
		/// </summary>
		public static string Rebase(string url)
		{
			var target = new Uri(ServicesBaseUrl, UriKind.Absolute);
			var address = new UriBuilder(url) { Scheme = target.Scheme, Host = target.Host, Port = target.Port };
			return address.Uri.AbsoluteUri;
		}
	}
}
