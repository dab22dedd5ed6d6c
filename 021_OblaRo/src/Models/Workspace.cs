/*
 * Describes a workspace by name, file path and preset kind, storable through the serialization
 * framework. Equivalence and the serialized field list cover the same three values.
 */
using OblaRo.Data;

namespace OblaRo.Models;

public class Workspace : SerializableObject<Workspace>
{
    #region Constructors

    public Workspace() : base( DataObjectType.None )
    {
    }

    public Workspace( string path, string name, WorkspacePresetKind preset = WorkspacePresetKind.None ) : base( DataObjectType.None )
    {
        this.Path = path;
        this.Name = name;
        this.Preset = preset;
    }

    /// <summary>
    /// The name is the path's file name without extension, for example a path ending in Layout.xml
    /// gives Layout; the preset keeps its default value.
    /// </summary>
    public Workspace( string path ) : base( DataObjectType.None )
    {
        this.Path = path;
        this.Name = System.IO.Path.GetFileNameWithoutExtension( path );
    }

    #endregion

    #region Framework Overrides

    /// <summary>
    /// Names and paths are compared as exact strings, so paths differing only in letter case are
    /// not equivalent; the tolerance is not used.
    /// </summary>
    public override bool IsEquivalent( object? other, Tolerance tolerance )
    {
        return other is Workspace workspace &&
               this.Name == workspace.Name &&
               this.Path == workspace.Path &&
               this.Preset == workspace.Preset;
    }

    protected override void FillSerializableFields( IDataFields fields )
    {
        base.FillSerializableFields( fields );
        fields.ForType<Workspace>()
            .Add<string>( "Name",
                          r => r.Name,
                          ( r, v ) => r.Name = v )
            .Add<string>( "Path",
                          r => r.Path,
                          ( r, v ) => r.Path = v )
            .Add<WorkspacePresetKind>( "Preset",
                          r => r.Preset,
                          ( r, v ) => r.Preset = v );
    }

    #endregion

    public WorkspacePresetKind Preset { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;
}
