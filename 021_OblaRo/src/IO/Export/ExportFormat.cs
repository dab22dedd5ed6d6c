/*
 * Flags that describe an export as a record type plus an output format. The low twelve bits,
 * Mask_AsFormat, hold the format flags, and the bits in Mask_Type hold the record type. Combined
 * members, such as DesignationScriptsAsText, OR a type bit with a format bit.
 */
namespace OblaRo.IO.Export
{
	[Flags]
	public enum ExportFormat
	{
		/// <summary>
		/// Unknown is zero, the value with no type bit and no format bit set.
		/// </summary>
		Unknown = 0,

		// these MUST be fixed values for running tests and consistency
		Mask_AsFormat = 0x00000FFF,
		Flag_AsText = 0x00000001,
		Flag_AsTextMap = 0x00000002,
		Flag_AsXml = 0x00000004,
		Flag_AsEdl = 0x00000008,
		Flag_AsVideo = 0x00000010,
		Flag_AsClosedCaptions = 0x00000020,
		Flag_AsPng = 0x00000040,
		Flag_AsCsv = 0x00000080,
		Flag_AsPptx = 0x00000100,
		Flag_AsSanction = 0x00000200,
		Flag_AsRawFile = 0x00000400,
		Flag_AsPackage = 0x00000800,

		/// <summary>
		/// Mask_Type covers bits 12 through 26. Activity, 0x01000000, is bit 24, so bits 25 and 26
		/// are still free within the mask.
		/// </summary>
		Mask_Type = 0x07FFF000,
		Audiovisuals = 0x00001000,
		Documents = 0x00002000,
		Treatments = 0x00004000,
		Clips = 0x00008000,
		Transcripts = 0x00010000,
		DesignationScripts = 0x00020000,
		MediaScripts = 0x00040000,
		TimelineScripts = 0x00080000,
		DesignationScenes = 0x00100000,
		Notebooks = 0x00200000,
		ExhibitList = 0x00400000,
		Images = 0x00800000,
		Activity = 0x01000000, //newer ones added at the end to prevent compatibility issues

		ExhibitListAsText = ExhibitList | Flag_AsText,
		ImagesAsPng = Images | Flag_AsPng,
		ImagesAsPptx = Images | Flag_AsPptx,
		ActivityAsCsv = Activity | Flag_AsCsv,

		/// <summary>
		/// A member may set more than one type bit. This one is 0x00001000 | 0x00002000 |
		/// 0x00000400 = 0x00003400.
		/// </summary>
		AudiovisualsAndDocumentsAsRawFile = Audiovisuals | Documents | Flag_AsRawFile,

		DesignationScriptsAsText = DesignationScripts | Flag_AsText,
		DesignationScriptsAsTextMap = DesignationScripts | Flag_AsTextMap,
		DesignationScriptsAsXml = DesignationScripts | Flag_AsXml,
		DesignationScriptsAsEdl = DesignationScripts | Flag_AsEdl,
		DesignationScriptsAsVideo = DesignationScripts | Flag_AsVideo,
		DesignationScriptsAsClosedCaptions = DesignationScripts | Flag_AsClosedCaptions,
		DesignationScenesAsVideo = DesignationScenes | Flag_AsVideo,
		DesignationScenesAsClosedCaptions = DesignationScenes | Flag_AsClosedCaptions,
		MediaScriptsAsText = MediaScripts | Flag_AsText,
		MediaScriptsAsTextMap = MediaScripts | Flag_AsTextMap,
		MediaScriptsAsXml = MediaScripts | Flag_AsXml,
		MediaScriptsAsEdl = MediaScripts | Flag_AsEdl,
		MediaScriptsAsVideo = MediaScripts | Flag_AsVideo,
		MediaScriptsAsClosedCaptions = MediaScripts | Flag_AsClosedCaptions,
		TimelineScriptsAsXml = TimelineScripts | Flag_AsXml,
		TimelineScriptsAsVideo = TimelineScripts | Flag_AsVideo,
		ClipsAsVideo = Clips | Flag_AsVideo,

		NotebooksAsText = Notebooks | Flag_AsText,
		NotebooksAsXml = Notebooks | Flag_AsXml,
		NotebooksAsPackage = Notebooks | Flag_AsPackage,

		TreatmentsAsPackage = Treatments | Flag_AsPackage,

		TranscriptsAsText = Transcripts | Flag_AsText,
		TranscriptsAsSanction = Transcripts | Flag_AsSanction
	}
}
