/*
 * Holds one configurable field of an exhibit label: the content it shows, how the exhibit number
 * is shown, its text style, custom text, prefix, suffix and starting increment. Every property
 * setter goes through Notifier.SetProperty. Only when that reports a change does it raise the
 * Changed event and then a property-changed notification. The text style is watched as well: its
 * own Changed event is forwarded through TextStyle_Changed, so editing the style in place also
 * raises Changed. FillSerializableFields maps the same eight properties by name for persistence,
 * and IsEquivalent compares them.
 */
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Media;
using System;

namespace OblaRo.Models {
    public class ExhibitLabelField : OblaRo.SerializableObject<OblaRo.Models.ExhibitLabelField> {

        private ExhibitLabelContent _content;
        private ExhibitNumberContent _exhibitNumberContent;
        private bool _isEnabled = true;
        private TextStyle _textStyle;
        private String _appendValue = String.Empty;
        private String _prepandValue = String.Empty;
        private string _customText = string.Empty;
        /// <summary>
        /// Kept as text, so the leading zeros of the default "0001" are preserved exactly as
        /// written.
        /// </summary>
        private string _incrementStart = "0001";

        public event EventHandler Changed;

        /// <summary>
        /// Delegates to the main constructor with blank content and its 12-point default font size.
        /// </summary>
        public ExhibitLabelField() : this(ExhibitLabelContent.Blank) {
        }

        public ExhibitLabelField(ExhibitLabelContent content, float fontSize = 12.0f) : base() {
            this.Content = content;
            this.ExhibitNumberContent = ExhibitNumberContent.MediaId;
            // The style is assigned to the field rather than the TextStyle property, so no Changed
            // or property-changed event fires during construction. The subscription the setter
            // would make is therefore added by hand two lines below.
            _textStyle = CreateDefaultTextStyle();
            // Overrides the 22-point default of CreateDefaultTextStyle with the constructor
            // argument, which is 12 unless given.
            _textStyle.Format.FontSize = fontSize;
            _textStyle.Changed += TextStyle_Changed;
        }

        /// <summary>
        /// Forwards any change inside the current style as a Changed event on this field. Only the
        /// style held in _textStyle stays subscribed; the TextStyle setter moves the handler.
        /// </summary>
        private void TextStyle_Changed(object sender, EventArgs e) {
            OnChanged();
        }

        /// <summary>
        /// Returns false for null or for any object that is not an ExhibitLabelField. Otherwise
        /// content, enabled flag, number content and the four strings must match exactly, with
        /// ordinal string equality. Only the text style is compared within the given tolerance.
        /// </summary>
        public override bool IsEquivalent( object other, Tolerance tolerance ) {
            ExhibitLabelField l = other as ExhibitLabelField;
            if ( l == null ) {
                return false;
            }
            if ( Content != l.Content || IsEnabled != l.IsEnabled ) {
                return false;
            }
            if ( ExhibitNumberContent != l.ExhibitNumberContent || IsEnabled != l.IsEnabled ) {
                return false;
            }
            if ( CustomText != l.CustomText ) {
                return false;
            }
            if ( PrependValue != l.PrependValue ) {
                return false;
            }
            if ( AppendValue != l.AppendValue ) {
                return false;
            }
            if ( IncrementStart != l.IncrementStart ) {
                return false;
            }
            return TextStyle.IsEquivalent( l.TextStyle, tolerance );
        }

        protected override void FillSerializableFields( IDataFields fields ) {
            base.FillSerializableFields( fields );
            fields.ForType<ExhibitLabelField>()
                .Add( "Content", r => r.Content, (r, v) => r.Content = v )
                .Add( "ExhibitNumberContent", r => r.ExhibitNumberContent, (r, v) => r.ExhibitNumberContent = v )
                .Add( "IsEnabled", r => r.IsEnabled, (r, v) => r.IsEnabled = v )
                .Add( "TextStyle", r => r.TextStyle, (r, v) => r.TextStyle = v )
                .Add( "CustomText", r => r.CustomText, (r,v)  => r.CustomText = v )
                .Add( "PrependValue", r => r.PrependValue, (r,v) => r.PrependValue = v)
                .Add( "AppendValue", r => r.AppendValue, (r,v) => r.AppendValue = v)
                .Add( "IncrementStart", r => r.IncrementStart, (r, v) => r.IncrementStart = v)
                ;
        }

