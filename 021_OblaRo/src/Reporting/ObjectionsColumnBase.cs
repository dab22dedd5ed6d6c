/*
 * Shared settings and loading logic for objection, response and ruling columns. Besides colours
 * and format strings for each party, it holds a source file path and a regular expression.
 * FillContent reads that file line by line, turns each valid line into a Remark in Content, and
 * collects per-line problems in Errors. CopyTo transfers the settings but not the loaded Content
 * or Errors.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Utils;
using OblaRo.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace OblaRo.Reporting
{
	/// <summary>
	/// Represents settings for constructing a report column with objections,
	/// responses, or rulings.
	/// </summary>
	public abstract class ObjectionsColumnBase : ObjectionReportColumn
	{
		// Public properties

		public IReadOnlyArray<Remark> Content
		{
			get => _content;
			protected set => _content = value;
		}

		public IReadOnlyArray<Remark> Errors
		{
			get => _errors;
			protected set => _errors = value;
		}

		public Color PlaintiffColor
		{
			get => _plaintiffColor;
			set => Notifier.SetProperty(ref _plaintiffColor, value);
		}

		public Color DefendantColor
		{
			get => _defendantColor;
			set => Notifier.SetProperty(ref _defendantColor, value);
		}

		public string PlaintiffFormat
		{
			get => _plaintiffFormat;
			set => Notifier.SetProperty(ref _plaintiffFormat, value);
		}

		public string DefendantFormat
		{
			get => _defendantFormat;
			set => Notifier.SetProperty(ref _defendantFormat, value);
		}

		public string FilePath
		{
			get => _filePath;
			set => Notifier.SetProperty(ref _filePath, value);
		}

		public string ParseExpression
		{
			get => _parseExpression;
			set => Notifier.SetProperty(ref _parseExpression, value);
		}

		/// <summary>
		/// Default pattern of seven tab-separated fields: transcript, begin page, begin line, end
		/// page, end line, text and party. Only text may be empty, no field can hold a tab, and the
		/// pattern is unanchored.
		/// </summary>
		public static string ParseExpressionTsv => @"(?<transcript>[\S ]+)\t(?<beginPage>[\S]+)\t(?<beginLine>[\S]+)\t(?<endPage>[\S]+)\t(?<endLine>[\S]+)\t(?<text>[\S ]*)\t(?<party>[\S]+)";

		protected ObjectionsColumnBase(ObjectionReportColumnType type)
			: base(type)
		{
			// The TSV pattern plus red for plaintiff and blue for defendant; the format strings
			// are left to subclasses.
			ParseExpression = ParseExpressionTsv;
			PlaintiffColor = Colors.Red;
			DefendantColor = Colors.Blue;
		}

		public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false)
		{
			base.CopyTo(destination, deepCopy);

			if (destination is ObjectionsColumnBase column)
			{
				column.ParseExpression = ParseExpression;
				column.FilePath = FilePath;
				column.PlaintiffFormat = PlaintiffFormat;
				column.PlaintiffColor = PlaintiffColor;
				column.DefendantFormat = DefendantFormat;
				column.DefendantColor = DefendantColor;
			}
		}

		/// <summary>
		/// Resets Content only; Errors keep the result of the last FillContent.
		/// </summary>
		public void ClearContent()
		{
			Content = ReadOnlyArray<Remark>.Empty;
		}

		public void FillContent()
		{
			var remarks = new List<Remark>();
			var errors = new List<Remark>();

			// A placeholder column skips reading the file and ends up with empty Content and
			// Errors.
			if (!IsPlaceholder)
			{
				var parseExpression = ParseExpression;
				// A null, empty or whitespace-only expression falls back to the TSV pattern.
				if (string.IsNullOrWhiteSpace(parseExpression))
				{
					parseExpression = ParseExpressionTsv;
				}

				var regex = new Regex(parseExpression);
				var lineNumber = 0;
				var encoding = TextEncodingHelper.DetectTextFileEncoding(FilePath) ?? Globals.DefaultEncoding;
				using (var reader = new StreamReader(FilePath, encoding))
				{
					while (!reader.EndOfStream)
					{
						// Counts every line read, matched or not, starting at 1, so
						// SourceLineNumber is the line's position in the file.
						lineNumber++;

						var line = reader.ReadLine();
						var match = regex.Match(line);
						if (!match.Success)
						{
							// A non-matching line is reported only if it contains a tab; tab-free
							// lines, such as blank ones, are skipped silently.
							if (line.Contains('\t'))
							{
								var message = $"Can't parse line.";
								var remark = new Remark { SourceLineNumber = lineNumber, Text = message };
								errors.Add(remark);
							}

							continue;
						}

						// If any of the four groups fails to parse as an int, the line is reported
						// and skipped. A custom expression that lacks one of these groups yields
						// an empty value, which fails to parse.
						if (!int.TryParse(match.Groups["beginPage"].Value, out int beginPage) ||
							!int.TryParse(match.Groups["beginLine"].Value, out int beginLine) ||
							!int.TryParse(match.Groups["endPage"].Value, out int endPage) ||
							!int.TryParse(match.Groups["endLine"].Value, out int endLine))
						{
							var message = $"Invalid page/line range.";
							var remark = new Remark { SourceLineNumber = lineNumber, Text = message };
							errors.Add(remark);
							continue;
						}

						var transcriptId = match.Groups["transcript"].Value.Trim();
						// The party is trimmed, stripped of surrounding quotes and lower-cased, so
						// P, p or a quoted D are all accepted.
						var sideText = (match.Groups["party"].Value?.Trim().Trim('"')).ToLower();

						if (!sideText.Equals("p") && !sideText.Equals("d"))
						{
							var message = $"Invalid party designation. Must be P for plaintiff or D for defendant.";
							var remark = new Remark { SourceLineNumber = lineNumber, Text = message };
							errors.Add(remark);
							continue;
						}

						var side = sideText == "p" ? Party.Plaintiff : Party.Defendant;
						var remarkText = match.Groups["text"].Value.Trim();

						// A quoted field loses its outer quotes and doubled quotes collapse, so "A
						// ""B"" C" becomes A "B" C.
						if (transcriptId.StartsWith("\"") && transcriptId.EndsWith("\""))
						{
							transcriptId = transcriptId.Trim('"').Replace("\"\"", "\"");
						}

						if (remarkText.StartsWith("\"") && remarkText.EndsWith("\""))
						{
							remarkText = remarkText.Trim('"').Replace("\"\"", "\"");
						}

						var range = new PageLine(beginPage, beginLine);
						var rangeEnd = new PageLine(endPage, endLine);
						// A start that compares greater than the end is reported and skipped; an
						// equal start and end pass.
						if (range > rangeEnd)
						{
							var message = $"Invalid page/line range: {range} to {rangeEnd}";
							var remark = new Remark { SourceLineNumber = lineNumber, Text = message };
							errors.Add(remark);
							continue;
						}

						var fullRange = new PageLineRange(beginPage, beginLine, endPage, endLine);
						// The unquoted transcript id becomes DepositionId, which Remark.Matches
						// compares without regard to case.
						var content = new Remark { DepositionId = transcriptId, Range = fullRange, Text = remarkText, Side = side, SourceLineNumber = lineNumber };
						remarks.Add(content);
					}
				}
			}

			// Both properties are replaced only here, so an exception while reading leaves the
			// previous Content and Errors in place.
			Content = remarks.AsReadOnlyArray();
			Errors = errors.AsReadOnlyArray();
		}

		// Private data members

		private string _plaintiffFormat;
		private string _defendantFormat;
		private Color _plaintiffColor;
		private Color _defendantColor;
		private string _filePath;
		private string _parseExpression;
		private IReadOnlyArray<Remark> _content = ReadOnlyArray<Remark>.Empty;
		private IReadOnlyArray<Remark> _errors = ReadOnlyArray<Remark>.Empty;
	}
}
