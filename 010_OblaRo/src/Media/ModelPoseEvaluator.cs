using System.Numerics;

namespace OblaRo.Media;

/// <summary>
/// Turns a pose — one converted animation's keyframes at a moment — into the
/// posed node worlds and each skinned mesh's joint matrices. A pure function of
/// its inputs.
/// </summary>
public static class ModelPoseEvaluator
{
	/// <summary>
	/// The posed world transform of every node. <paramref name="animation"/> null
	/// holds each node's bind-pose local. Nodes must arrive parents-first.
	/// </summary>
	public static Matrix4x4[] EvaluateNodeWorlds(
		IReadOnlyList<ModelNodeData> nodes, ModelAnimationData? animation, float time)
	{
		var worlds = new Matrix4x4[nodes.Count];
		if (nodes.Count == 0) return worlds;

		// Each property array is copied on first write, which keeps a pose that
		// moves none allocation-free.
		Vector3[]? translations = null;
		Quaternion[]? rotations = null;
		Vector3[]? scales = null;
		bool[]? animated = null;

		if (animation is not null)
		{
			// Times past either end of the clip hold its first or last pose rather than
			// extrapolating.
			float clamped = Math.Clamp(time, 0f, animation.Duration);
			foreach (var channel in animation.Channels)
			{
				// Channels aimed at a missing node, or without keyframes, are skipped rather than
				// throwing.
				if (channel.NodeIndex < 0 || channel.NodeIndex >= nodes.Count || channel.Times.Length == 0) continue;
				var v = Sample(channel, clamped);

				(animated ??= new bool[nodes.Count])[channel.NodeIndex] = true;

				switch (channel.Path)
				{
					case ModelAnimationPath.Translation:
						(translations ??= Fill(nodes, n => n.Translation))[channel.NodeIndex] =
							new Vector3(v.X, v.Y, v.Z);
						break;

					case ModelAnimationPath.Rotation:
						// Interpolated rotations lose unit length.
						(rotations ??= Fill(nodes, n => n.Rotation))[channel.NodeIndex] =
							Quaternion.Normalize(new Quaternion(v.X, v.Y, v.Z, v.W));
						break;

					case ModelAnimationPath.Scale:
						(scales ??= Fill(nodes, n => n.Scale))[channel.NodeIndex] =
							new Vector3(v.X, v.Y, v.Z);
						break;
				}
			}
		}

		for (int i = 0; i < nodes.Count; i++)
		{
			var node = nodes[i];
			// Only animated nodes are rebuilt from scale, rotation and translation; the rest keep
			// their stored local matrix unchanged.
			Matrix4x4 local = animated?[i] != true
				? node.LocalMatrix
				: Matrix4x4.CreateScale(scales?[i] ?? node.Scale) *
				  Matrix4x4.CreateFromQuaternion(rotations?[i] ?? node.Rotation) *
				  Matrix4x4.CreateTranslation(translations?[i] ?? node.Translation);

			// A parent's world must already be filled here, which is why nodes have to arrive
			// parents-first; a later parent would read as zero.
			worlds[i] = node.ParentIndex >= 0 ? local * worlds[node.ParentIndex] : local;
		}

		return worlds;
	}

	/// <summary>
	/// Each joint's matrix — inverse bind, then the joint's posed world, then
	/// the inverse of the skinned mesh node's world (the identity when that node
	/// is out of range or its world cannot be inverted).
	/// </summary>
	public static Matrix4x4[] EvaluateJointMatrices(
		Matrix4x4[] nodeWorlds, ModelSkinData skin, int meshNodeIndex)
	{
		if (!Matrix4x4.Invert(meshNodeIndex >= 0 && meshNodeIndex < nodeWorlds.Length
			? nodeWorlds[meshNodeIndex] : Matrix4x4.Identity, out Matrix4x4 meshInverse))
		{
			meshInverse = Matrix4x4.Identity;
		}

		var jointMatrices = new Matrix4x4[skin.JointNodeIndexes.Length];
		for (int j = 0; j < jointMatrices.Length; j++)
		{
			int joint = skin.JointNodeIndexes[j];
			Matrix4x4 world = joint >= 0 && joint < nodeWorlds.Length ? nodeWorlds[joint] : Matrix4x4.Identity;
			Matrix4x4 inverse = j < skin.InverseBindMatrices.Length ? skin.InverseBindMatrices[j] : Matrix4x4.Identity;
			// Row-vector order: bind space to joint space, then posed world, then back into the
			// mesh node's space.
			jointMatrices[j] = inverse * world * meshInverse;
		}

		return jointMatrices;
	}