        /// <summary>
        /// Builds a solid black, centred style in the SourceSans family. The font size defaults to
        /// 22, but the constructor overwrites it.
        /// </summary>
        public static TextStyle CreateDefaultTextStyle( float fontSize = 22 ) {
            return new TextStyle() {
                Fill = Brushes.SolidBlack,
                Format = {
                    FontSize = fontSize,
                    FontFamily = FontFamily.SourceSans.PersistedName,
                    Alignment = TextAlign.Center
                }
            };
        }

        protected void OnChanged() {
            Notifier.RaiseEvent( Changed, false );
        }

        public ExhibitLabelContent Content {
            get => _content;
            set {
                // When SetProperty reports no change, nothing is raised, so assigning the current
                // value is silent. Otherwise Changed fires before the property-changed
                // notification.
                if ( !Notifier.SetProperty( ref _content, value, out ExhibitLabelContent oldValue ) ) {
                    return;
                }
                OnChanged();
                OnPropertyChanged( nameof( Content ) );
            }
        }

        public ExhibitNumberContent ExhibitNumberContent {
            get => _exhibitNumberContent;
            set {
                if ( !Notifier.SetProperty( ref _exhibitNumberContent, value, out ExhibitNumberContent oldValue ) ) {
                    return;
                }
                OnChanged();
                OnPropertyChanged( nameof( ExhibitNumberContent ) );
            }
        }

        public bool IsEnabled {
            get => _isEnabled;
            set {
                if ( !Notifier.SetProperty( ref _isEnabled, value, out bool oldValue ) ) {
                    return;
                }
                OnChanged();
                OnPropertyChanged( nameof( IsEnabled ) );
            }
        }

        public TextStyle TextStyle {
            get => _textStyle;
            set {
                // On a real change, the handler moves from the old style to the new one. Without
                // removing it, edits to a replaced style would still raise Changed on this field.
                // A null style is handled on either side.
                if ( !Notifier.SetProperty( ref _textStyle, value, out TextStyle oldTextStyle ) ) {
                    return;
                }
                if ( oldTextStyle != null ) {
                    oldTextStyle.Changed -= TextStyle_Changed;
                }
                if ( value != null ) {
                    value.Changed += TextStyle_Changed;
                }
                OnChanged();
                OnPropertyChanged( nameof( TextStyle ) );
            }
        }

        public string CustomText {
            get => _customText;
            set {
                if ( !Notifier.SetProperty( ref _customText, value, out string oldValue ) ) {
                    return;
                }
                OnChanged();
                OnPropertyChanged( nameof( CustomText ) );
            }
        }

        public string PrependValue {
            get => _prepandValue;
            set {
                if ( !Notifier.SetProperty( ref _prepandValue, value, out string oldValue ) ) {
                    return;
                }
                OnChanged();
                OnPropertyChanged( nameof( PrependValue ) );
            }
        }

        public string AppendValue {
            get => _appendValue;
            set {
                if ( !Notifier.SetProperty( ref _appendValue, value, out string oldValue ) ) {
                    return;
                }
                OnChanged();
                OnPropertyChanged( nameof( AppendValue ) );
            }
        }

        public string IncrementStart {
            get => _incrementStart;
            set {
                if ( !Notifier.SetProperty( ref _incrementStart, value, out string oldValue ) ) {
                    return;
                }
                OnChanged();
                OnPropertyChanged( nameof( IncrementStart ) );
            }
        }
    }
}
