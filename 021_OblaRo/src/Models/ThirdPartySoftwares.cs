/*
 * Wraps a list of ThirdPartySoftware entries and registers it, after the base fields, as one
 * serializable list field named Software.
 */
using OblaRo.Data;

namespace OblaRo.Models
{
    public class ThirdPartySoftwares() : SerializableObject<ThirdPartySoftwares>(DataObjectType.RealOnly)
    {
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public List<ThirdPartySoftware> Software { get; set; } = [];

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<ThirdPartySoftwares>()
                .AddListField(
                    nameof(Software),
                    r => r.Software);
        }
    }
}
