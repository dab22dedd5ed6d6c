/*
 * Transcript property values are shown against a transcript but saved to its deposition record,
 * because RecordToSave returns the deposition. The deponent value trims its input and rejects
 * blank text. Its label and warning depend on IsNonDepoTranscript. The date value parses the text
 * it is given. Any text it cannot parse is kept as a string, and Validate treats a string as the
 * sign of failure and shows a warning.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels;

public abstract class TranscriptPropertyValue : WriteablePropertyValue
{
    public Deposition Deposition { get; }

    /// <summary>
    /// The transcript passed to the base constructor is the displayed record, while the deposition
    /// is the one written.
    /// </summary>
    protected override IRecord RecordToSave => Deposition;

    protected TranscriptPropertyValue(string name, DataField field, Transcript transcript, Deposition deposition,
        PropertiesViewModel vm) : base(name, field, transcript, vm)
    {
        Deposition = deposition;
    }
}

public class DeponentPropertyValue : TranscriptPropertyValue
{
    public DeponentPropertyValue(DataField field, Transcript transcript, Deposition deposition, PropertiesViewModel vm)
        : base(GetLabel(deposition), field, transcript, deposition, vm)
    {
    }

    internal static string GetLabel(Deposition deposition)
    {
        // Null Attributes counts as a deposition and gives the label "Deponent".
        return deposition.Attributes?.IsNonDepoTranscript == true ? "Transcript Name" : "Deponent";
    }

    protected override object ConvertValueFromString(string value)
    {
        // Trimming happens before Validate, so input of "   " arrives there as an empty string and
        // is rejected.
        return value?.Trim();
    }

    protected override async Task<bool> Validate(object value)
    {
        if (string.IsNullOrWhiteSpace(value as string))
        {
            string message = Deposition.Attributes?.IsNonDepoTranscript == true
                ? "A transcript must have a name." + Str.Nl2 + "Please enter a transcript name."
                : "A deposition must have a deponent." + Str.Nl2 + "Please enter the deponent's name as \"Last, First\".";
            await ViewModel.NavigationService.ShowWarningDialog(message, "Error", false);
            return false;
        }

        return true;
    }
}

public class TranscriptDatePropertyValue : TranscriptPropertyValue
{
    public TranscriptDatePropertyValue(DataField field, Transcript transcript, Deposition deposition, PropertiesViewModel vm)
        : base("Transcript Date", field, transcript, deposition, vm)
    {
    }

    // Attempt to convert a transcript date string to a datetime.  Returns
    // true if the string is empty (null date) or is a recognizable date/time.
    internal static bool TryConvert(string text, out DateTime? date)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            date = null;
            return true;
        }

        // Surrounding spaces are removed before parsing, so " 1/31/2026 " parses the same as
        // "1/31/2026".
        if (TranscriptToolkit.TryParseTranscriptDate(text.Trim(), out DateTime parsed))
        {
            date = parsed;
            return true;
        }

        date = null;
        return false;
    }

    protected override string ConvertValueToString(object value)
    {
        // A value that is not a DateTime becomes a null DateTime? before formatting.
        return (value as DateTime?).ToTranscriptDateTimeString(false);
    }

    protected override object ConvertValueFromString(string value)
    {
        // On success this returns the DateTime, or null for blank text. On failure it returns the
        // original string, which is the signal Validate checks for.
        return TryConvert(value, out DateTime? date) ? (object)date : value;
    }

    protected override async Task<bool> Validate(object value)
    {
        // A parsed DateTime passes. So does null from blank input, because neither one is a
        // string.
        if (!(value is string text))
        {
            return true;
        }

        string message = "'" + text + "' is not a recognized date." + Str.Nl2
            + "Please enter a date such as 2026-01-31 or 1/31/2026, optionally followed by a time.";
        await ViewModel.NavigationService.ShowWarningDialog(message, "Error", false);
        return false;
    }
}
