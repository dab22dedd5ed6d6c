using OblaRo.Drawing;
using OblaRo.Spatial;
using System.Xml.Serialization;
using OblaRo.Dto.Drawing;
using OblaRo.Models;
using OblaRo.Extensions;

namespace OblaRo.Dto
{
    /// <summary>
    /// Contains transfer data from a print template database row.
    /// </summary>
    public class PrinterTemplateDto : CreateableDto<PrintTemplate>
    {
        /// <summary>
        /// Initializes a new instance of the Dto. For serialization and deserialization only.
        /// </summary>
        public PrinterTemplateDto()
        {
        }

        /// <summary>
        /// Initializes a new instance of the Dto. This constructor creates nested Dto objects as well.
        /// </summary>
        /// <param name="s">The <see cref="PrintTemplate"/> to create this Dto from.</param>
        public PrinterTemplateDto(PrintTemplate s)
        {
            // A template without a border exports no Border element.
            this.Border = s.Border != null ? new StrokeDto(s.Border) : null;
            this.Gap = Dto.Create(s.Gap);
            this.Orientation = Dto.Create(s.Orientation);
            this.ColumnCount = Dto.Create(s.ColumnCount);
            this.RowCount = Dto.Create(s.RowCount);
            this.Margin = Dto.Create(s.Margin);
            this.Name = s.Name;
            // Each field becomes its own LabelFieldDto and is serialized as a Field item.
            this.Fields = s.Fields.SelectToArray((LabelField f) => new LabelFieldDto(f));
            this.CanEditFields = Dto.Create(s.CanEditFields);
            this.ScaleToFit = Dto.Create(s.ScaleToFit);
            this.Type = null;
        }

        /// <summary>
        /// Copies the values this object's properties to the destination object.
        /// </summary>
        /// <param name="destination">The destination <see cref="PrintTemplate"/>.</param>
        /// <param name="deepCopy">
        /// <c>true</c> to copy children by value; <c>false</c> to copy children by reference.
        /// </param>
        public override void CopyTo(PrintTemplate destination, bool deepCopy = false)
        {
            // The border is replaced by a newly created instance rather than copied into the
            // existing one, unlike the label text styles.
            if (Border.TryCreate(out var border))
                destination.Border = border;
            // Every value from here on follows the same rule: it is applied only when stored,
            // otherwise the destination keeps its own.
            if (Gap.TryGetValue(out var gap))
                destination.Gap = gap;
            if (Orientation.TryGetValue(out var orientation))
                destination.Orientation = orientation;
            if (ColumnCount.TryGetValue(out var columnCount))
                destination.ColumnCount = columnCount;
            if (RowCount.TryGetValue(out var rowCount))
                destination.RowCount = rowCount;
            if (Margin.TryGetValue(out var margin))
                destination.Margin = margin;
            // Only a missing Name keeps the destination's name. An empty string overwrites it.
            if (Name != null)
                destination.Name = Name;
            // The field list is replaced as a whole through SetItems, and only when TryCreateEach
            // yields fields. Otherwise the destination keeps its current fields.
            if (Fields.TryCreateEach(out var fields, true))
                destination.Fields.SetItems(fields);
            if (CanEditFields.TryGetValue(out var canEditFields))
                destination.CanEditFields = canEditFields;
            if (ScaleToFit.TryGetValue(out var scaleToFit))
                destination.ScaleToFit = scaleToFit;
        }

        /// <summary>
        /// Gets or sets the label border style.
        /// </summary>        
        public StrokeDto Border { get; set; }

        /// <summary>
        /// Gets or sets the gap size.
        /// </summary>
        public ValueDto<Size> Gap { get; set; }

        /// <summary>
        /// Gets or sets the label orientation.
        /// </summary>        
        public ValueDto<PageOrientation> Orientation { get; set; }

        /// <summary>
        /// Gets or sets the label columns.
        /// </summary>        
        public ValueDto<int> ColumnCount { get; set; }

        /// <summary>
        /// Gets or sets the label rows.
        /// </summary>        
        public ValueDto<int> RowCount { get; set; }

        /// <summary>
        /// Gets or sets whether to allow fields to be edited when printing this label template.
        /// </summary>        
        public ValueDto<bool> CanEditFields { get; set; }

        /// <summary>
        /// Gets or sets whether to scale the printed label to fit the printer's margins.
        /// </summary>        
        public ValueDto<bool> ScaleToFit { get; set; }
        
        /// <summary>
        /// Gets or sets the label margins.
        /// </summary>        
        public ValueDto<Thickness> Margin { get; set; }

        /// <summary>
        /// Gets or sets template name.
        /// </summary>        
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the fields in a label.
        /// </summary>
        [XmlArrayItem("Field")]
        public LabelFieldDto[] Fields { get; set; }
    }
}
