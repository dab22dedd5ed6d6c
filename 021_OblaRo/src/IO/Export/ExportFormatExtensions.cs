using System.Linq;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.IO.Export;

/// <summary>
/// Flag queries, record compatibility and user-facing captions for ExportFormat values.
/// </summary>
public static class ExportFormatExtensions
{
	/// <summary>
	/// HasFlag is true only when every bit of the tested value is set, so a category spanning
	/// several bits matches only if all of them are present.
	/// </summary>
	public static bool IsDocument(this ExportFormat i) => i.HasFlag(ExportFormat.Documents);
	public static bool IsAudiovisual(this ExportFormat i) => i.HasFlag(ExportFormat.Audiovisuals);
	public static bool IsNotebook(this ExportFormat i) => i.HasFlag(ExportFormat.Notebooks);
	public static bool IsExhibitList(this ExportFormat i) => i.HasFlag(ExportFormat.ExhibitList);
	public static bool IsImages(this ExportFormat i) => i.HasFlag(ExportFormat.Images);
	public static bool IsDesignationScript(this ExportFormat i) => i.HasFlag(ExportFormat.DesignationScripts);
	public static bool IsMediaScript(this ExportFormat i) => i.HasFlag(ExportFormat.MediaScripts);
	public static bool IsTimelineScript(this ExportFormat i) => i.HasFlag(ExportFormat.TimelineScripts);
	public static bool IsXmlFormat(this ExportFormat i) => i.HasFlag(ExportFormat.Flag_AsXml);
	public static bool IsPlainTextFormat(this ExportFormat i) => i.HasFlag(ExportFormat.Flag_AsText);
	public static bool IsVideoFormat(this ExportFormat i) => i.HasFlag(ExportFormat.Flag_AsVideo);
	public static bool IsClosedCaptionsFormat(this ExportFormat i) => i.HasFlag(ExportFormat.Flag_AsClosedCaptions);
	public static bool IsTextMapFormat(this ExportFormat i) => i.HasFlag(ExportFormat.Flag_AsTextMap);
	public static bool IsTranscript(this ExportFormat i) => i.HasFlag(ExportFormat.Transcripts);


	public static ExportFormat GetTypeFlag(this ExportFormat i) {
		// A value with every type bit set names no single type, so it is guarded against instead
		// of being returned as the whole mask.
		Guard.AreNotEqual(i & ExportFormat.Mask_Type, ExportFormat.Mask_Type, "flag");
		return i & ExportFormat.Mask_Type;
	}

	/// <summary>Returns <see langword="true"/> if <see cref="ExportFormat"/> can be applied to the given <see cref="IRecord"/>; otherwise <see langword="false"/>.</summary>
	public static bool IsCompatible(this ExportFormat format, IRecord record)
	  => record switch {
		  _ when format.IsExhibitList() => true,
		  _ when format.IsImages() => record is IMediaRecord {MediaType: var type} && type.IsDocumentType(),
		  _ when format.IsVideoFormat() => record.IsOfAnyType<IScriptRecord, Notebook, IClipRecord>(),
		  _ when format.IsTranscript() && record.IsOfAnyType<Deposition>() => true,
		  Notebook {Attachment: null, Flags: var f} when !f.HasFlag(NotebookFlags.IsMedia) => format.IsNotebook(),
		  MediaScript => format.IsMediaScript(),
		  TimelineScript => format.IsTimelineScript(),
		  DesignationScript => format.IsDesignationScript(),
		  _ => false
	  };

