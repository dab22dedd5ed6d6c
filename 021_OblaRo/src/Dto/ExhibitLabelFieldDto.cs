using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Extensions;
using OblaRo.Dto.Drawing;

namespace OblaRo.Dto
{
    /// <summary>
    /// Data transfer object for exhibit label fields.
    /// </summary>
    public class ExhibitLabelFieldDto : CreateableDto<ExhibitLabelField>
    {
        /// <summary>
        /// Initializes a new instance of the Dto. For serialization and deserialization only.
        /// </summary>
        public ExhibitLabelFieldDto()
        {
        }

        /// <summary>
        /// Initializes a new instance of the Dto from the given <see cref="ExhibitLabelField"/>.
        /// </summary>
        /// <param name="s">The <see cref="ExhibitLabelField"/>.</param>
        public ExhibitLabelFieldDto(ExhibitLabelField s)
        {
            // Enum and bool values go through ValueDto, while the text properties go through
            // Dto.Create into StringDto. CopyTo tests the two kinds differently: wrapped values by
            // TryGetValue, text by a null check.
            this.IsEnabled = ValueDto.Create(s.IsEnabled);
            this.Content = ValueDto.Create(s.Content);
            // The style is always exported. On import it is copied into the destination's existing
            // TextStyle rather than swapped for a new object.
            this.TextStyle = new StyleDto(s.TextStyle);
            this.CustomText = Dto.Create(s.CustomText);
            this.PrependValue = Dto.Create(s.PrependValue);
            this.AppendValue = Dto.Create(s.AppendValue);
            this.IncrementStart = Dto.Create(s.IncrementStart);
            this.ExhibitNumberContent = ValueDto.Create(s.ExhibitNumberContent);
        }

        /// <summary>
        /// Copies the values from one field to another.
        /// </summary>
        /// <param name="destination">The destination <see cref="ExhibitLabelField"/>.</param>
        /// <param name="deepCopy"><c>true</c> to copy children by value; <c>false</c> to copy children by reference.</param>
        public override void CopyTo(ExhibitLabelField destination, bool deepCopy = false)
        {
            // Each value is applied only when the DTO yields one, so anything not stored leaves
            // the destination's current value in place.
            if(Content.TryGetValue(out var content))
                destination.Content = content;
            if(ExhibitNumberContent.TryGetValue(out var exhibitNumber))
                destination.ExhibitNumberContent = exhibitNumber;
            if(IsEnabled.TryGetValue(out var isEnabled))
                destination.IsEnabled = isEnabled;
            // Copying into destination.TextStyle keeps that object's identity, so holders of a
            // reference to the live style see the imported values.
            if(TextStyle.TryCreate(out var textStyle))
                textStyle.CopyTo(destination.TextStyle);
            // A present StringDto is copied whatever its Value holds. Only a missing StringDto
            // leaves the destination's text unchanged.
            if (CustomText != null)
                destination.CustomText = CustomText.Value;
            if (PrependValue != null)
                destination.PrependValue = PrependValue.Value;
            if (AppendValue != null)
                destination.AppendValue = AppendValue.Value;
            if (IncrementStart != null)
                destination.IncrementStart = IncrementStart.Value;
        }

        /// <summary>
        /// Gets or sets the <see cref="ExhibitLabelContent"/> to print.
        /// </summary>
        public ValueDto<ExhibitLabelContent> Content { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="ExhibitNumberContent"/> to print in a custom field.
        /// </summary>
        public ValueDto<ExhibitNumberContent> ExhibitNumberContent { get; set; }

        /// <summary>
        /// Gets or sets whether to print the custom field.
        /// </summary>
        public ValueDto<bool> IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets the style of text to use when printing the field.
        /// </summary>
        public StyleDto TextStyle { get; set; }

        /// <summary>
        /// Gets or sets the custom text to print.
        /// </summary>
        public StringDto CustomText { get; set; }
        
        /// <summary>
        /// Gets or sets the value to print before the exhibit number.
        /// </summary>
        public StringDto PrependValue { get; set; }
        
        /// <summary>
        /// Gets or sets the value to print after the exhibit number.
        /// </summary>
        public StringDto AppendValue { get; set; }
        
        /// <summary>
        /// Gets or sets the starting value to use when printing.
        /// </summary>
        public StringDto IncrementStart { get; set; }
    }
}
