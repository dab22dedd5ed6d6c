/*
 * Adds three persisted settings to the shared media-attribute base: a pane-lock flag and two
 * arrays of record ids. The id arrays are written as string arrays, each id turned into text with
 * ToString, and read back with DatabaseId.TryParseEach against the Document or Audiovisual type. A
 * null array is written as null, and a failed parse leaves the property null.
 */
using OblaRo.Data;
using OblaRo.Extensions;

namespace OblaRo.Models {
    public abstract class AnnotationAttributesBase<TSelf> : OblaRo.Models.MediaAttributes<TSelf>, OblaRo.Models.IAnnotationAttributes where TSelf : AnnotationAttributesBase<TSelf>, new() {
        protected override void FillSerializableFields(IDataFields fields) {
            base.FillSerializableFields(fields);
            fields.ForType<TSelf>()
                .Add( "IsPaneContentLocked", r => r.IsPaneContentLocked, ( r, v ) => r.IsPaneContentLocked = v )
                .Add( "SharedTreatments", r => r.SharedTreatments?.SelectToArray( i => i.ToString() ), ( r, v ) => r.SharedTreatments = DatabaseId.TryParseEach( typeof( Document ), v, out var parsed ) ? parsed : null )
                .Add( "SharedClips", r => r.SharedClips?.SelectToArray( i => i.ToString() ), ( r, v ) => r.SharedClips = DatabaseId.TryParseEach( typeof( Audiovisual ), v, out var parsed ) ? parsed : null )
            ;
        }

        public bool IsPaneContentLocked { get; set; }

        public DatabaseId[] SharedTreatments { get; set; }

        public DatabaseId[] SharedClips { get; set; }
    }
}