	/// <summary>Returns a message suitable for displaying to the user as a caption for an export command.</summary>
	/// <param name="f">The <see cref="ExportFormat"/>.</param>
	/// <param name="records">An <see cref="IReadOnlyArray{ICaseRecord}">array</see> of <see cref="ICaseRecord"/> used to build the message.</param>
	/// <param name="caption">The message, or an empty string if the method returns <see langword="false"/>.</param>
	/// <returns><see langword="true"/> if <paramref name="caption"/> has a value; otherwise <see langword="false"/>.</returns>
	/// <remarks>
	/// <para>This method returns a caption in the format <c>Export 1 item to OBJECT</c> where OBJECT returns
	/// the result of <see cref="TryGetFormatCaption"/> or <c>"File"</c> if the latter method returns <see langword="false"/>.
	///  If <paramref name="records"/> has no items, the method returns <see langword="false"/> immediately</para>
	/// <para>If there is more than one <see cref="ICaseRecord"/> in <paramref name="records"/>
	/// and all records are of the same type, the message will be of the form <c>Export NUMBER OBJECT(s) to LABEL</c> where
	/// NUMBER is the number of records and OBJECT the appropriate term for the type of record; if all objects
	/// are not of the same type, <c>items</c> will be used in place of <c>OBJECT(s)</c>.</para>
	/// <para>If there is only one item in <paramref name="records"/>, it will use the record's <see cref="IRecord.Label"/>
	/// if it isn't an <see cref="IMediaRecord"/>, in which case it will use the record's <see cref="IMediaRecord.Barcode"/>.</para>
	/// <para>An <see cref="ExportFormat"/> of <see cref="ExportFormat.ExhibitList"/> will always return <c>"Export Exhibit List"</c>.</para></remarks>
	public static bool TryGetCaption(this ExportFormat f, IReadOnlyArray<ICaseRecord> records, out string caption) {
		// This runs before the exhibit list check, so even an exhibit list gets no caption when
		// there are no records.
		if (records.Count == 0) {
			caption = string.Empty;
			return false;
		}
		// The exhibit list caption ignores both the format flags and the number of records.
		if (f.IsExhibitList()) {
			caption = "Export Exhibit List";
			return true;
		}

		// When the format bits name no known format, the caption still reads "to File".
		if (!f.TryGetFormatCaption(out var format)) {
			format = "File";
		}
		// Humanizer pluralises with the count, e.g. 3 gives "3 items" and 1 gives "1 item". This
		// stays as the text when the types differ or the shared type is neither notebook nor
		// media.
		var numberMsg = "item".ToQuantity(records.Count);
		// A single record shows no count, e.g. "Export <barcode> to Video".
		if (records.Count == 1) {
			// change second part of caption to Barcode or Label
			numberMsg = records[0] is IMediaRecord m ? m.Barcode : Record.GetLabel(records[0]);
		}
		else {
			// more than one record: 
			var recordStripped = Record.GetAttachmentOrSelf(records[0], true);
			// Types are compared on the result of Record.GetAttachmentOrSelf for every record, not
			// on the records as passed in.
			var firstType = recordStripped.GetType();
			// GetType equality is exact, so two different subclasses count as mixed and keep the
			// "items" wording.
			if (records.All(r => Record.GetAttachmentOrSelf(r, true).GetType() == firstType)) {
				// all of same type
				// grab type name
				switch (recordStripped) {
					case Notebook:
						// For example, 4 notebooks give "Export 4 notebooks to XML".
						numberMsg = "notebook".ToQuantity(records.Count);
						break;
					case IMediaRecord m:
						// The media type's label is pluralised the same way, e.g. a label of
						// "video" with 2 records gives "2 videos".
						numberMsg = m.MediaType.GetLabel().ToQuantity(records.Count);
						break;
				}
			}
		}
		caption = "Export " + numberMsg + " to " + format;
		return true;
	}

	/// <summary>Returns a message suitable for displaying to the user as the format category of an export operation.</summary>
	/// <param name="f">The <see cref="ExportFormat"/></param>
	/// <param name="caption">The message, or an empty string if the method returns <see langword="false"/>.</param>
	/// <returns><see langword="true"/> if <paramref name="caption"/> has a value; otherwise <see langword="false"/>.</returns>
	/// <remarks>Returns the following values for each type flag:
	/// <list type="bullet">
	/// <item><term><see cref="ExportFormat.Flag_AsRawFile"/></term><description><c>"File"</c></description></item>
	/// <item><term><see cref="ExportFormat.Flag_AsText"/></term><description><c>"Text"</c></description></item>
	/// <item><term><see cref="ExportFormat.Flag_AsTextMap"/></term><description><c>"TextMap"</c></description></item>
	/// <item><term><see cref="ExportFormat.Flag_AsXml"/></term><description><c>"XML"</c></description></item>
	/// <item><term><see cref="ExportFormat.Flag_AsEdl"/></term><description><c>"EDL"</c></description></item>
	/// <item><term><see cref="ExportFormat.Flag_AsVideo"/></term><description><c>"Video"</c></description></item>
	/// <item><term><see cref="ExportFormat.Flag_AsClosedCaptions"/></term><description><c>"Closed Captions"</c></description></item>
	/// <item><term><see cref="ExportFormat.Flag_AsPng"/></term><description><c>"Images"</c></description></item>
	/// <item><term><see cref="ExportFormat.Flag_AsPptx"/></term><description><c>"PowerPoint"</c></description></item>
	/// <item><term><see cref="ExportFormat.Flag_AsPackage"/></term><description><c>"Package"</c></description></item>
	/// </list></remarks>
	public static bool TryGetFormatCaption(this ExportFormat f, out string caption) {
		// Only the format bits are compared, and each case needs an exact match, so a value with
		// no format bit or with two of them falls to default.
		switch (f & ExportFormat.Mask_AsFormat) {
			case ExportFormat.Flag_AsRawFile:
				caption = "File";
				return true;
			case ExportFormat.Flag_AsText:
				caption = "Text";
				return true;
			case ExportFormat.Flag_AsTextMap:
				caption = "TextMap";
				return true;
			case ExportFormat.Flag_AsXml:
				caption = "XML";
				return true;
			case ExportFormat.Flag_AsEdl:
				caption = "EDL";
				return true;
			case ExportFormat.Flag_AsVideo:
				caption = "Video";
				return true;
			case ExportFormat.Flag_AsClosedCaptions:
				caption = "Closed Captions";
				return true;
			case ExportFormat.Flag_AsPng:
				caption = "Images";
				return true;
			case ExportFormat.Flag_AsPptx:
				caption = "PowerPoint";
				return true;
			case ExportFormat.Flag_AsPackage:
				caption = "Package";
				return true;
			// Returning false here makes TryGetCaption fall back to "File".
			default:
				caption = string.Empty;
				return false;
		}
	}
}
