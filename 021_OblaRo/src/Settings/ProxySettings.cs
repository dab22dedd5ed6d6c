/*
 * Stores proxy host, port and credentials as change-notifying properties. SetDefaults resets them
 * to empty strings and port 80.
 */
namespace OblaRo.Settings;

public class ProxySettings : Settings<ProxySettings>
{
	public override void SetDefaults()
	{
		Host = string.Empty;
		Port = 80;
		Username = string.Empty;
		Password = string.Empty;
		Domain = string.Empty;
	}

	/// <summary>
	/// Every member is a string or an int, so deepCopy has no effect and the values are assigned
	/// directly.
	/// </summary>
	public override void CopyTo(ProxySettings destination, bool deepCopy = false)
	{
		destination.Host = Host;
		destination.Port = Port;
		destination.Username = Username;
		destination.Password = Password;
		destination.Domain = Domain;
	}

	public string Host
	{
		get => _host;
		set => Notifier.SetProperty(ref _host, value);
	}
	/// <summary>
	/// The null-forgiving default leaves each string field null until SetDefaults or a setter
	/// assigns it.
	/// </summary>
	private string _host = default!;

	public int Port
	{
		get => _port;
		set => Notifier.SetProperty(ref _port, value);
	}
	private int _port = default!;

	public string Username
	{
		get => _username;
		set => Notifier.SetProperty(ref _username, value);
	}
	private string _username = default!;

	public string Password
	{
		get => _password;
		set => Notifier.SetProperty(ref _password, value);
	}
	private string _password = default!;

	public string Domain
	{
		get => _domain;
		set => Notifier.SetProperty(ref _domain, value);
	}
	private string _domain = default!;
}
