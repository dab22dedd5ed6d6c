using System.Text.Json;
using JsonSerializer = System.Text.Json.JsonSerializer;
using OblaRo.IO;

namespace OblaRo.Services;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IInstanceIdProvider))]
public sealed class InstanceIdProvider : IInstanceIdProvider
{
	private readonly string _filePath;

	public InstanceIdProvider(IFileOperations f)
	{
		f.EnsureFolder(Paths.DefaultUserStorageFolder);
        _filePath = Path.Combine(Paths.DefaultUserStorageFolder, "instance.json");
	}

	public string GetInstanceId()
	{
		// A missing or unreadable file, bad JSON or a blank id all fall through to regeneration,
		// which overwrites the file.
		try
		{
			if (File.Exists(_filePath))
			{
				string json = File.ReadAllText(_filePath);
				StoredInstanceIdentity? existing = JsonSerializer.Deserialize<StoredInstanceIdentity>(json);

				if (!string.IsNullOrWhiteSpace(existing?.InstanceId))
					return existing.InstanceId;
			}
		}
		catch
		{
			// ignore and regenerate
		}

		// Create a random identifier of the form oc-xxxxxxxxxxxxxxxxxxx and store it.
		string  rand        = Guid.NewGuid().ToString("D").ToLowerInvariant().Substring(4, 19);
		// rand is characters 4–22 of the 36-character "D" form, which include the hyphens at 8, 13
		// and 18.
		StoredInstanceIdentity stored = new(InstanceId: "oc-" + rand, Sku: Globals.Sku.ToString(), CreatedUtc: DateTimeOffset.UtcNow);

		try
		{
			string json     = JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true });
			File.WriteAllText(_filePath, json);
		}
		catch
		{
			// ignore, even if we can't write this to disk we want to report the identifier.
		}
		// If the write failed, this id isn't kept and the next call creates another.
		return stored.InstanceId;
	}

	private sealed record StoredInstanceIdentity(string InstanceId, string Sku, DateTimeOffset CreatedUtc);
}
