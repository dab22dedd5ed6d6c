/*
 * Converts objection report settings, including their list of columns, to and from an XML form.
 * The settings constructor turns each live column into an ObjectionReportColumnDto, and CopyTo
 * rebuilds the list through TryCreateEach. One column DTO type serves every column kind: its
 * constructor fills only the properties that match the column's runtime type. Its CopyTo applies
 * those properties only when the destination has the matching type. Scalar settings follow the
 * same rule as the other settings DTOs, so a holder without a value leaves the destination field
 * unchanged.
 */
#nullable enable

using System;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;

using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Reporting;
using OblaRo.Collections;
using OblaRo.Settings;
using static OblaRo.Extensions.EnumerableExtensions;

namespace OblaRo.Dto.Settings;

[XmlType("ObjectionReportSettings")]
public class ObjectionReportSettingsDto :
	DataTransferObject<ObjectionReportSettings> {

	#region *** Construction ***

	public ObjectionReportSettingsDto() { }

	public ObjectionReportSettingsDto(ObjectionReportSettings s) {
		ShowInViewer = Dto.Create(s.ShowInViewer);
		ShowInFilesystem = Dto.Create(s.ShowInFilesystem);
		FilenameFormat = Dto.Create(s.FilenameFormat);
		FileType = Dto.Create(s.FileType);
		DesignationArrangement = Dto.Create(s.DesignationArrangement);
		ConfirmBeforeOverwrite = Dto.Create(s.ConfirmBeforeOverwrite);
		MaxPerceivedTextLightness = Dto.Create(s.MaxPerceivedTextLightness);
		// Each column gets its own DTO, and ObjectingTo and RespondingTo store column indices, so
		// these positions are what those values point at.
		Columns = s.Columns.SelectToArray(c => new ObjectionReportColumnDto(c));
	}

	#endregion

	#region *** Implemented abstracts ***

	public override void CopyTo(ObjectionReportSettings destination, bool deepCopy = false) {
		if (ShowInViewer.TryGetValue(out var showInViewer)) {
			destination.ShowInViewer = showInViewer;
		}
		if (ShowInFilesystem.TryGetValue(out var showInFilesystem)) {
			destination.ShowInFilesystem = showInFilesystem;
		}
		// The columns are replaced as a whole rather than merged, and when TryCreateEach reports
		// failure the existing columns stay.
		if (Columns.TryCreateEach(out var columns)) {
			destination.Columns = columns;
		}
		if (FilenameFormat.TryGetValue(out var filenameFormat)) {
			destination.FilenameFormat = filenameFormat;
		}
		if (FileType.TryGetValue(out var fileType)) {
			destination.FileType = fileType;
		}
		if (DesignationArrangement.TryGetValue(out var designationArrangement)) {
			destination.DesignationArrangement = designationArrangement;
		}
		if (ConfirmBeforeOverwrite.TryGetValue(out var confirmBeforeOverwrite)) {
			destination.ConfirmBeforeOverwrite = confirmBeforeOverwrite;
		}
		if (MaxPerceivedTextLightness.TryGetValue(out var maxPerceivedTextLightness)) {
			destination.MaxPerceivedTextLightness = maxPerceivedTextLightness;
		}
	}

	#endregion

	#region *** Public properties ***

	public ValueDto<bool> ShowInViewer { get; set; }

	public ValueDto<bool> ShowInFilesystem { get; set; }

	public string? OutputFolderPath { get; set; }

	public ObjectionReportColumnDto[] Columns { get { return _columns; } set { _columns = value; } }
	private ObjectionReportColumnDto[] _columns = null!;

	public ValueDto<DesignationArrangement> DesignationArrangement { get; set; }

	public ValueDto<bool> ConfirmBeforeOverwrite { get; set; }

	public ValueDto<FilenameFormat> FilenameFormat { get; set; }

	public ValueDto<FileType> FileType { get; set; }

	public ValueDto<float> MaxPerceivedTextLightness { get; set; }

	#endregion

}

/*---------------------------:]:----------------------------*/

