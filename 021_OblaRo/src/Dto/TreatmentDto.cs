/*
 * XML-serializable snapshot of a treatment. It holds the record's metadata (id, name, order,
 * flags, pane lock, shared ids, optional limit) and, when built from a MediaDrawing, that drawing,
 * its parent layout and its annotations. It can be built from a Clip alone, from a record plus a
 * drawing, or from a record through CreateForRecord. Restoring is split in two:
 * CopyTo(IAnnotationRecord) writes the record metadata, and CopyTo(MediaDrawing, ...) rebuilds the
 * drawing side. Each step is guarded by TryGetValue or TryCreate, so values the DTO cannot supply
 * leave the destination as it was.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Dto.Drawing;
using static OblaRo.Dto.Dto;

namespace OblaRo.Dto
{
    [XmlRoot("OblaRoMediaTreatment")]
    public class TreatmentDto : RootDto<MediaDrawing>
    {
        /// <summary>
        /// All three constructors hand this to the base, so every instance created here starts at
        /// version 1.2.0.0.
        /// </summary>
        private static readonly Version CurrentVersion = new(1, 2, 0, 0);

        /// <summary>
        /// XmlSerializer needs a parameterless constructor, and CreateForRecord builds on it too.
        /// MediaType defaults to Image here, and the object initializer in CreateForRecord then
        /// overwrites it.
        /// </summary>
        public TreatmentDto() : base(CurrentVersion)
        {
            this.MediaType = Create(global::OblaRo.Media.MediaType.Image);
        }

        /// <summary>
        /// Captures the clip only, so no drawing, annotations or shared ids are stored. The lock
        /// flag is true only when the clip has attributes that say it is locked; missing attributes
        /// count as unlocked.
        /// </summary>
        public TreatmentDto(Clip record) : base(CurrentVersion)
        {
            this.DisplayOrder = Create(record.DisplayOrder);
            this.Flags = Create((int)record.Flags);
            this.MediaId = record.MediaId.ToString();
            this.Name = Create(record.Name);
            this.IsPaneContentLocked = Create(record.Attributes?.IsPaneContentLocked == true);
            this.MediaType = Create(record.MediaType);

            // The property pattern matches only when Limit is non-null and binds it to limit.
            if (record is { Limit: { } limit })
            {
                this.Limit = new LimitDto(record.MediaId, limit);
            }
        }

        /// <summary>
        /// Captures the record together with the live drawing. Unlike the Clip constructor, the
        /// lock flag falls back to the drawing's pane when the record has no attributes. For
        /// example, null Attributes and a parent MediaPane with IsContentLocked true give true.
        /// </summary>
        public TreatmentDto(IAnnotationRecord record, MediaDrawing source) : base(CurrentVersion)
        {
            this.DisplayOrder = Create(record.DisplayOrder);
            this.Flags = Create((int)record.Flags);
            this.MediaId = record.MediaId.ToString();
            this.Name = Create(record.Name);
            this.SharedTreatmentMediaIds = record.GetSharedMediaIds<Treatment>().SelectToArray(s => s.ToString());
            this.SharedClipMediaIds = record.GetSharedMediaIds<Clip>().SelectToArray(s => s.ToString());

            if (source.ParentLayout is { } layout)
            {
                this.ParentLayout = new LayoutDto(layout);
            }

            // Only direct children that are Annotation instances are captured; other child types
            // are left out.
            this.Annotations = source.Children.ReadOnly.OfType<Annotation>().SelectToArray(a => new AnnotationDto(a));
            this.IsPaneContentLocked = Create(record.Attributes?.IsPaneContentLocked ?? source.Parent is MediaPane { IsContentLocked: true });
            this.Media = new DrawingDto(source);
            this.MediaType = Create(record.MediaType);

            // A limit is stored only when the record really is a Clip and has a limit set.
            if (record is Clip { Limit: { } limit } clip)
            {
                this.Limit = new LimitDto(clip.MediaId, limit);
            }
        }

        /// <summary>
        /// Snapshot of the record without a drawing. It has the same metadata as the drawing
        /// constructor, but Media, ParentLayout and Annotations stay null, and the lock flag
        /// defaults to false without consulting any pane.
        /// </summary>
        public static TreatmentDto CreateForRecord(IAnnotationRecord record)
        {
            var dto = new TreatmentDto
            {
                DisplayOrder = Create(record.DisplayOrder),
                Flags = Create((int)record.Flags),
                MediaId = record.MediaId.ToString(),
                Name = Create(record.Name),
                MediaType = Create(record.MediaType),
                SharedTreatmentMediaIds = record.GetSharedMediaIds<Treatment>().SelectToArray(s => s.ToString()),
                SharedClipMediaIds = record.GetSharedMediaIds<Clip>().SelectToArray(s => s.ToString()),
                IsPaneContentLocked = Create(record.Attributes?.IsPaneContentLocked == true)
            };

            if (record is Clip { Limit: { } limit } clip)
            {
                dto.Limit = new LimitDto(clip.MediaId, limit);
            }

            return dto;
        }

        /// <summary>
        /// Sealed so that the base copy path here always includes annotations, by passing false for
        /// doNotIncludeAnnotations.
        /// </summary>
        public sealed override void CopyTo(MediaDrawing destination, bool deepCopy = false)
        {
            CopyTo(destination, false, deepCopy);
        }

        /// <summary>
        /// Writes the record metadata back onto an existing record. A null destination does
        /// nothing.
        /// </summary>
        public void CopyTo(IAnnotationRecord destination)
        {
            if (destination == null)
            {
                return;
            }

            // BarcodeId is set only when MediaId parses and its level is 3. Any other level, or
            // text that does not parse, leaves BarcodeId unchanged.
            if (global::OblaRo.Models.MediaId.TryParse(this.MediaId, out var mediaId) && mediaId.Level == 3)
            {
                destination.BarcodeId = mediaId.L3BarcodeId;
            }

            if (this.Name.TryGetValue(out var name))
            {
                destination.Name = name!;
            }

            if (this.DisplayOrder.TryGetValue(out var displayOrder))
            {
                destination.DisplayOrder = displayOrder;
            }

            if (this.Flags.TryGetValue(out var flags))
            {
                destination.Flags = (L3Flags)flags;
            }

            if (this.IsPaneContentLocked.TryGetValue(out var isPaneContentLocked))
            {
                // Uses GetAttributes rather than the Attributes property, which the code below
                // treats as possibly null.
                destination.GetAttributes().IsPaneContentLocked = isPaneContentLocked;
            }

            if (Limit is { } limitDto && destination is IHasLimit hasLimit)
            {
                // Reuses the destination's existing limit when it has one and otherwise creates
                // one. The DTO values are layered onto it, and it is then assigned back.
                var limit = (Limit?)hasLimit.Limit ?? hasLimit.CreateLimit();
                limitDto.CopyTo(limit);
                hasLimit.Limit = limit;
            }

            // The shared treatment and clip lists are cleared whenever the destination has
            // attributes, whatever SharedTreatmentMediaIds or SharedClipMediaIds hold in this DTO.
            var attributes = destination.Attributes;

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
        /// Rebuilds the drawing side in a fixed order: media, then layout, then lock flag, then
        /// annotations. The fill read during the annotation step is therefore the destination's
        /// fill after Media has been copied.
        /// </summary>
        public void CopyTo(MediaDrawing destination, bool doNotIncludeAnnotations, bool deepCopy)
        {
            if (Media.TryCreate(out var media))
            {
                media.CopyTo(destination, false, true, false, deepCopy);
            }

            if (ParentLayout.TryCreate(out var layout))
            {
                destination.ParentLayout = layout;
            }

            // The DTO's pane lock is written to the drawing's IsParentContentLocked.
            if (IsPaneContentLocked.TryGetValue(out var isParentContentLocked))
            {
                destination.IsParentContentLocked = isParentContentLocked;
            }

            // When annotations are included and can be created, they replace the drawing's
            // children as a whole set.
            if (doNotIncludeAnnotations == false &&
                Annotations.TryCreateEach(out var annotations))
            {
                // If the drawing is filled with a media brush, each annotation whose filled style
                // also uses a media brush is pointed at the drawing's media, so annotation fills
                // show the drawing's content.
                if (destination.Style.Fill is MediaBrush fill)
                {
                    foreach (var annotation in annotations)
                    {
                        if (annotation.Style is FilledStyle { Fill: MediaBrush annotationFill })
                        {
                            annotationFill.Media = fill.Media;
                        }
                    }
                }

                destination.Children.SetItems(annotations);
            }
        }

        public LayoutDto? ParentLayout { get; set; }

        public DrawingDto? Media { get; set; }

        public AnnotationDto[]? Annotations { get; set; }

        public ValueDto<MediaType>? MediaType { get; set; }

        /// <summary>
        /// Kept as text; CopyTo(IAnnotationRecord) parses it with MediaId.TryParse.
        /// </summary>
        public string? MediaId { get; set; }

        public StringDto? Name { get; set; }

        public ValueDto<int>? DisplayOrder { get; set; }

        public ValueDto<int>? Flags { get; set; }

        public ValueDto<bool>? IsPaneContentLocked { get; set; }

        public string[]? SharedTreatmentMediaIds { get; set; }

        public string[]? SharedClipMediaIds { get; set; }

        public LimitDto? Limit { get; set; }

        public Graphics.PaneDto? Obsidian { get; set; }
    }
}
