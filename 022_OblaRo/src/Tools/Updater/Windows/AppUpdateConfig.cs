/*
 * AppUpdate and AppUpdateConfig are plain property bags that mirror the descriptor's JSON, and
 * DescriptorJson turns that JSON text into an AppUpdateConfig with its nested AppUpdate filled in.
 */
namespace OblaRo.Tools.Updater.Windows
{
    public class AppUpdate
    {
        public string Version { get; set; }
        public string MinVersion { get; set; }
        public string MaxVersion { get; set; }
        public string Platform { get; set; }
        public string Sku { get; set; }
        public string Description { get; set; }
        public string Filename { get; set; }
        public string InfoUri { get; set; }
        public string ReleaseNotes { get; set; }
    }

    public class AppUpdateConfig
    {
        public AppUpdate Update { get; set; }
        public string InstallPath { get; set; }
        public string PreInstallCommand { get; set; }
        public string PostInstallCommand { get; set; }
        public string OriginalVersion { get; set; }
    }

    internal static class DescriptorJson
    {
        /// <summary>
        /// Names match case-insensitively, so a JSON key such as "installPath" still fills
        /// InstallPath.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions Options = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        };

        public static AppUpdateConfig Deserialize(string json)
        {
            // Malformed JSON makes this throw a JsonException, and the literal null yields a null
            // config.
            return System.Text.Json.JsonSerializer.Deserialize<AppUpdateConfig>(json, Options);
        }
    }
}