[XmlType("Column")]
public class ObjectionReportColumnDto :
	CreateableDto<ObjectionReportColumn> {

	public ObjectionReportColumnDto() :
		base("Column") { }

	public ObjectionReportColumnDto(ObjectionReportColumn s) :
		base(s, "Column") {

		// Header is a plain string rather than a value holder, so null means absent and CopyTo
		// then keeps the destination's header.
		Header = s.Header;
		IsPlaceholder = Dto.Create(s.IsPlaceholder);

		// These are separate ifs, not else-ifs, so a column that is an instance of several of
		// these types gets every matching group of properties.
		if (s is ObjectionsColumnBase objectionsBase) {
			PlaintiffColor = Dto.Create(objectionsBase.PlaintiffColor);
			DefendantColor = Dto.Create(objectionsBase.DefendantColor);
			PlaintiffFormat = objectionsBase.PlaintiffFormat;
			DefendantFormat = objectionsBase.DefendantFormat;
			ParseExpression = objectionsBase.ParseExpression;
		}

		if (s is ObjectionsColumn objections) {
			ObjectingTo = Dto.Create(objections.ObjectingToColumnIndex);
			Position = Dto.Create(objections.Position);
			AllowDuplicateObjections = Dto.Create(objections.AllowDuplicateObjections);
		}

		if (s is ResponsesColumn responses) {
			RespondingTo = Dto.Create(responses.RespondingToColumnIndex);
		}

		if (s is DesignationsColumnBase designations) {
			// The ids are stored as one comma-separated string, so ids 2 and 5 become "2,5", and
			// CopyTo splits the string back.
			HighlighterIds = string.Join(",", designations.HighlighterIds);
		}
	}

	#region *** Implemented abstracts ***

	/// <summary>
	/// Header and the placeholder flag apply to every column. The remaining groups are guarded by
	/// the destination's runtime type, so properties meant for another kind of column are ignored
	/// instead of causing an error.
	/// </summary>
	public override void CopyTo(ObjectionReportColumn destination, bool deepCopy = false) {
		if (Header is not null) {
			destination.Header = Header;
		}
		if (IsPlaceholder.TryGetValue(out var isPlaceholder)) {
			destination.IsPlaceholder = isPlaceholder;
		}

		if (destination is ObjectionsColumnBase objectionsBase) {
			if (PlaintiffColor.TryGetValue(out var plaintiffColor)) {
				objectionsBase.PlaintiffColor = plaintiffColor;
			}
			if (DefendantColor.TryGetValue(out var defendantColor)) {
				objectionsBase.DefendantColor = defendantColor;
			}
			if (PlaintiffFormat is not null) {
				objectionsBase.PlaintiffFormat = PlaintiffFormat;
			}
			if (DefendantFormat is not null) {
				objectionsBase.DefendantFormat = DefendantFormat;
			}
			if (ParseExpression is not null) {
				objectionsBase.ParseExpression = ParseExpression;
			}
			// FilePath is read here but is never set by the constructor, so it comes only from
			// deserialized input.
			if (FilePath is not null) {
				objectionsBase.FilePath = FilePath;
			}
		}

		if (destination is ObjectionsColumn objections) {
			if (ObjectingTo.TryGetValue(out var objectingTo)) {
				objections.ObjectingToColumnIndex = objectingTo;
			}
			if (Position.TryGetValue(out var position)) {
				objections.Position = position;
			}
			if (AllowDuplicateObjections.TryGetValue(out var allowDuplicateObjections)) {
				objections.AllowDuplicateObjections = allowDuplicateObjections;
			}
		}
		if (destination is ResponsesColumn responses &&
			RespondingTo.TryGetValue(out var respondingTo)) {

			responses.RespondingToColumnIndex = respondingTo;
		}
		if (destination is DesignationsColumnBase designations &&
			HighlighterIds is not null) {

			// Parsing is lenient: each part that int.TryParse rejects is dropped, so "2,x,5"
			// yields [2, 5] rather than an error. A non-null string still replaces the
			// destination's list even when no part parses.
			var ids = new List<int>();
			foreach (var part in HighlighterIds.Split(',')) {
				if (int.TryParse(part, out var id)) ids.Add(id);
			}
			designations.HighlighterIds = ids.AsReadOnlyArray();
		}
	}

	#endregion

	#region *** Public properties ***

	public string? Format { get; set; }
	public string? HighlighterIds { get; set; }
	public ValueDto<int> RespondingTo { get; set; }
	public ValueDto<int> ObjectingTo { get; set; }
	public ValueDto<DesignationPosition> Position { get; set; }
	public ValueDto<Color> PlaintiffColor { get; set; }
	public ValueDto<Color> DefendantColor { get; set; }
	public ValueDto<bool> IsPlaceholder { get; set; }
	public ValueDto<bool> AllowDuplicateObjections { get; set; }
	public string? PlaintiffFormat { get; set; }
	public string? DefendantFormat { get; set; }
	public string? FilePath { get; set; }
	public string? ParseExpression { get; set; }
	public string? Header { get; set; }

	#endregion

}
