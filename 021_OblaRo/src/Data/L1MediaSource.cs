/*
 * Reads non-root L1 media records and supplies the default filters that pick them out by media
 * type. GetDefaultFilter maps TL1Media to a family of media types and returns two matching forms:
 * an in-memory record filter and a list of search filters. CreateRecordInstance reads each row's
 * media type column and asks the data context for the matching record object, rejecting any row
 * whose object is not a TL1Media.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using System.Data;

namespace OblaRo.Data
{
	/// <summary>
	/// Represents the base class for sources for non-root L1 media.
	/// </summary>
	public class L1MediaSource<TL1Media> : RecordSourceBase<TL1Media>, IMediaRecordSource<TL1Media>
		where TL1Media : class, IL1Media
	{
		/// <summary>
		/// Every closed type of this class gets the field layout built for Deposition, whatever
		/// TL1Media is.
		/// </summary>
		public L1MediaSource(IDataContext dataContext)
			: base(RecordSourceLocation.L1Media, dataContext.CreateFieldsInfo<Deposition>(false), dataContext)
		{
		}

		/// <summary>
		/// Picks a family by TL1Media, such as Document, Page and Treatment. With descendants it
		/// matches every type in the family; without them it matches only the family's first type.
		/// So TL1Media of Page with includeDescendantFilters false still yields a Document filter.
		/// The out search filter always lists the same media types as the returned filter.
		/// </summary>
		public override IRecordFilter? GetDefaultFilter(bool includeDescendantFilters, out IReadOnlyArray<RecordSearchFilter> searchFilter)
		{
			Type recordType = typeof(TL1Media);

			// Each branch sets searchFilter before returning, as the out parameter requires.
			if(recordType == typeof(Document) || recordType == typeof(Page) || recordType == typeof(Treatment))
			{
				if(includeDescendantFilters)
				{
					var mediaTypes = new[] { MediaType.Document, MediaType.Page, MediaType.Treatment };
					searchFilter = RecordSearchFilter.ForMediaType(mediaTypes);
					return new MediaTypeInFilter(mediaTypes);
				}

				searchFilter = RecordSearchFilter.ForMediaType(MediaType.Document);
				return new MediaTypeInFilter(MediaType.Document);
			}

			if(recordType == typeof(Audiovisual) || recordType == typeof(AudiovisualSegment) || recordType == typeof(Clip))
			{
				if(includeDescendantFilters)
				{
					var mediaTypes = new[] { MediaType.Audiovisual, MediaType.AudiovisualSegment, MediaType.Clip };
					searchFilter = RecordSearchFilter.ForMediaType(mediaTypes);
					return new MediaTypeInFilter(mediaTypes);
				}

				searchFilter = RecordSearchFilter.ForMediaType(MediaType.Audiovisual);
				return new MediaTypeInFilter(MediaType.Audiovisual);
			}

			if(recordType == typeof(Model) || recordType == typeof(ModelScene))
			{
				if(includeDescendantFilters)
				{
					var mediaTypes = new[] { MediaType.Model, MediaType.ModelScene };
					searchFilter = RecordSearchFilter.ForMediaType(mediaTypes);
					return new MediaTypeInFilter(mediaTypes);
				}

				searchFilter = RecordSearchFilter.ForMediaType(MediaType.Model);
				return new MediaTypeInFilter(MediaType.Model);
			}

			if(recordType == typeof(Deposition) || recordType == typeof(DepositionSegment) || recordType == typeof(Designation) || recordType == typeof(Link))
			{
				if(includeDescendantFilters)
				{
					var mediaTypes = new[] { MediaType.Deposition, MediaType.DepositionSegment, MediaType.Designation, MediaType.Link };
					searchFilter = RecordSearchFilter.ForMediaType(mediaTypes);
					return new MediaTypeInFilter(mediaTypes);
				}

				searchFilter = RecordSearchFilter.ForMediaType(MediaType.Deposition);
				return new MediaTypeInFilter(MediaType.Deposition);
			}

			// In the script families only the script type is also required to be not hidden. With
			// descendants the scene type is ORed in without that condition. The search filter
			// holds only the media types, so the hidden condition lives only in the returned
			// record filter.
			if(recordType == typeof(MediaScript) || recordType == typeof(MediaScene))
			{
				var scriptFilters = new RecordFilterList(RecordFilterCombineMethod.And, new MediaTypeInFilter(MediaType.MediaScript), new L1IsHiddenFilter(false));
				if(includeDescendantFilters)
				{
					searchFilter = RecordSearchFilter.ForMediaType(MediaType.MediaScript, MediaType.MediaScene);
					return new RecordFilterList(RecordFilterCombineMethod.Or, scriptFilters, new MediaTypeInFilter(MediaType.MediaScene));
				}

				searchFilter = RecordSearchFilter.ForMediaType(MediaType.MediaScript);
				return scriptFilters;
			}

			if(recordType == typeof(TimelineScript) || recordType == typeof(TimelineScene))
			{
				var scriptFilters = new RecordFilterList(RecordFilterCombineMethod.And, new MediaTypeInFilter(MediaType.TimelineScript), new L1IsHiddenFilter(false));
				if(includeDescendantFilters)
				{
					searchFilter = RecordSearchFilter.ForMediaType(MediaType.TimelineScript, MediaType.TimelineScene);
					return new RecordFilterList(RecordFilterCombineMethod.Or, scriptFilters, new MediaTypeInFilter(MediaType.TimelineScene));
				}

				searchFilter = RecordSearchFilter.ForMediaType(MediaType.TimelineScript);
				return scriptFilters;
			}

			if(recordType == typeof(DesignationScript) || recordType == typeof(DesignationScene))
			{
				var scriptFilters = new RecordFilterList(RecordFilterCombineMethod.And, new MediaTypeInFilter(MediaType.DesignationScript), new L1IsHiddenFilter(false));
				if(includeDescendantFilters)
				{
					searchFilter = RecordSearchFilter.ForMediaType(MediaType.DesignationScript, MediaType.DesignationScene);
					return new RecordFilterList(RecordFilterCombineMethod.Or, scriptFilters, new MediaTypeInFilter(MediaType.DesignationScene));
				}

				searchFilter = RecordSearchFilter.ForMediaType(MediaType.DesignationScript);
				return scriptFilters;
			}

			// Types outside all families get no filter at all, so callers must handle a null
			// result and an empty search filter list.
			searchFilter = ReadOnlyArray<RecordSearchFilter>.Empty;
			return null;
		}

		/// <summary>
		/// Builds the object for one row from its stored media type, not from TL1Media, so a source
		/// reads back the concrete type of each row.
		/// </summary>
		protected override TL1Media CreateRecordInstance(IDataRecord data)
		{
			// The column is read as a 32-bit integer and cast straight to MediaType, with no range
			// check.
			var mediaType = (MediaType)data.GetInt32(FieldInfo.MediaTypeField.Index);
			// A null from CreateRecord also fails the pattern and throws, as does any object not
			// assignable to TL1Media. The message names the expected and the found media types.
			if(DataContext.CreateRecord(mediaType) is not TL1Media record)
			{
				throw new ArgumentException($"Expected media type {Models.MediaRecord.GetMediaType(typeof(TL1Media))}; Found {mediaType}.", nameof(data));
			}

			return record;
		}
	}
}
