namespace OblaRo.IO;

/// <summary>
/// How designation lines are written: the text around each line and between page, line and
/// range ends.
/// </summary>
public class DesignationSerializerOptions
{
    /// <summary>The form text imports read: "12 3 14 25".</summary>
    public static DesignationSerializerOptions Default { get; } = new();

    /// <summary>The form people read: "12:3 - 14:25".</summary>
    public static DesignationSerializerOptions Friendly { get; } = new()
    {
        PageLineSeparator = ":",
        PageLineRangeSeparator = " - ",
    };

    public string LinePrefix { get; set; } = string.Empty;

    public string LineSuffix { get; set; } = string.Empty;

    public string PageLineSeparator { get; set; } = " ";

    public string PageLineRangeSeparator { get; set; } = " ";
}