	/// <summary>
	/// Every node's property as the arrays <see cref="EvaluateNodeWorlds"/> grows
	/// its copy-on-write channel copies from.
	/// </summary>
	private static T[] Fill<T>(IReadOnlyList<ModelNodeData> nodes, Func<ModelNodeData, T> select)
	{
		var values = new T[nodes.Count];
		for (int i = 0; i < values.Length; i++) values[i] = select(nodes[i]);
		return values;
	}

	/// <summary>
	/// One channel's value at the given time, by its interpolation: the first
	/// keyframe's value before it (and for a single-key channel), the last's
	/// after it, step, a Hermite blend over each straddling keyframe's scaled
	/// in/out tangents, or a linear (rotations: spherical) mix between the two
	/// straddling keyframes.
	/// </summary>
	public static Vector4 Sample(ModelAnimationChannel channel, float time)
	{
		var times = channel.Times;
		var values = channel.Values;
		bool cubic = channel.Interpolation == ModelInterpolation.CubicSpline;
		int stride = cubic ? 3 : 1;
		int at = cubic ? 1 : 0;

		// Cubic-spline values come in triples of in-tangent, value, out-tangent, so the value sits
		// at offset 1 of each keyframe.
		if (times.Length == 1 || time <= times[0]) return values[at];

		int last = times.Length - 1;
		if (time >= times[last]) return values[last * stride + at];

		int i = Array.BinarySearch(times, time);
		// A miss gives the complement of the next larger time; minus one gives the keyframe at or
		// before the time, so i and j straddle it.
		if (i < 0) i = ~i - 1;
		int j = i + 1;

		float span = times[j] - times[i];
		// A zero span between duplicate times gives t = 0 instead of dividing by zero.
		float t = span > 0f ? (time - times[i]) / span : 0f;

		switch (channel.Interpolation)
		{
			case ModelInterpolation.Step:
				// Step interpolation reads values[i] without a stride, so it assumes one value per
				// keyframe.
				return values[i];

			case ModelInterpolation.CubicSpline:
			{
				Vector4 p0 = values[i * 3 + 1], p1 = values[j * 3 + 1];
				// Tangents are stored per unit time and are scaled by the keyframe span, as the
				// Hermite basis over t in [0, 1] expects.
				Vector4 m0 = values[i * 3 + 2] * span, m1 = values[j * 3] * span;

				float t2 = t * t, t3 = t2 * t;
				Vector4 hermite =
					(2f * t3 - 3f * t2 + 1f) * p0 + (t3 - 2f * t2 + t) * m0 +
					(-2f * t3 + 3f * t2) * p1 + (t3 - t2) * m1;

				// Interpolated rotations lose unit length.
				return channel.Path == ModelAnimationPath.Rotation ? Vector4.Normalize(hermite) : hermite;
			}

			default:
			{
				Vector4 a = values[i], b = values[j];
				if (channel.Path == ModelAnimationPath.Rotation)
				{
					var slerp = Quaternion.Slerp(new Quaternion(a.X, a.Y, a.Z, a.W), new Quaternion(b.X, b.Y, b.Z, b.W), t);
					return new Vector4(slerp.X, slerp.Y, slerp.Z, slerp.W);
				}
				return Vector4.Lerp(a, b, t);
			}
		}
	}
}
