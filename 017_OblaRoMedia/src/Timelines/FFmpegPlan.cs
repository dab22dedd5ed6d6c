using System;
using System.Collections.Immutable;
using System.IO;

namespace OblaRo.Media.Timelines;

/// <summary>
/// Everything needed to run one FFmpeg job: the arguments, and what the port
/// should expect back.  Nothing here depends on engines or processes.
/// </summary>
/// <param name="Arguments">The complete FFmpeg argument vector, ready to use.</param>
/// <param name="ExpectedDuration">
/// How long the command is expected to take – the render duration for a
/// render job, zero for a quick one.
/// </param>
public sealed record FFmpegPlan(string Arguments, TimeSpan ExpectedDuration)
{
	/// <summary>The option that makes FFmpeg read the filter graph from a file.</summary>
	public const string FilterScriptOption = "-filter_complex_script";

	/// <summary>Input pipes feeding <c>rawvideo</c> inputs composed in FFmpeg itself.</summary>
	public ImmutableArray<FFmpegPipe> Pipes { get; init; } = ImmutableArray<FFmpegPipe>.Empty;

	/// <summary>
	/// The composition graph as it appears inside <see cref="Arguments"/>'s
	/// <c>-filter_complex</c> option, or <see langword="null"/> when the plan
	/// carries no filtering.  A port that hands the graph over as a file instead
	/// rebuilds the arguments with <see cref="ArgumentsWithFilterScript"/>.
	/// </summary>
	public string? FilterGraph { get; init; }

	/// <summary>
	/// The plan's arguments with the filter graph moved from the command line
	/// into the named script file.  A port uses this where the platform has an
	/// argument-length limit: the <c>-filter_complex_script</c> option takes
	/// the same graph from a file.
	/// </summary>
	public string ArgumentsWithFilterScript(string scriptPath)
	{
		// A plan without filtering has nothing to move, so asking for script arguments is treated
		// as a caller error and throws.
		if (FilterGraph is not { } graph)
		{
			throw new InvalidOperationException("The plan carries no filter graph to move into a script.");
		}

		// The graph appears inline, announced by its option; everything
		// before and after is copied rather than rebuilt.
		string inline = "-filter_complex \"" + graph + "\"";
		// Ordinal matching compares the text exactly, so the inline graph must appear byte for
		// byte as "-filter_complex" followed by the quoted graph. A graph that was escaped or
		// quoted differently in Arguments is not found.
		int position = Arguments.IndexOf(inline, StringComparison.Ordinal);
		// Only the first occurrence is replaced. Failing here stops the port from writing a script
		// file that FFmpeg would never read.
		if (position < 0)
		{
			throw new InvalidOperationException("The plan's arguments do not carry its filter graph inline.");
		}

		// The prefix and suffix are copied as they stand. For example, "-y -filter_complex
		// \"[0][1]overlay\" out.mp4" with path p becomes "-y -filter_complex_script \"p\"
		// out.mp4".
		return string.Concat(
			Arguments.AsSpan(0, position),
			("-filter_complex_script \"" + scriptPath + "\"").AsSpan(),
			Arguments.AsSpan(position + inline.Length));
	}
}

/// <param name="PipeName">
/// The name to create.  On Windows it becomes <c>\\.\pipe\{PipeName}</c>; on
/// other platforms the path is a FIFO under the temporary directory.
/// </param>
/// <param name="SourceKey">Identifies the rendition the port should send into <paramref name="PipeName"/>.</param>
public sealed record FFmpegPipe(string PipeName, string SourceKey)
{
	/// <summary>The path an FFmpeg <c>-i</c> argument should use for this pipe on the current platform.</summary>
	public static string InputPath(string pipeName) =>
		OperatingSystem.IsWindows()
			? @"\\.\pipe\" + pipeName
			: Path.Combine(Path.GetTempPath(), pipeName + ".fifo");
}
