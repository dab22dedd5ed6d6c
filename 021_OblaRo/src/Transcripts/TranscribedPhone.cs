/*
 * Holds one phone label and its duration; a null label prints as silence.
 */
using System.Web;

namespace OblaRo.Transcripts;

public sealed class TranscribedPhone
{
    public override string ToString()
    {
        return Phone ?? "(silence)";
    }

    public string? Phone { get; set; }
    public double? Duration { get; set; }
}
