/*
 * Describes an outline through its brush, joint style and thickness. Each setter raises change and
 * property notifications only when the value differs. The current brush's own Changed event is
 * relayed as a change of the stroke. FillSerializableFields registers the three properties with a
 * field provider, which then drives copying and the ISerializable members.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;

namespace OblaRo.Drawing
{
    public class Stroke : PlatformObject<Stroke>, ICanTransform<Stroke>, ISerializable
    {
        public Stroke()
        {
            // The provider is built from FillSerializableFields, so a subclass override of it also
            // affects copying and serialization.
            _fieldProvider = DataFieldProvider.Create(GetType(), DataObjectType.Stroke, FillSerializableFields);
            // The default brush comes from a field initializer, which bypasses the Brush setter,
            // so it has to be subscribed here.
            _brush.Changed += HandleBrushChanged;
        }

        public override void CopyTo(Stroke destination, bool copyPlatformInstanceReference, bool deepCopy = false)
        {
            base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
            // Copies the fields registered in FillSerializableFields after the base copy.
            _fieldProvider.CopyValues(this, destination, deepCopy);
        }

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            if (other is not Stroke rhs)
                return false;

            // Joint style must match exactly; brush and thickness are compared within the
            // tolerance.
            if (!Brush.IsEquivalent(rhs.Brush, tolerance) || 
                JointStyle != rhs.JointStyle ||
                !Thickness.IsEquivalent(rhs.Thickness, tolerance))
            {
                return false;
            }

            return true;
        }
        
        public Stroke Transform(ITransform matrix)
        {
            // Works on a deep clone and swaps in the transformed brush, so this stroke's own
            // fields are not reassigned.
            var result = Clone(true);
            result.Brush = result.Brush.Transform(matrix);
            return result;
        }

        /// <summary>
        /// An override that calls base first keeps the Stroke fields registered.
        /// </summary>
        protected virtual void FillSerializableFields(IDataFields fields)
        {
            fields.ForType<Stroke>()
                  .Add<Brush>("Brush",
                              r => r.Brush,
                              (r, v) => r.Brush = v)
                  .Add<StrokeJointStyle>("JointStyle",
                                         r => r.JointStyle,
                                         (r, v) => r.JointStyle = v)
                  .Add<float>("Thickness",
                              r => r.Thickness,
                              (r, v) => r.Thickness = v);
        }

        private readonly IDataFieldProvider _fieldProvider;

        private Brush _brush = new SolidColorBrush(Colors.Black);
        private StrokeJointStyle _jointStyle;
        private float _thickness;

        public Brush Brush
        {
            get => _brush;
            set
            {
                if (!Notifier.SetProperty(ref _brush, value, out var oldValue)) return;
                // Moves the Changed subscription from the old brush to the new one, so only the
                // current brush is relayed and a replaced brush keeps no link to this stroke.
                if (oldValue != null) oldValue.Changed -= HandleBrushChanged;
                if (value    != null) value.Changed    += HandleBrushChanged;
                OnChanged();
                NotifyPropertyChanged();
            }
        }

        private void HandleBrushChanged(object sender, System.EventArgs e)
        {
            // Relays brush edits as a change of this stroke without raising a property-changed
            // notification.
            OnChanged(false);
        }

        public StrokeJointStyle JointStyle
        {
            get => _jointStyle;
            set
            {
                if (!Notifier.SetProperty(ref _jointStyle, value)) return;
                OnChanged();
                NotifyPropertyChanged();
            }
        }

        public float Thickness
        {
            get => _thickness;
            set
            {
                if (!Notifier.SetProperty(ref _thickness, value)) return;
                OnChanged();
                NotifyPropertyChanged();
            }
        }

        DataObjectType ISerializable.Type => _fieldProvider.SerializingType;
        string ISerializable.SubType => _fieldProvider.SerializingSubType;
        IReadOnlyArray<DataField> ISerializable.DataFields => _fieldProvider.Fields;
    }
}
