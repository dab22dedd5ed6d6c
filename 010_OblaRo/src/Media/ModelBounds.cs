using System.Numerics;

namespace OblaRo.Media;

/// <summary>
/// The world-space sphere a model occupies: the whole scene and the subject
/// alone (the fit the camera frames on load).
/// </summary>
public sealed record ModelBounds(Vector3 Center, float Radius, Vector3 SubjectCenter, float SubjectRadius)
{
	/// <summary>
	/// The smallest sphere containing both spheres — for merging what a
	/// progressive load has revealed so far. Approximate, as each sphere is.
	/// </summary>
	public ModelBounds Union(ModelBounds other)
	{
		Vector3 center = Enclose(Center, Radius, other.Center, other.Radius, out float radius);
		// The subject sphere merges separately, so the camera's fit never grows to take in the
		// whole scene.
		Vector3 subjectCenter = Enclose(SubjectCenter, SubjectRadius, other.SubjectCenter, other.SubjectRadius, out float subjectRadius);
		return new ModelBounds(center, radius, subjectCenter, subjectRadius);
	}

	/// <summary>
	/// Two overlapping spheres combined into one containing both: a sphere
	/// already containing the other wins outright; otherwise the result runs
	/// from the far side of the first, through the second, to its far side.
	/// </summary>
	private static Vector3 Enclose(Vector3 c0, float r0, Vector3 c1, float r1, out float radius)
	{
		float distance = Vector3.Distance(c0, c1);

		// Containment is tested first, which also keeps distance from being zero in the division
		// below.
		if (distance + r1 <= r0) { radius = r0; return c0; }
		if (distance + r0 <= r1) { radius = r1; return c1; }

		radius = (distance + r0 + r1) / 2f;
		// The first centre moves toward the second by radius minus r0, so the result's near edge
		// stays on the first sphere's far side. For example, r0 = 1, r1 = 1, distance 4 gives
		// radius 3, centred 2 along the way.
		return c0 + (c1 - c0) * ((radius - r0) / distance);
	}
}
