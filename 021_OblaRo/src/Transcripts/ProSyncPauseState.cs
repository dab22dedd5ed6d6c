using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaRo.Transcripts
{
	using JsonSerializer = System.Text.Json.JsonSerializer;
    /// <summary>
    /// Durable pause checkpoint for ProSync, serialized as JSON. <see cref="Fingerprint"/> identifies the
    /// run; <see cref="MachineName"/> records the computer that paused it.
    /// </summary>
    public sealed class ProSyncPauseState
    {
        public string Fingerprint { get; set; }
        public string CheckpointFolderPath { get; set; }
        public string MachineName { get; set; }
        public DateTime PausedOnUtc { get; set; }
        public float PercentComplete { get; set; }

        /// <summary>
        /// True when this checkpoint was written on a different computer.
        /// </summary>
        [JsonIgnore]
        public bool IsPausedElsewhere => !string.IsNullOrEmpty(MachineName) && !string.Equals(MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);

        public string Serialize() => JsonSerializer.Serialize(this);

        public static bool TryParse(string? json, [NotNullWhen(true)] out ProSyncPauseState? state)
        {
            state = null;
            // Null, empty or whitespace input is rejected before parsing.
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                var parsed = JsonSerializer.Deserialize<ProSyncPauseState>(json);
                // A state with no fingerprint cannot identify its run, so it is rejected even if
                // the JSON is valid.
                if (parsed?.Fingerprint is not { Length: > 0 }) return false;
                state = parsed;
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
