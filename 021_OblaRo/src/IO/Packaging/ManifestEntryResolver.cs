/*
 * Configures System.Text.Json polymorphism so that ManifestEntry values round-trip with a type
 * discriminator. The generic resolver adds the registered derived types and the discriminator
 * property name only when the requested type is exactly the base type. ManifestEntryResolver
 * supplies the manifest's property name and one string for each concrete entry record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace OblaRo.IO.Packaging;

public class PolymorphicJsonTypeInfoResolver<TBaseType> : DefaultJsonTypeInfoResolver
{
	private readonly string TypeDescriminatorPropertyName;
	private readonly List<(Type DerivedType, string DescriminatorValue)> DerivedTypes = [];

	public PolymorphicJsonTypeInfoResolver(string typeDescriminatorPropertyName, params (Type DerivedType, string DescriminatorValue)[] derived)
	{
		DerivedTypes.AddRange(derived);
		TypeDescriminatorPropertyName = typeDescriminatorPropertyName;
	}

	/// <summary>
	/// Derived types get plain default info, so only values declared as TBaseType are written with,
	/// and read through, the discriminator.
	/// </summary>
	public override JsonTypeInfo GetTypeInfo(Type type, JsonSerializerOptions options)
	{
		// Get the default type information
		var info = base.GetTypeInfo(type, options);

		// If this is the base type, configure polymorphism
		if (type == typeof(TBaseType))
		{
			// Create polymorphism configuration
			var polymorphismOptions = info.PolymorphismOptions ?? new JsonPolymorphismOptions();
			polymorphismOptions.TypeDiscriminatorPropertyName = TypeDescriminatorPropertyName;
			// Serializing a runtime subtype that is not in the list throws, rather than quietly
			// writing it as the base type.
			polymorphismOptions.UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization;
			foreach (var (DerivedType, DescriminatorValue) in DerivedTypes)
			{
				polymorphismOptions.DerivedTypes.Add(new JsonDerivedType(DerivedType, DescriminatorValue));
			}

			info.PolymorphismOptions = polymorphismOptions;
		}

		return info;
	}
}

public sealed class ManifestEntryResolver : PolymorphicJsonTypeInfoResolver<ManifestEntry>
{
	/// <summary>
	/// These strings are the stored format of _manifest.json, so renaming one breaks reading
	/// packages that were saved under the old name.
	/// </summary>
	public ManifestEntryResolver() : base(
		"KindName",
		(typeof(PdfDocumentEntry), "pdfDocument"),
		(typeof(PdfPageEntry), "pdfPage"),
		(typeof(ImageDocumentEntry), "imageDocument"),
		(typeof(ImagePageEntry), "imagePage"),
		(typeof(TreatmentEntry), "treatment"),
		(typeof(AudiovisualEntry), "audiovisual"),
		(typeof(AudiovisualSegmentEntry), "audiovisualSegment"),
		(typeof(NotebookEntry), "notebook"),
		(typeof(DesignationListEntry), "designationList"),
		(typeof(MediaScriptEntry), MediaScriptEntry.KindName),
		(typeof(CaseHighlighterEntry), CaseHighlighterEntry.KindName),
		(typeof(CaseSettingsEntry), CaseSettingsEntry.KindName),
		(typeof(AppSettingsEntry), AppSettingsEntry.KindName))
	{
	}
}
