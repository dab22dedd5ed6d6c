/*
 * Options for a key-capture prompt: caption, placeholder, starting value, a Regex Filter, and
 * whether feedback is hidden in presentation.
 */
using System.Text.RegularExpressions;

namespace OblaRo.Services;

public class KeyHookCaptureOptions
{
    public string Caption { get; set; }
    public string Placeholder { get; set; }
    public string InitialValue { get; set; }
    public Regex Filter { get; set; }
    public bool HideFeedbackInPresentation { get; set; }
}
