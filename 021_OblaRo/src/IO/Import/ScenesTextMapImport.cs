using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Import
{
	public class ScenesTextMapImport : ScenesTextImport<DesignationScript, DesignationScene>
	{
		#region fields

		/// <summary>
		/// Each match is one field: either the text between quotes, which may contain commas, or an
		/// unquoted run up to the next comma.
		/// </summary>
		private static readonly Regex ParseExpr = new Regex("((?<=\")[^\"]*(?=\"(,|$)+)|(?<=,|^)[^,\"]*(?=,|$))");

		private enum DesignationTextMapFields { Transcript, PgFrom, LnFrom, PgTo, LnTo, Notes, Issues }

		#endregion



		#region constructor

		public ScenesTextMapImport(string path, IImportContext importContext) : this(path, null, importContext)
		{
		}



		public ScenesTextMapImport(string path, Notebook addToNotebook, IImportContext importContext) : this(path, null, addToNotebook, importContext)
		{
		}



		public ScenesTextMapImport(
			string path,
			DesignationScript parent,
			Notebook addToNotebook,
			IImportContext importContext
			) : base(path, parent, addToNotebook, importContext)
		{
			// mapping files always have a pre-determined number of fields, and those fields are always separated by
			// commas, so set that up now.
			this.Delimiter = ",".AsReadOnlyArrayOf();
		}

		#endregion



		#region methods

		protected override async Task ImportLine(
			TaggedImportLine line,
			IExecutionStatus status
			)
		{
			if(line.IsEmpty) return;
			// Rows with no digit cannot carry a page or line number, so header and blank-field
			// rows are skipped here.
			if((line.Text == null) || !line.Text.Any(char.IsDigit)) return;

			// parse out the line into constituent fields
			var matches = ParseExpr.Matches(line.Text);
			// Rows with fewer than six fields are passed to the base import unchanged. The Notes
			// field is read but never copied.
			if(matches.Count >= 6) {
				// overwrite the line fields with the parsed values
				line.DepositionId = matches[0].Value;
				// The seventh field, in the Issues position, holds the highlighter ID and may be
				// absent.
				line.HighlighterId = matches.Count > 6 ? matches[6].Value : null;
				line.DataFields.Clear();
				line.DataFields.Add(matches[(int)DesignationTextMapFields.PgFrom].Value);
				line.DataFields.Add(matches[(int)DesignationTextMapFields.LnFrom].Value);
				line.DataFields.Add(matches[(int)DesignationTextMapFields.PgTo].Value);
				line.DataFields.Add(matches[(int)DesignationTextMapFields.LnTo].Value);
				// Text becomes the four range values, e.g. "12 5 14 20".
				line.Text = line.DataFields.Join(" ");
			}

			// look up the highlighter used to match the scene, if any
			if(line.HasHighlighterId) {
				var highlighters = this.ImportContext.TranscriptToolkit.Highlighters;
				CurrentHighlighter = LoadHighlighter(line, out _, highlighters);
				if(CurrentHighlighter == null) throw new TextImportException("Unknown highlighter ID: " + line.HighlighterId, line.LineNumber, this);
			}

			if(line.HasDepositionId) {
				// look up the transcript we are interested in
				var depositions = this.ImportContext.TranscriptToolkit.Depositions;
				CurrentDeposition = LoadDeposition(line, out _, depositions);
				if(CurrentDeposition == null) throw new TextImportException("Unknown transcript ID: " + line.DepositionId, line.LineNumber, this);

				// ensure the transcript children have been loaded, which are pages and lines
				await CurrentDeposition.LoadChildren(ImportContext.Repository);
			}

			// Highlighter and transcript are resolved first, so the base import sees them current
			// for this row.
			await base.ImportLine(line, status);
		}

		#endregion
	}
}
