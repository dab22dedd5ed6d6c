/*
 * Holds the showcase catalogue as a schema version and an item list, and registers both by name
 * with the serialization field table.
 */
using System.Collections.Generic;
using OblaRo.Data;

namespace OblaRo.Models
{
    /// <summary>
    /// The showcase catalogue: a schema version and its items.
    /// </summary>
    public class ShowcaseConfig : SerializableObject<ShowcaseConfig>
    {
        public ShowcaseConfig() : base(default(DataObjectType))
        {
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            // Base-class fields are registered before this type's own fields.
            base.FillSerializableFields(fields);

            fields.ForType<ShowcaseConfig>()
                  .Add<int>("SchemaVersion", r => r.SchemaVersion, (r, v) => r.SchemaVersion = v)
                  .AddListField<List<ShowcaseItem>>("Items", r => r.Items);
        }

        public int SchemaVersion { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new catalogue has no items rather than a null list.
        /// </summary>
        public List<ShowcaseItem> Items { get; set; } = new List<ShowcaseItem>();
    }
}
