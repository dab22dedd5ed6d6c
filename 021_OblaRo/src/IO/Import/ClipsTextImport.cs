/*
 * Builds one clip for each imported line that parses to a time range, attaches it to the segment
 * current at that line, and saves all of them in one repository session when the import completes.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.IO.Import;

public class ClipsTextImport : TaggedTextImport
{
	List<Clip> CreatedClips    { get; } = new();

	public ClipsTextImport( string path , IImportContext importContext )
		: base(path, importContext)
	{
	}

	protected override Task ImportLine( TaggedImportLine line , IExecutionStatus status )
	{
		status.ThrowIfCancellationRequested();

		// Clip lines are only valid once a segment has been set, so a line before any segment
		// stops the import with its line number.
		if ( CurrentSegment is null )
			throw new TextImportException("No segment found.", line.LineNumber, this);

		// Blank, ignored or bad lines yield no clip.
		if ( ClipTimeParser.Parse(line.Text, out TimeRange range) != ClipLineResult.Clip )
			return Task.CompletedTask;
		var clip = ImportContext.Repository.CreateRecord<Clip>();
		
		clip.Parent = CurrentSegment;
		var limit = clip.CreateLimit();
		
		limit.StartTime = range.Begin;
		limit.StopTime = range.End;
		limit.SegmentBarcodeId = CurrentSegment.BarcodeId;
		
		clip.Limit = limit;
		clip.SetDefaultName();

		CreatedClips.Add(clip);
		
		return Task.CompletedTask;
	}

	protected override async Task OnComplete( IExecutionStatus status )
	{
		if ( CreatedClips.Count > 0 )
		{
			using ( var repo = await ImportContext.Repository.OpenReadWrite(status.CancellationToken) )
			{
				var records = new List<IRecord>();
				var update = new List<AudiovisualSegment>();

				foreach ( var clip in CreatedClips )
				{
					// Clips already among their parent's children are skipped, so they are not
					// added or inserted twice.
					if ( clip.Parent.Children.Contains(clip) )
						continue;
					
					clip.DisplayOrder = 0;
					clip.BarcodeId = 0;
					
					clip.Parent.Children.Add(clip);
					records.Add(clip);
					records.Add(clip.Limit);

					// Each segment is listed for update once, however many clips it gained.
					if ( !update.Contains(clip.Parent) )
						update.Add(clip.Parent);
				}

				await repo.Insert(records.AsReadOnlyArray());
				await repo.Update(update.AsReadOnlyArray());
				await repo.CommitChanges();
			}
		}
		
		// Emptied whether or not anything was saved, so a later completion starts with no clips.
		CreatedClips.Clear();
	}
}
