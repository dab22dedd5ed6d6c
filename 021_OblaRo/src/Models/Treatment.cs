/*
 * Models a treatment media record whose list of shared annotations is kept starting with the
 * treatment itself. The constructor seeds that list with this instance and subscribes to its
 * ItemsChanging event, so shared annotation attributes are updated before each change to the list.
 * When another treatment's state is applied through OnChanging, its list is adopted with its first
 * entry replaced by this instance. A default filename is filled in whenever the database id
 * changes, but only if no filename is set yet.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Settings;

namespace OblaRo.Models;

public class Treatment :
    L3MediaWithFile<Treatment, TreatmentAttributes, Page, INoMedia>,
    IAnnotationRecord
{

    public Treatment( IDataContext dataContext ) : base( MediaType.Treatment, dataContext )
    {
        this.SharedAnnotations = new RecordList<IAnnotationRecord>();
        ( ( IIndexedList<IAnnotationRecord> )this.SharedAnnotations ).SetItems( this );
        ( ( INotifyItems<IAnnotationRecord> )this.SharedAnnotations ).ItemsChanging += this.HandleSharedAnnotationItemsChanging;
    }

    public override bool TryFindExistingMediaPath( out string absolutePath )
    {
        return this.TryFindExistingMediaPath( out absolutePath, this.DataContext );
    }

    public override string GetLabel( IMediaLabelSettings? labelSettings = null )
    {
        return this.GetDefaultLabel( labelSettings );
    }

    public override string GetRelativeFolderPath()
    {
        return this.GetDefaultRelativeFolderPath();
    }

    public void SetDefaultFilename()
    {
        if ( !string.IsNullOrWhiteSpace( this.Filename ) )
        {
            return;
        }

        // The filename is left unchanged when no default can be produced, so it may stay blank
        // after an id change.
        if ( this.TryGetDefaultFilename( out string filename ) )
        {
            this.Filename = filename;
        }
    }

    protected override void OnChanging( IRecord? changed )
    {
        base.OnChanging( changed );

        // The other treatment's first entry is dropped and this instance is put in its place, so
        // index 0 stays this record as the constructor set it; an equivalent list is left alone.
        if ( changed is Treatment other &&
             !other.SharedAnnotations.IsSequenceEquivalent( this.SharedAnnotations ) )
        {
            ( ( IIndexedList<IAnnotationRecord> )this.SharedAnnotations ).SetItems(
                other.SharedAnnotations.Skip(1).Prepend(this).ToReadOnly() );
        }
    }

    protected override void OnDatabaseIdChanged()
    {
        base.OnDatabaseIdChanged();
        this.SetDefaultFilename();
    }

    private void HandleSharedAnnotationItemsChanging( object? sender, CollectionChangeEventArgs<IAnnotationRecord> e )
    {
        this.UpdateSharedAnnotationAttributes();
    }

    IAnnotationAttributes IMediaRecord<IAnnotationAttributes>.GetAttributes() => this.GetAttributes();

    IAnnotationAttributes IMediaRecord<IAnnotationAttributes>.Attributes => this.Attributes;

    public override IMediaSourceRecord? MediaSourceRecord => this.Parent;

    public IRecordList<IAnnotationRecord> SharedAnnotations { get; }

    public bool HasTreatmentFile => true;

}
