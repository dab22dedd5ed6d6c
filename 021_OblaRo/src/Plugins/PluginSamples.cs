/*
 * Describes the sample extensions bundled with the app and turns each one into what an installed
 * plugin folder would hold. A PluginSample record carries a sample's caption, names, entry
 * function, permissions and the name of an embedded script resource. BuildManifest turns those
 * fields into a PluginManifest with a single report or export contribution, and LoadScript reads
 * the script text from the assembly. PluginSamples.All is the fixed catalog of five samples, which
 * share three permission arrays, and neither type keeps any state beyond these values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using OblaRo.Media;

namespace OblaRo.Plugins
{
	/// <summary>
	/// A bundled sample plugin, whose main script ships as an embedded resource.
	/// </summary>
	public sealed record PluginSample(
		string Caption,
		string Description,
		string Name,
		string ReportName,
		string EntryName,
		IReadOnlyList<string> Permissions,
		string ScriptResource)
	{
		/// <summary>The extension's identifier, derived from its name.</summary>
		public string Id => PluginIds.FromName(Name);

		/// <summary>Whether this sample is a report (the default) or an export.</summary>
		public ExtensionKind Kind { get; init; } = ExtensionKind.Report;

		/// <summary>The media kinds the sample takes; empty for every kind.</summary>
		public IReadOnlyList<MediaType> InputMediaTypes { get; init; } = System.Array.Empty<MediaType>();

		/// <summary>The sample's manifest, as a plugin folder's `manifest.json` would carry it.</summary>
		public PluginManifest BuildManifest()
		{
			// The contribution id is "export" or "report" depending on Kind, and Entry is the
			// script function the host invokes; the same object goes under Exports or Reports
			// below.
			var contribution = new PluginReportContribution { Id = Kind == ExtensionKind.Export ? "export" : "report", Name = ReportName, Entry = EntryName };
			// Every sample gets version 1.0.0, Kind is written in lowercase as "report" or
			// "export", and an empty InputMediaTypes becomes null so the manifest names no media
			// kinds.
			var manifest = new PluginManifest
			{
				Id = Id,
				Name = Name,
				Version = "1.0.0",
				Description = Description,
				Kind = Kind.ToString().ToLowerInvariant(),
				InputMediaTypes = InputMediaTypes.Count == 0 ? null : InputMediaTypes.Select(t => t.ToString()).ToArray(),
				//	Ordinal, so the permission list doesn't depend on the current culture.
				Permissions = Permissions.Order(StringComparer.Ordinal).ToArray(),
				Contributes = Kind == ExtensionKind.Export ? new PluginContributions { Exports = new[] { contribution } } : new PluginContributions { Reports = new[] { contribution } },
			};
			return manifest;
		}

		/// <summary>The sample's main script, as embedded resource text.</summary>
		public string LoadScript()
		{
			var assembly = typeof(PluginSample).Assembly;
			// The resource name must match the assembly's manifest resource name exactly, as in
			// "Plugins.Samples.transcript-srt.js"; a missing resource throws rather than yielding
			// empty script text.
			using var stream = assembly.GetManifestResourceStream(ScriptResource)
				?? throw new InvalidOperationException($"Missing embedded resource '{ScriptResource}'.");
			// StreamReader honours a byte-order mark and otherwise reads the resource as UTF-8.
			using var reader = new StreamReader(stream);
			return reader.ReadToEnd();
		}
	}

	/// <summary>The catalog of bundled sample plugins.</summary>
	public static class PluginSamples
	{
		/// <summary>
		/// Several samples share these arrays; BuildManifest sorts a copy, so the order written
		/// here never reaches a manifest.
		/// </summary>
		private static readonly string[] ReadAndWrite = { "case:read", "output:write" };
		private static readonly string[] ReadMediaAndWrite = { "case:read", "media:read", "output:write" };
		/// <summary>
		/// Only the animated GIF sample asks for ffmpeg:run.
		/// </summary>
		private static readonly string[] ReadFFmpegAndWrite = { "case:read", "ffmpeg:run", "output:write" };

		/// <summary>Every sample the app ships.</summary>
		public static IReadOnlyList<PluginSample> All { get; } = new[]
		{
			new PluginSample("Custom Transcript Report", "A report over a deposition's transcript, as a PDF", "Custom Transcript Report",
				"Custom Transcript Report", "generateReport", ReadMediaAndWrite, "Plugins.Samples.transcript-report-pdf.js")
				{ InputMediaTypes = new[] { MediaType.Deposition } },
			new PluginSample("Deponent Time Estimate Report", "A report of each deponent's designated time by highlighter, for the selected depositions or designation lists, as an Excel workbook", "Deponent Time Estimate Report",
				"Deponent Time Estimate Report", "generateReport", ReadAndWrite, "Plugins.Samples.deponent-time-estimate-xlsx.js")
				{ InputMediaTypes = new[] { MediaType.Deposition, MediaType.DesignationScript } },
			new PluginSample("Transcript to SubRip Captions", "An export that writes a synced transcript as SubRip (.srt) closed captions, one file per video segment",
				"Transcript to SubRip Captions", "Transcript to SubRip Captions", "exportCaptions", ReadMediaAndWrite, "Plugins.Samples.transcript-srt.js")
				{ Kind = ExtensionKind.Export, InputMediaTypes = new[] { MediaType.Deposition } },
			new PluginSample("Clip to Animated GIF", "An export that converts each selected clip to an animated GIF with ffmpeg, condensing a clip longer than ten seconds into ten",
				"Clip to Animated GIF", "Clip to Animated GIF", "exportGifs", ReadFFmpegAndWrite, "Plugins.Samples.clip-gif.js")
				{ Kind = ExtensionKind.Export, InputMediaTypes = new[] { MediaType.Clip } },
			new PluginSample("Document to PowerPoint Deck", "An export that puts each selected page on a slide of a PowerPoint deck (.pptx), with its ID, name and Bates number",
				"Document to PowerPoint Deck", "Document to PowerPoint Deck", "exportDeck", ReadMediaAndWrite, "Plugins.Samples.pages-pptx.js")
				{ Kind = ExtensionKind.Export, InputMediaTypes = new[] { MediaType.Document, MediaType.Page, MediaType.Image } },
		};
	}
}
