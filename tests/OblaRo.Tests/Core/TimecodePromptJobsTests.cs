using OblaRo.ViewModels;

namespace OblaRo.Tests.Core;

/// <summary>The syncher's timecode prompt, typed into as its text box sets its value.</summary>
public class TimecodePromptJobsTests
{
    [Fact]
    public void ATypedTimecodeIsCaptionedAndAMistypedOrNegativeOneIsRefusedWithoutACaption()
    {
        using var app = new CoreApp();
        // The prompt as the syncher gets it, with a video's range as its bounds.
        var prompt = (TimecodePromptDialogViewModel)app.Get<Func<ITimecodePromptDialogViewModel>>()();
        prompt.Minimum = TimeSpan.Zero;
        prompt.Maximum = TimeSpan.FromMinutes(10);

        prompt.Value = "1:30";
        Assert.Equal(("1 minute, 30 seconds", true), (prompt.TimecodeCaption, prompt.IsValid));
        prompt.Value = "1:3x";
        Assert.Equal(("", false), (prompt.TimecodeCaption, prompt.IsValid));
        prompt.Value = "-5";
        Assert.Equal(("", false), (prompt.TimecodeCaption, prompt.IsValid));
    }
}
