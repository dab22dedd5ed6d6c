/*
 * A database record describing one highlighter: its number, description, colour, display order,
 * group, and audit fields for creation and modification. Each property setter updates its backing
 * field through Notifier.SetProperty. Only on a change does it mark the record dirty with SetDirty
 * and raise a property-changed notification. AutoId is the record's primary key, both in the
 * serialized field map and through the PrimaryKey override. Id is a separate number used in the
 * display name and default description.
 */
using OblaRo.Data;
using OblaRo.Drawing;
using System;

namespace OblaRo.Models {
    public class Highlighter : Record<Highlighter>, OblaRo.IHasColor {
        private int _autoId;
        private int _id;
        private int _createdBy;
        private DateTime _createdOn;
        private int? _modifiedBy;
        private DateTime? _modifiedOn;
        private string _description;
        private Color _color;
        private int _displayOrder;
        private HighlighterGroup _group;

        /// <summary>
        /// A new instance takes its AutoId from Record.GetNextPhantomPrimaryKey. The value is
        /// assigned to the field directly, so the record is not marked dirty at construction.
        /// </summary>
        public Highlighter( IDataContext dataContext )
            : base( dataContext ) {
            _autoId = Record.GetNextPhantomPrimaryKey();
        }

        public override string ToString() {
            return DisplayName;
        }

        /// <summary>
        /// Builds text from Id alone; with Id 3 it returns "Highlighter #3". Description is not
        /// changed here.
        /// </summary>
        public string GetDefaultDescription() {
            return $"Highlighter #{Id}";
        }

        /// <summary>
        /// AutoId is flagged as the primary key. Group is stored under GroupId as its integer value
        /// and cast back on load, with no check that the number is a defined HighlighterGroup
        /// value.
        /// </summary>
        protected override void FillSerializableFields( IDataFields fields ) {
            base.FillSerializableFields( fields );
            fields.ForType<Highlighter>()
                .Add( "AutoId", r => r.AutoId, ( r, v ) => r.AutoId = v, DataKeyField.PrimaryKey )
                .Add( "Id", r => r.Id, ( r, v ) => r.Id = v )
                .Add( "CreatedBy", r => r.CreatedBy, ( r, v ) => r.CreatedBy = v )
                .Add( "CreatedOn", r => r.CreatedOn, ( r, v ) => r.CreatedOn = v )
                .Add( "ModifiedBy", r => r.ModifiedBy, ( r, v ) => r.ModifiedBy = v )
                .Add( "ModifiedOn", r => r.ModifiedOn, ( r, v ) => r.ModifiedOn = v )
                .Add( "Color", r => r.Color, ( r, v ) => r.Color = v )
                .Add( "DisplayOrder", r => r.DisplayOrder, ( r, v ) => r.DisplayOrder = v )
                .Add( "GroupId", r => (int)r.Group, ( r, v ) => r.Group = (HighlighterGroup)v )
                .Add( "Description", r => r.Description, ( r, v ) => r.Description = v )
                ;
        }

        /// <summary>
        /// Combines Id and Description: Id 3 and Description "Yellow" give "3. Yellow". A null
        /// Description yields "3. ".
        /// </summary>
        public String DisplayName => $"{Id}. {Description}";

        public int AutoId {
            get => _autoId;
            set {
                if ( !Notifier.SetProperty( ref _autoId, value ) ) {
                    return;
                }
                SetDirty();
                OnPropertyChanged( nameof( AutoId ) );
            }
        }

        public int Id {
            get => _id;
            set {
                if ( !Notifier.SetProperty( ref _id, value ) ) {
                    return;
                }
                SetDirty();
                OnPropertyChanged( nameof( Id ) );
            }
        }

        public int DisplayOrder {
            get => _displayOrder;
            set {
                if ( !Notifier.SetProperty( ref _displayOrder, value ) ) {
                    return;
                }
                SetDirty();
                OnPropertyChanged( nameof( DisplayOrder ) );
            }
        }

        /// <summary>
        /// CreatedBy and the other audit properties are virtual, so a subclass may override them.
        /// The base setters mark the record dirty like the rest.
        /// </summary>
        public virtual int CreatedBy
        {
            get => _createdBy;
            set
            {
                if ( !Notifier.SetProperty( ref _createdBy, value ) )
                {
                    return;
                }
                SetDirty();
                OnPropertyChanged( nameof( CreatedBy ) );
            }
        }

        public virtual DateTime CreatedOn {
            get => _createdOn;
            set {
                if ( !Notifier.SetProperty( ref _createdOn, value ) ) {
                    return;
                }
                SetDirty();
                OnPropertyChanged( nameof( CreatedOn ) );
            }
        }

        public virtual int? ModifiedBy {
            get => _modifiedBy;
            set {
                if ( !Notifier.SetProperty( ref _modifiedBy, value ) ) {
                    return;
                }
                SetDirty();
                OnPropertyChanged( nameof( ModifiedBy ) );
            }
        }

        public virtual DateTime? ModifiedOn {
            get => _modifiedOn;
            set {
                if ( !Notifier.SetProperty( ref _modifiedOn, value ) ) {
                    return;
                }
                SetDirty();
                OnPropertyChanged( nameof( ModifiedOn ) );
            }
        }

        /// <summary>
        /// Reads and writes AutoId. The setter goes through the AutoId property, so SetDirty and
        /// the AutoId notification still happen, and then it adds a PrimaryKey notification. An
        /// equal value does nothing.
        /// </summary>
        public override int PrimaryKey {
            get => AutoId;
            set {
                if ( AutoId != value ) {
                    AutoId = value;
                    OnPropertyChanged( nameof( PrimaryKey ) );
                }
            }
        }

        public string Description {
            get => _description;
            set {
                if ( !Notifier.SetProperty( ref _description, value ) ) {
                    return;
                }
                SetDirty();
                OnPropertyChanged( nameof( Description ) );
            }
        }

        public Color Color {
            get => _color;
            set {
                if ( !Notifier.SetProperty( ref _color, value ) ) {
                    return;
                }
                SetDirty();
                OnPropertyChanged( nameof( Color ) );
            }
        }

        public HighlighterGroup Group {
            get => _group;
            set {
                if ( !Notifier.SetProperty( ref _group, value ) ) {
                    return;
                }
                SetDirty();
                OnPropertyChanged( nameof( Group ) );
            }
        }

    }
}
