using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Graphics;
using OblaRo.Logging;

namespace OblaRo.Media;

/// <summary>
/// The model viewer's image-based-lighting environments: equirectangular Radiance
/// maps shipped as embedded resources, plus any .hdr file the user picks, each
/// decoded and prefiltered to cube maps on first use.
/// </summary>
internal static class ModelEnvironmentMaps
{
	/// <summary>Edge length, in texels, of each prefiltered cube face.</summary>
	public const int FaceSize = 256;

	/// <summary>
	/// Wider custom maps are downsampled by a whole factor to at most this width
	/// before they are filtered onto the cube.
	/// </summary>
	public const int MaxCustomWidth = 2048;

	/// <summary>
	/// The largest file, by size on disk, the model viewer accepts as a custom environment map, checked before decoding.
	/// </summary>
	public const long MaxCustomFileBytes = 512L * 1024 * 1024;

	/// <summary>The embedded resource each shipped environment map is loaded from.</summary>
	public static string FileName(ModelEnvironment environment) => environment switch
	{
		ModelEnvironment.OpenSky => "nature.hdr",
		ModelEnvironment.CityStreet => "urban.hdr",
		ModelEnvironment.NightStars => "night.hdr",
		_ => "studio.hdr"
	};

	/// <summary>
	/// Begins decoding and filtering every shipped map on the thread pool; each is
	/// decoded once and cached.
	/// </summary>
	public static void Prefetch()
	{
		// Touching each Lazy starts its Task.Run decode without waiting for it to finish.
		foreach (var shipped in s_environments) _ = shipped.Value;
	}

	/// <summary>The shipped environment's prefiltered maps, decoded and filtered on first use.</summary>
	public static PrefilteredEnvironment? GetEnvironment(ModelEnvironment environment)
	{
		int index = (int)environment;
		// Out-of-range values, Custom among them, fall back to the studio map's slot.
		if (index < 0 || index >= s_environments.Length) index = (int)ModelEnvironment.StudioSoft; // Custom has no shipped map
		// Blocks the caller until the background decode completes; a failed decode gives null, not
		// an exception.
		return s_environments[index].Value.GetAwaiter().GetResult();
	}

	/// <summary>
	/// A user's .hdr environment map, decoded and prefiltered the first time that
	/// path is chosen and cached by path, so returning to it repeats no work.
	/// </summary>
	public static PrefilteredEnvironment? GetCustomEnvironment(string path) =>
		s_customEnvironments.GetOrAdd(path,
			p => new Lazy<PrefilteredEnvironment?>(() => DecodeFile(p))).Value;

	/// <summary>A shipped map decoded from its embedded resource and prefiltered, or null when it cannot be decoded.</summary>
	internal static PrefilteredEnvironment? Decode(ModelEnvironment environment)
	{
		string fileName = FileName(environment);
		try
		{
			return EnvironmentPrefilter.Build(LoadImage(fileName), FaceSize, default);
		}
		catch (Exception exception)
		{
			Log.Warning($"The {environment} model environment map ({fileName}) could not be decoded; the model viewer uses its built-in environment instead.",
				LogAspect.Graphics, exception.ToString());
			return null;
		}
	}

	/// <summary>A custom map read from disk, downsampled when wider than <see cref="MaxCustomWidth"/>, and prefiltered; null when it cannot be decoded.</summary>
	internal static PrefilteredEnvironment? DecodeFile(string path)
	{
		try
		{
			long fileSize = new FileInfo(path).Length;
			// The size is checked on disk before decoding, so an oversized file is never read into
			// memory.
			if (fileSize > MaxCustomFileBytes) throw new InvalidDataException($"{fileSize / (1024 * 1024)} MB is larger than the {MaxCustomFileBytes / (1024 * 1024)} MB limit");

			using FileStream stream = File.OpenRead(path);
			RadianceHdrImage image = RadianceHdrImage.Decode(stream);
			// Rounds the factor up so the result is at most MaxCustomWidth wide; 5000 texels gives
			// a step of 3, leaving about 1667.
			int stripStep = (image.Width + MaxCustomWidth - 1) / MaxCustomWidth;
			return EnvironmentPrefilter.Build(image.Downsample(Math.Max(stripStep, 1)), FaceSize, default);
		}
		catch (Exception exception)
		{
			Log.Warning($"The custom model environment {path} could not be decoded; the model viewer uses its built-in environment instead.",
				LogAspect.Graphics, exception.ToString());
			return null;
		}
	}

	/// <summary>An embedded environment map, found by the resource name ending in its file name.</summary>
	internal static RadianceHdrImage LoadImage(string fileName)
	{
		Assembly assembly = typeof(ModelEnvironmentMaps).Assembly;
		string resourceName = assembly.GetManifestResourceNames()
			.FirstOrDefault(n => n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase))
			?? throw new MissingManifestResourceException($"Embedded environment map {fileName} is missing");

		using Stream stream = assembly.GetManifestResourceStream(resourceName)
			?? throw new MissingManifestResourceException($"Embedded environment map {resourceName} could not be opened");
		return RadianceHdrImage.Decode(stream);
	}

	/// <summary>
	/// Indexed by enum value, which holds only while Custom sorts after every shipped environment.
	/// </summary>
	private static readonly Lazy<Task<PrefilteredEnvironment?>>[] s_environments = Enum.GetValues<ModelEnvironment>()
		.Where(environment => environment != ModelEnvironment.Custom)
		.Select(environment => new Lazy<Task<PrefilteredEnvironment?>>(
			() => Task.Run(() => Decode(environment)), LazyThreadSafetyMode.ExecutionAndPublication))
		.ToArray();

	private static readonly ConcurrentDictionary<string, Lazy<PrefilteredEnvironment?>> s_customEnvironments =
		new(StringComparer.Ordinal);
}
