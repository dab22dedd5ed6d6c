using System.Text.Json.Serialization;

namespace OblaRo.Models
{
    public enum ExhibitLabelContent
    {
        /// <summary>
        /// Blank is 0, so it is the value of an unset field.
        /// </summary>
        Blank = 0,
        CaseName = 1,
        CustomText = 2,             // Adds LabelSettings.CustomText only
        ExhibitNumber = 3           // Based on LabelSettings.ExhibitNumberStyle
    }
}
