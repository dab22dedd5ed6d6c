/*
 * Flags choosing which annotation kinds to include; All is 1 | 2 | 4 = 7.
 */
namespace OblaRo.Dto
{
	[Flags]
	public enum AnnotationInclusion
	{
		None = 0,
		Treatments = 1,
		Clips = 2,
		Designations = 4,
		TreatmentsAndClips = Treatments | Clips,
		All = Treatments | Clips | Designations
	}
}
