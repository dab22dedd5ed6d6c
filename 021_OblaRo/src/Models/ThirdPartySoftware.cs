using OblaRo.Data;

namespace OblaRo.Models
{
    public class ThirdPartySoftware() : SerializableObject<ThirdPartySoftware>(DataObjectType.RealOnly)
    {
        public string? Name { get; set; }
        public string? Version { get; set; }
        public string[]? Copyrights { get; set; }
        public string? LicenseType { get; set; }
        public string? License { get; set; }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            // Field names come from nameof, so renaming a property also renames its serialized
            // key; the base fields are registered first.
            fields.ForType<ThirdPartySoftware>()
                .Add(
                    nameof(Name),
                    r => r.Name,
                    (r, v) => r.Name = v)
                .Add(
                    nameof(Version),
                    r => r.Version,
                    (r, v) => r.Version = v)
                .Add(
                    nameof(Copyrights),
                    r => r.Copyrights,
                    (r, v) => r.Copyrights = v)
                .Add(
                    nameof(LicenseType),
                    r => r.LicenseType,
                    (r, v) => r.LicenseType = v)
                .Add(
                    nameof(License),
                    r => r.License,
                    (r, v) => r.License = v);
        }
    }
}
