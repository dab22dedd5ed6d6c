/*
 * Serializable help settings: a server status value and a list of help-topic links, both mapped by
 * name in FillSerializableFields.
 */
using System.Collections.Generic;
using OblaRo.Web;
using OblaRo.Data;

namespace OblaRo.Models {
    public class HelpConfig : OblaRo.SerializableObject<OblaRo.Models.HelpConfig> {
        protected override void FillSerializableFields( IDataFields fields ) {
            base.FillSerializableFields( fields );
            fields.ForType<HelpConfig>()
                .Add( "ServerStatus", r => r.ServerStatus, ( r, v ) => r.ServerStatus = v )
                .AddListField( "Help", r => r.Help )
                ;
        }

        public OblaRo.Web.ServerStatus ServerStatus { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null. AddListField is given only a getter for it.
        /// </summary>
        public List<HelpTopicUri> Help { get; set; } = new();
    }
}
