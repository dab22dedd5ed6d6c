/*
 * Reads the plugin blocklist from a cached file or from the online update manifest. FetchLatest
 * downloads the manifest to a temporary file, pulls out the blocklist array, parses it and only
 * then writes that array's raw text to the cache, which LoadCached parses the same way later.
 * Read, parse and download failures are logged as warnings and answered with null.
 */
using System.Text.Json;
using OblaRo.IO;

namespace OblaRo.Plugins;

using JsonSerializer = System.Text.Json.JsonSerializer;

/// <summary>
/// Reads the plugin blocklist from the update manifest (its "pluginBlocklist" array of
/// { id, versions, reason }) and keeps the last good copy in the authoring kit's folder.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IPluginBlocklistProvider))]
public class PluginBlocklistProvider(IPaths paths, IFileManager fileManager) : IPluginBlocklistProvider
{
    /// <summary>
    /// Web defaults match property names case-insensitively and expect camel case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private string CachePath => Path.Combine(paths.PluginsFolder, PluginAuthoringKit.FolderName, "blocklist.json");

    public PluginBlocklist LoadCached()
    {
        try
        {
            // No cache file gives null, not an empty blocklist.
            return File.Exists(CachePath) ? Parse(File.ReadAllText(CachePath)) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warning("The cached plugin blocklist could not be read.", LogAspect.Plugins, ex.Message);
            return null;
        }
    }

    /// <summary>Null when updates are not fetched online, or the manifest cannot be had.</summary>
    public async Task<PluginBlocklist> FetchLatest(CancellationToken token = default)
    {
        if (!Globals.HasFeature(Feature.Updates_Online))
            return null;

        var manifestPath = Path.GetTempFileName();
        try
        {
            var uri = Web.WebServiceAddress.Rebase(string.Format(Properties.Resources.App_UpdatesUri, Constants.ReleaseTrackDefault));
            // The ticks query value makes each request address different, so a cached response is
            // not reused.
            await fileManager.DownloadFile($"{uri}?dc={DateTime.Now.Ticks}", manifestPath, 10);
            using var manifest = JsonDocument.Parse(await File.ReadAllTextAsync(manifestPath, token));
            var list = manifest.RootElement.EnumerateObject()
                .FirstOrDefault(p => string.Equals(p.Name, "pluginBlocklist", StringComparison.OrdinalIgnoreCase));
            // A missing property leaves a default JsonProperty whose value kind is Undefined, so
            // this also covers a manifest without the array.
            if (list.Value.ValueKind != JsonValueKind.Array)
                return null;

            var text = list.Value.GetRawText();
            var blocklist = Parse(text);
            fileManager.EnsureFolder(Path.GetDirectoryName(CachePath));
            await File.WriteAllTextAsync(CachePath, text, token);
            return blocklist;
        }
        catch (Exception ex) when (ex is IOException or JsonException or HttpRequestException or TaskCanceledException or FormatException)
        {
            Log.Warning("The plugin blocklist could not be fetched.", LogAspect.Plugins, ex.Message);
            return null;
        }
        finally
        {
            // The temporary file is removed whether the fetch succeeds or fails.
            File.Delete(manifestPath);
        }
    }

    /// <summary>
    /// A JSON null array parses to an empty blocklist.
    /// </summary>
    private static PluginBlocklist Parse(string json) =>
        new(JsonSerializer.Deserialize<PluginBlocklist.Entry[]>(json, Json) ?? []);
}
