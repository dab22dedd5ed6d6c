using System.Globalization;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.IO.Import.Transcripts;
using OblaRo.Licensing;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using Fake = OblaRo.Tests.Integrations.SkiaIntegrationTests.Fake;

namespace OblaRo.Tests.Core;

/// <summary>
/// The rules the caption exports rest on: designations laid back to back, each line's cue measured in the source
/// media, the slot filled or cut, and how each format writes its cues; the page:line transcript form the caption lines
/// come from; and what a refused licence activation leaves.
/// </summary>
public sealed class ExportRulesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("oblaro-export-").FullName;
    private readonly IDataContext _data = Fake.Of<IDataContext>();
    private readonly Deposition _deposition;
    private readonly DepositionSegment _segment;

    /// <summary>A deposition whose page 1 has five lines, playing 5–9, 9–13, 13–15, 15–18 and 18–20 s.</summary>
    public ExportRulesTests()
    {
        _deposition = new Deposition(_data) { Id = "SMITH JOHN" };
        _deposition.Transcript = _deposition.CreateTranscript();
        _segment = new DepositionSegment(_data) { Parent = _deposition };
        double[] stops = [5, 9, 13, 15, 18, 20];
        for (int i = 1; i < stops.Length; i++)
            _deposition.Transcript.Lines.Add(new TranscriptLine
            {
                Page = 1, Line = i, Index = i - 1, Prefix = "Q", Text = $"Line {i}", VideoStart = stops[i - 1], VideoStop = stops[i],
            });
    }

    public void Dispose() => Directory.Delete(_folder, true);

    private Designation Designation(int firstLine, int lastLine, double begin, double end, Highlighter? highlighter = null)
    {
        var designation = new Designation(_data) { Parent = _segment };
        designation.Limit = designation.CreateLimit();
        designation.Limit.PageLineRange = new PageLineRange(1, firstLine, 1, lastLine);
        designation.Limit.SetBeginTime(TimeSpan.FromSeconds(begin));
        designation.Limit.SetEndTime(TimeSpan.FromSeconds(end));
        designation.Limit.HighlighterId = highlighter?.AutoId ?? 0;
        return designation;
    }

    /// <summary>The scenes' captions exported as the export context hands them out, read back as lines.</summary>
    private async Task<string[]> Export(Func<IReadOnlyArray<ISceneRecord>, string, IExportContext, IExportToFile> format,
        Designation[] designations, params Highlighter[] highlighters)
    {
        var settings = new ExportSettings { UseHighlighterColorForClosedCaptions = highlighters.Length > 0 };
        var context = Fake.Of<IExportContext>(
            ("Settings", _ => settings),
            ("FileManager", _ => new FileManager(null!, null!, null!, null!)),
            ("Highlighters", _ => highlighters.AsReadOnlyArray()),
            ("Repository", _ => Fake.Of<IRepository>(("OpenRead", _ => Task.FromResult(Fake.Of<IRepositoryReadContext>())))));
        var scenes = designations.Select(d => Fake.Of<ISceneRecord>(("Attachment", _ => d))).ToArray().AsReadOnlyArray();
        var path = Path.Combine(_folder, "out", "captions.txt");

        await format(scenes, path, context).Export(ExecutionStatus.None);
        return File.ReadAllLines(path);
    }

    [Fact]
    public async Task DesignationsPlayBackToBackAndEachCueRunsFromThePreviousLinesStopToItsOwn()
    {
        // 10–19 s over lines 2–4, then 18–20 s over line 5: the first cue from the designation's begin to line 2's
        // stop, the next from that stop to its own, the last stretched over what is left of the 9 s slot; the
        // second designation follows at 9 s, numbered on.
        var srt = await Export((s, p, c) => new ScenesClosedCaptionSrtExport(s, p, c),
            [Designation(2, 4, 10, 19), Designation(5, 5, 18, 20)]);

        Assert.Equal([
            "1", "00:00:00,000 --> 00:00:03,000", "Line 2", "",
            "2", "00:00:03,000 --> 00:00:05,000", "Line 3", "",
            "3", "00:00:05,000 --> 00:00:09,000", "Line 4", "",
            "4", "00:00:09,000 --> 00:00:11,000", "Line 5", "",
        ], srt);
    }

    [Fact]
    public async Task ALineLongerThanTheSlotIsCutAndADesignationWithNoLineAfterItsBeginStillTakesItsTime()
    {
        // 10–12 s: line 2 would run 3 s, so it is cut to 2 s and line 3 dropped. 10–11 s over line 1, which stops
        // at 9 s, writes nothing but holds 2–3 s. Line 5 then starts at 3 s.
        var srt = await Export((s, p, c) => new ScenesClosedCaptionSrtExport(s, p, c),
            [Designation(2, 3, 10, 12), Designation(1, 1, 10, 11), Designation(5, 5, 18, 20)]);

        Assert.Equal([
            "1", "00:00:00,000 --> 00:00:02,000", "Line 2", "",
            "2", "00:00:03,000 --> 00:00:05,000", "Line 5", "",
        ], srt);
    }

    [Fact]
    public async Task WebVttStylesEachHighlighterAndMarksTheCuesOfTheDesignationsItsLimitNames()
    {
        var plaintiff = new Highlighter(_data) { Id = 3, Color = new Color(255, 200, 0, 0) };
        var defendant = new Highlighter(_data) { Id = 4, Color = new Color(255, 0, 0, 200) };

        var vtt = await Export((s, p, c) => new ScenesClosedCaptionVttExport(s, p, c),
            [Designation(5, 5, 18, 20, defendant), Designation(3, 3, 13, 15)], plaintiff, defendant);

        Assert.Equal([
            "WEBVTT", "",
            "STYLE", "::cue(.hl-3) {", $"  color: {plaintiff.Color.Hex}}}", "",
            "STYLE", "::cue(.hl-4) {", $"  color: {defendant.Color.Hex}}}", "",
            "1", "00:00:00.000 --> 00:00:02.000", "<c.hl-4>Line 5</c>", "",
            "2", "00:00:02.000 --> 00:00:04.000", "Line 3", "",
        ], vtt);
    }

    [Fact]
    public async Task SamiCuesCarryOnlyTheirStartInMillisecondsInsideTheClosedDocument()
    {
        var sami = await Export((s, p, c) => new ScenesClosedCaptionSamiExport(s, p, c),
            [Designation(2, 3, 10, 15)]);

        Assert.Equal("<SAMI>", sami[0]);
        Assert.Equal(["\t  <SYNC Start=0><P Class=ENCC>Line 2", "\t  <SYNC Start=3000><P Class=ENCC>Line 3", "  </BODY>", "</SAMI>"],
            sami[^4..]);
    }

    [Fact]
    public void ACaseActivityLogExportedOverAnEarlierOneReplacesIt()
    {
        var path = Path.Combine(_folder, "log", "activity.csv");
        var activity = new CaseActivity(_data) { ActivityOn = new DateTime(2024, 3, 1, 14, 5, 0), ActivityCode = CaseActivityType.RecordCreated };
        for (int i = 0; i < 2; i++)
            CaseActivityCsvExport.Export([activity], [], path, new FileManager(null!, null!, null!, null!), ExecutionStatus.None);

        var lines = File.ReadAllLines(path);
        Assert.Equal(2, lines.Length);
        Assert.Equal("Time,Machine,User,Activity,Details", lines[0]);
    }

    [Fact]
    public void ATranscriptLinesSyncScoreSavedUnderACommaCultureReadsBackTheSame()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var saved = new OblaRo.Dto.TranscriptLineDto(new TranscriptLine { Page = 1, Line = 1, Text = "Yes.", SyncScore = 0.875f });
            var read = new TranscriptLine();
            saved.CopyTo(read);
            Assert.Equal(0.875f, read.SyncScore);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task AnOnlineActivationIsRefusedWithItsReason()
    {
        Globals.Init(Fake.Of<ISkuInfo>(("Sku", _ => new Settings.Sku("Test", 0)), ("AppName", _ => "OblaRo"),
            ("Features", _ => new[] { Feature.Licensing_Provider_SoloOnline, Feature.Licensing_Provider_SoloOffline }),
            ("UserGrantableFeatures", _ => Array.Empty<Feature>())), true);
        using var app = new CoreApp();
        var licence = app.Get<ILicenseService>();

        // A licence ID that is no number is refused before the server is asked.
        await licence.Activate(LicenseActivationParameters.Online("ABC-1", "secret"));
        Assert.True(licence.Status.State.HasFlag(LicenseState.Flag_IsKeyOrPasswordInvalid));
        Assert.Contains("invalid", licence.Status.GetMessage());

        // The licence server refuses every activation: the status says it could not be reached.
        await licence.Activate(LicenseActivationParameters.Online("12345", "secret"));
        Assert.False(licence.Status.IsActive());
        Assert.True(licence.Status.State.HasFlag(LicenseState.Flag_IsServerInaccessible));
        Assert.StartsWith("Unable to reach the licensing server.", licence.Status.GetMessage());
    }

    [Fact]
    public void PageColonLineNumbersGiveThePagesThemselvesButAClockTimeIsText()
    {
        var raw = new List<string>();
        foreach (var page in new[] { 12, 13 })
            for (int line = 1; line <= 25; line++)
            {
                raw.Add($"{page}:{line}  Q.  Question {page}-{line} about the contract?");
                if (page == 12 && line == 3)
                    raw.Add("10:15 a.m. the witness returned.");
            }

        var best = new TranscriptImportEngine().Parse(
            new TranscriptSourceDocument { Lines = TextTranscriptSourceReader.ToSourceLines(raw) }, ExecutionStatus.None).Best!;

        Assert.Equal(50, best.Lines.Count);
        Assert.Equal((12, 1), (best.Lines[0].Page, best.Lines[0].Line));
        Assert.Equal((13, 1), (best.Lines[25].Page, best.Lines[25].Line));
        Assert.EndsWith("the witness returned.", best.Lines[2].Text);
    }
}
