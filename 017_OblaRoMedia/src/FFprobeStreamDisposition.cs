/*
 * Holds the attached_pic disposition flag from an ffprobe stream entry.
 */
using System.Text.Json.Serialization;

using OblaRo.Media;

namespace OblaRo.Media
{
    public class FFprobeStreamDisposition
    {
        [JsonPropertyName("attached_pic")]
        public int AttachedPicture { get; set; }
    }
}
