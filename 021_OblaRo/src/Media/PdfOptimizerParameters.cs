/*
 * Holds the settings for one PDF optimization run: an input and an output file path plus ten
 * on/off switches, five of which start as true. Each property setter hands the new value to the
 * base class's Notifier through SetProperty, together with the property's name.
 * FillSerializableFields registers the same twelve values by name, each with getter and setter
 * delegates, so the serializable base can read and write them.
 */
using OblaRo.Data;

namespace OblaRo.Media;

public class PdfOptimizerParameters : OblaRo.SerializableObject<PdfOptimizerParameters>, IMediaOptimizerParameters, OblaRo.ICanClone
{
	/// <summary>
	/// Fields with no initializer start false, and both paths start null. Linearize,
	/// DisableObjectStreams, CoalescePageContents, OptimizeImages and RemoveUnreferencedResources
	/// are initialized to true, so a new instance has those switches on.
	/// </summary>
	private bool _keepOriginal;
	private bool _linearize = true;
	private bool _autoRecover;
	private bool _flattenAnnotations;
	private bool _disableObjectStreams = true;
	private bool _coalescePageContents = true;
	private bool _optimizeImages = true;
	private bool _disableStreamCompression;
	private bool _removeUnreferencedResources = true;
	private bool _rasterizeContents;
	private string _inputFilePath;
	private string _outputFilePath;

	protected override void FillSerializableFields(IDataFields fields)
	{
		// The base registration runs first, so inherited fields are added before these. Each Add
		// chains on the builder returned by ForType and pairs a key with a getter and a setter.
		// The setters go through the public properties, so values loaded this way also pass
		// through Notifier.SetProperty.
		base.FillSerializableFields(fields);
		// Keys are literal strings matching the property names. Renaming a property leaves these
		// keys unchanged, and so keeps the serialized key the same, because they are not nameof
		// expressions.
		fields.ForType<PdfOptimizerParameters>().Add("InputFilePath", (PdfOptimizerParameters r) => r.InputFilePath, delegate(PdfOptimizerParameters r, string v)
		{
			r.InputFilePath = v;
		}).Add("OutputFilePath", (PdfOptimizerParameters r) => r.OutputFilePath, delegate(PdfOptimizerParameters r, string v)
		{
			r.OutputFilePath = v;
		})
			.Add("KeepOriginal", (PdfOptimizerParameters r) => r.KeepOriginal, delegate(PdfOptimizerParameters r, bool v)
			{
				r.KeepOriginal = v;
			})
			.Add("Linearize", (PdfOptimizerParameters r) => r.Linearize, delegate(PdfOptimizerParameters r, bool v)
			{
				r.Linearize = v;
			})
			.Add("AutoRecover", (PdfOptimizerParameters r) => r.AutoRecover, delegate(PdfOptimizerParameters r, bool v)
			{
				r.AutoRecover = v;
			})
			.Add("FlattenAnnotations", (PdfOptimizerParameters r) => r.FlattenAnnotations, delegate(PdfOptimizerParameters r, bool v)
			{
				r.FlattenAnnotations = v;
			})
			.Add("DisableObjectStreams", (PdfOptimizerParameters r) => r.DisableObjectStreams, delegate(PdfOptimizerParameters r, bool v)
			{
				r.DisableObjectStreams = v;
			})
			.Add("CoalescePageContents", (PdfOptimizerParameters r) => r.CoalescePageContents, delegate(PdfOptimizerParameters r, bool v)
			{
				r.CoalescePageContents = v;
			})
			.Add("OptimizeImages", (PdfOptimizerParameters r) => r.OptimizeImages, delegate(PdfOptimizerParameters r, bool v)
			{
				r.OptimizeImages = v;
			})
			.Add("DisableStreamCompression", (PdfOptimizerParameters r) => r.DisableStreamCompression, delegate(PdfOptimizerParameters r, bool v)
			{
				r.DisableStreamCompression = v;
			})
			.Add("RemoveUnreferencedResources", (PdfOptimizerParameters r) => r.RemoveUnreferencedResources, delegate(PdfOptimizerParameters r, bool v)
			{
				r.RemoveUnreferencedResources = v;
			})
			.Add("RasterizeContents", (PdfOptimizerParameters r) => r.RasterizeContents, delegate(PdfOptimizerParameters r, bool v)
			{
				r.RasterizeContents = v;
			});
	}

	public string InputFilePath
	{
		get => _inputFilePath;
		// The third argument is the name given to the notifier. Like the keys above, it is a
		// literal in every setter and must be edited by hand if the property is renamed.
		set => base.Notifier.SetProperty(ref _inputFilePath, value, "InputFilePath");
	}

	public string OutputFilePath
	{
		get => _outputFilePath;
		set => base.Notifier.SetProperty(ref _outputFilePath, value, "OutputFilePath");
	}

	public bool KeepOriginal
	{
		get => _keepOriginal;
		set => base.Notifier.SetProperty(ref _keepOriginal, value, "KeepOriginal");
	}

	public bool Linearize
	{
		get => _linearize;
		set => base.Notifier.SetProperty(ref _linearize, value, "Linearize");
	}

	public bool AutoRecover
	{
		get => _autoRecover;
		set => base.Notifier.SetProperty(ref _autoRecover, value, "AutoRecover");
	}

	public bool FlattenAnnotations
	{
		get => _flattenAnnotations;
		set => base.Notifier.SetProperty(ref _flattenAnnotations, value, "FlattenAnnotations");
	}

	public bool DisableObjectStreams
	{
		get => _disableObjectStreams;
		set => base.Notifier.SetProperty(ref _disableObjectStreams, value, "DisableObjectStreams");
	}

	public bool CoalescePageContents
	{
		get => _coalescePageContents;
		set => base.Notifier.SetProperty(ref _coalescePageContents, value, "CoalescePageContents");
	}

	public bool OptimizeImages
	{
		get => _optimizeImages;
		set => base.Notifier.SetProperty(ref _optimizeImages, value, "OptimizeImages");
	}

	public bool DisableStreamCompression
	{
		get => _disableStreamCompression;
		set => base.Notifier.SetProperty(ref _disableStreamCompression, value, "DisableStreamCompression");
	}

	public bool RemoveUnreferencedResources
	{
		get => _removeUnreferencedResources;
		set => base.Notifier.SetProperty(ref _removeUnreferencedResources, value, "RemoveUnreferencedResources");
	}

	public bool RasterizeContents
	{
		get => _rasterizeContents;
		set => base.Notifier.SetProperty(ref _rasterizeContents, value, "RasterizeContents");
	}

	/// <summary>
	/// Passes DataObjectType.None to the base. All settings keep the field initial values until a
	/// setter or deserialization changes them.
	/// </summary>
	public PdfOptimizerParameters() : base(DataObjectType.None)
	{
	}
}
