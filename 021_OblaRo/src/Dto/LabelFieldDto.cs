using OblaRo.Models;
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Dto.Drawing;

namespace OblaRo.Dto
{
    /// <summary>
    /// Serializable label field information which stores a field name, value, position, and text style. Use this to
    /// serialize information about a label field when copying it or saving label information to file.
    /// </summary>
    [XmlType("Field")]
    public class LabelFieldDto : CreateableDto<LabelField>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LabelFieldDto"/> class. For serialization and deserialization
        /// only.
        /// </summary>
        public LabelFieldDto()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LabelFieldDto"/> class from the given <see cref="LabelField"/>.
        /// </summary>
        /// <param name="s">The <see cref="LabelField"/> to convert to an Dto.</param>
        public LabelFieldDto(LabelField s)
        {
            // Position and IsEnabled are wrapped, and CopyTo applies them only when TryGetValue
            // yields a value.
            this.Position = Dto.Create(s.Position);
            this.IsEnabled = Dto.Create(s.IsEnabled);
            // Value is a plain string rather than a wrapper, so CopyTo judges its presence by a
            // null check.
            this.Value = s.Value;
            this.TextStyle = new StyleDto(s.TextStyle);
        }

        /// <summary>
        /// Copies the values from one field to another.
        /// </summary>
        /// <param name="destination">The destination <see cref="LabelField"/>.</param>
        /// <param name="deepCopy">
        /// <c>true</c> to copy children by value; <c>false</c> to copy children by reference.
        /// </param>
        public override void CopyTo(LabelField destination, bool deepCopy = false)
        {
            // A missing Value element deserializes as null and keeps the destination's value. An
            // empty element yields an empty string, which does overwrite it.
            if (Value != null)
                destination.Value = Value;
            if (IsEnabled.TryGetValue(out var isEnabled))
                destination.IsEnabled = isEnabled;
            if (Position.TryGetValue(out var position))
                destination.Position = position;
            // The style is copied into the destination's existing TextStyle object instead of
            // replacing it.
            if (TextStyle.TryCreate(out var textStyle))
                textStyle.CopyTo(destination.TextStyle);
        }

        /// <summary>
        /// Gets or sets the regional <see cref="Models.LabelPosition"/> where to print the field on the label.
        /// </summary>
        public ValueDto<LabelPosition> Position { get; set; }

        /// <summary>
        /// Gets or sets the field's value. (e.g. Media.ExhibitNumber, Media.BatesNumber).
        /// </summary>        
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets whether to print the field.
        /// </summary>
        public ValueDto<bool> IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets the style of text to use when printing the field.
        /// </summary>
        public StyleDto TextStyle { get; set; }
    }
}
