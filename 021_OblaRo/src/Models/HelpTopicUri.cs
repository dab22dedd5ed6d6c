/*
 * Pairs a help topic name with a URI string, both persisted as plain strings under the names
 * HelpTopic and Uri. Neither value is validated here.
 */
using OblaRo.Data;

namespace OblaRo.Models {
    public class HelpTopicUri : OblaRo.SerializableObject<OblaRo.Models.HelpTopicUri> {
        protected override void FillSerializableFields(IDataFields fields) {
            base.FillSerializableFields(fields);
            fields.ForType<HelpTopicUri>()
                .Add("HelpTopic", r => r.HelpTopic, (r, v) => r.HelpTopic = v)
                .Add("Uri", r => r.Uri, (r, v) => r.Uri = v)
                ;
        }

        public string HelpTopic { get; set; }

        public string Uri { get; set; }
    }
}
