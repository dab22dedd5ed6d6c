using static OblaRo.Dto.Dto;
namespace OblaRo.Dto.Drawing;

using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Models;
using OblaRo.Dto.Graphics;
using System;
using System.Xml.Serialization;
using Layout = OblaRo.Drawing.Layout;
using Treatment = OblaRo.Models.Treatment;

/// <summary>
/// A data transfer object in support of a <see cref="Treatment" />
/// </summary>
[XmlRoot("OblaRoMediaTreatment")]
public class TreatmentDto : RootDto<MediaDrawing>
{
	/// <summary>
	/// The current level of this DTO ("Application.Version")
	/// </summary>
	private static readonly Version CurrentVersion = new(1, 2, 0, 0);

	/// <summary>
	/// Initializes a new instance of the <see cref="TreatmentDto"/> class.
	/// </summary>
	public TreatmentDto() : base(CurrentVersion)
	{
		// Only MediaType is set here. Every other field stays null until the serializer or an
		// initializer fills it.
		this.MediaType = Create(OblaRo.Media.MediaType.Treatment);
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="TreatmentDto"/> class.
	/// </summary>
	/// <param name="record">
	/// the source clip
	/// </param>
	public TreatmentDto(Clip record) : base(CurrentVersion)
	{
		this.DisplayOrder = Create(record.DisplayOrder);
		this.Flags = Create((Int32)record.Flags);
		this.MediaId = record.MediaId.ToString();
		this.Name = Create(record.Name, false);
		// When a clip has no attributes it is saved as unlocked.
		var isLocked = record.Attributes?.IsPaneContentLocked ?? false;
		this.IsPaneContentLocked = Create(isLocked);
		this.MediaType = Create(record.MediaType);
		if (record is { Limit: Limit limit })
		{
			this.Limit = new LimitDto(record.MediaId, limit);
		}
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="TreatmentDto"/> class.
	/// </summary>
	/// <param name="record">the record</param>
	/// <param name="source">the source media info</param>
	public TreatmentDto(IAnnotationRecord record, MediaDrawing source) : base(CurrentVersion)
	{
		this.DisplayOrder = Create(record.DisplayOrder);
		this.Flags = Create((Int32)record.Flags);
		this.MediaId = record.MediaId.ToString();
		this.Name = Create(record.Name, false);
		this.SharedTreatmentMediaIds = record.GetSharedMediaIds<Treatment>().SelectToArray(s => s.ToString());
		this.SharedClipMediaIds = record.GetSharedMediaIds<Clip>().SelectToArray(s => s.ToString());
		var parent = source.ParentLayout;
		if (parent != null)
		{
			this.ParentLayout = new LayoutDto(parent);
		}

		// Only children that are Annotations are saved. Other child kinds are dropped from the
		// record.
		this.Annotations = source.Children.ReadOnly.OfType<Annotation>().Select(a => new AnnotationDto(a)).ToArray();
		var attributes = record.Attributes;
		// Stored attributes take priority. Without them, the lock comes from whether the parent
		// pane has its content locked.
		var isLocked = attributes?.IsPaneContentLocked ?? source.Parent is MediaPane { IsContentLocked: true };
		this.IsPaneContentLocked = Create(isLocked);
		this.Media = new DrawingDto(source);
		this.MediaType = Create(record.MediaType);
		// A limit is written only for Clip records that have one.
		if (record is Clip { Limit: Limit limit })
		{
			this.Limit = new LimitDto(record.MediaId, limit);
		}
	}
	

	/// <summary>
	/// Creates a <see cref="TreatmentDto"/> for the given <see cref="IAnnotationRecord"/>.
	/// </summary>
	/// <param name="record">
	/// the source record
	/// </param>
	/// <returns>
	/// a treatment DTO
	/// </returns>
	public static TreatmentDto CreateForRecord(IAnnotationRecord record)
	{
		// This builds a record without Media, ParentLayout or Annotations, so applying it to a
		// drawing leaves those parts as they are.
		var dto = new TreatmentDto
		{
			DisplayOrder = Create(record.DisplayOrder),
			Flags = Create((Int32)record.Flags),
			MediaId = record.MediaId.ToString(),
			Name = Create(record.Name, false),
			MediaType = Create(record.MediaType),
			SharedTreatmentMediaIds = record.GetSharedMediaIds<Treatment>().SelectToArray(s => s.ToString()),
			SharedClipMediaIds = record.GetSharedMediaIds<Clip>().SelectToArray(s => s.ToString()),
			IsPaneContentLocked = Create(record.Attributes?.IsPaneContentLocked ?? false)
		};

		if (record is Clip { Limit: Limit limit })
		{
			dto.Limit = new LimitDto(record.MediaId, limit);
		}

		return dto;
	}


	/// <inheritdoc />
	public sealed override void CopyTo(MediaDrawing destination, Boolean deepCopy = false) => this.CopyTo(destination, doNotIncludeAnnotations: false, deepCopy);

	/// <summary>
	/// Copies from this data map to the given record
	/// </summary>
	/// <param name="destination">
	/// the destination record
	/// </param>
	public void CopyTo(IAnnotationRecord destination)
	{
		if (destination is null)
			return;
		
		// A BarcodeId is assigned only when the stored id parses and is level 3. Any other id is
		// ignored.
		if (OblaRo.Models.MediaId.TryParse(this.MediaId, out var mediaId) && mediaId.Level == 3)
		{
			destination.BarcodeId = mediaId.L3BarcodeId;
		}
		
		if (this.Name.TryGetValue(out var name))
		{
			destination.Name = name;
		}

		if (this.DisplayOrder.TryGetValue(out var displayOrder))
		{
			destination.DisplayOrder = displayOrder;
		}

		if (this.Flags.TryGetValue(out var flags))
		{
			destination.Flags = (L3Flags)flags;
		}

		if (this.IsPaneContentLocked.TryGetValue(out var isLocked))
		{
			destination.GetAttributes().IsPaneContentLocked = isLocked;
		}

		// The existing limit is reused when there is one and a new one is created only if needed.
		// It is reassigned afterwards so the holder sees the updated record.
		if (this.Limit is { } limit && destination is IHasLimit hasLimit)
		{
			var record = (Limit?)hasLimit.Limit ?? hasLimit.CreateLimit();
			limit.CopyTo(record);
			hasLimit.Limit = record;
		}

		// get rid of any shared clips or treatments maps from prior versions
		var attributes = (IAnnotationAttributes?)destination.Attributes;
		// Shared items now travel as id lists in this record, so the older per-record maps are
		// cleared on every copy.
		if (attributes?.SharedTreatments != null)
		{
			attributes.SharedTreatments = null;
		}

		if (attributes?.SharedClips != null)
		{
			attributes.SharedClips = null;
		}
	}


	/// <summary>
	/// Copies from this data transfer object onto the given destination
	/// </summary>
	/// <param name="destination">
	/// the destination map
	/// </param>
	/// <param name="doNotIncludeAnnotations">
	/// if <c>true</c> do not load annotations
	/// </param>
	/// <param name="deepCopy">
	/// <c>true</c> does this perform a deep copy
	/// </param>
	public void CopyTo(MediaDrawing destination, Boolean doNotIncludeAnnotations, Boolean deepCopy)
	{
		if (this.Media.TryCreate(out var media))
		{
			// The media drawing is applied first, so the layout, lock state and annotations below
			// override whatever it set.
			media.CopyTo(destination, false, true, false, deepCopy);
		}

		if (this.ParentLayout.TryCreate(out var layout))
		{
			destination.ParentLayout = layout;
		}

		if (this.IsPaneContentLocked.TryGetValue(out var isLocked))
		{
			destination.IsParentContentLocked = isLocked;
		}

		if (!doNotIncludeAnnotations 
            && this.Annotations.TryCreateEach(out var annotations, false))
        {
	        // Annotations filled with a media brush are pointed at the destination's own media
	        // instance, so they show the same media as the drawing they annotate.
	        if (destination.Style.Fill is MediaBrush mediaBrush)
	        {
		        foreach (var annotation in annotations)
		        {
			        if (annotation.Style is FilledStyle { Fill: MediaBrush m })
			        {
				        m.Media = mediaBrush.Media;
			        }
		        }
	        }

            // This replaces all existing children with the loaded annotations. A record with no
            // annotations, or one where building them fails, leaves the children untouched.
            destination.Children.SetItems(annotations, CancellationToken.None);
        }
	}

	/// <summary>
	/// Gets or sets the layout for this drawing
	/// </summary>
	public LayoutDto? ParentLayout { get; set; }

	/// <summary>
	/// Gets or sets the media for this treatment
	/// </summary>
	public DrawingDto? Media { get; set; }

	/// <summary>
	/// Gets or sets the annotations for this treatment
	/// </summary>
	public AnnotationDto[]? Annotations { get; set; }

	/// <summary>
	/// Gets or sets the media type for this treatment
	/// </summary>
	public ValueDto<MediaType>? MediaType { get; set; }

	/// <summary>
	/// Gets or sets the media identifier (used for backward compatibility)
	/// </summary>
	public String? MediaId { get; set; }

	/// <summary>
	/// Gets or sets the name for this treatment
	/// </summary>
	public StringDto? Name { get; set; }

	/// <summary>
	/// Gets or sets the display order for this treatment
	/// </summary>
	public ValueDto<Int32>? DisplayOrder { get; set; }

	/// <summary>
	/// Gets or sets the flags for this treatment
	/// </summary>
	public ValueDto<Int32>? Flags { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether content within the pane is locked.
	/// </summary>
	public ValueDto<Boolean>? IsPaneContentLocked { get; set; }
	
	/// <summary>
	/// Gets or sets the list of media identifiers of treatments "shared" by this one.
	/// </summary>
	public String[]? SharedTreatmentMediaIds { get; set; }

	/// <summary>
	/// Gets or sets the list of media identifiers of media "shared" by this one.
	/// </summary>
	public String[]? SharedClipMediaIds { get; set; }

	/// <summary>
	/// Gets or sets this treatment's limit
	/// </summary>
	public LimitDto? Limit { get; set; }

	/// <summary>
	/// Gets or sets the <see cref="PaneDto"/> if this treatment was created in Obsidian
	/// </summary>
	public PaneDto? Obsidian { get; set; }
}
