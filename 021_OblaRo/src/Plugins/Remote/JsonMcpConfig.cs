using System.Text.Json;
using System.Text.Json.Nodes;

namespace OblaRo.Plugins.Remote;

/// <summary>A client's JSON config file holding its servers under one key, with OblaRo's entry named oblaro.</summary>
internal static class JsonMcpConfig
{
    /// <summary>Writes the oblaro entry under <paramref name="serversKey"/>, keeping the rest of the file; returns the text written.</summary>
    public static string Write(string configPath, string serversKey, JsonObject entry)
    {
        JsonObject root;
        if (File.Exists(configPath))
        {
            string existing = File.ReadAllText(configPath);
            // An empty or whitespace-only file is treated as an empty object instead of a parse
            // error.
            root = string.IsNullOrWhiteSpace(existing)
                ? new JsonObject()
                : JsonNode.Parse(existing) as JsonObject ?? throw new InvalidDataException(configPath + " is not a JSON object.");
        }
        else
        {
            root = new JsonObject();
        }

        // A servers key that is missing or holds a non-object value is replaced by an empty
        // object, discarding that value.
        if (root[serversKey] is not JsonObject servers)
        {
            servers = new JsonObject();
            root[serversKey] = servers;
        }
        // An existing oblaro entry is overwritten whole; fields not in the new entry are
        // dropped.
        servers["oblaro"] = entry;

        string updated = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        // Creating the folder lets the first write succeed when the client has never made its
        // config directory.
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        File.WriteAllText(configPath, updated);
        return updated;
    }

    /// <summary>The file's oblaro entry under <paramref name="serversKey"/> has this build's sidecar as its command.</summary>
    public static bool IsWritten(string configPath, string serversKey, string sidecarPath)
    {
        // Any read or parse failure, including a command that is not a string, reads as not
        // written.
        try
        {
            if (!File.Exists(configPath))
            {
                return false;
            }
            JsonObject? root = JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject;
            string? command = root?[serversKey]?["oblaro"]?["command"]?.GetValue<string>();
            // Paths compare case-insensitively, so a drive letter in a different case still
            // matches.
            return string.Equals(command, sidecarPath, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
