using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Spatial;

namespace OblaRo.Models;

/// <summary>
/// Defines the layout, grid, margins, and field positions for label sheet printing.
/// </summary>
public class PrintTemplate :
    SerializableObject<PrintTemplate>
{
    #region properties

    /// <summary>
    /// Gets or sets stroke that outlines each "Label" segment in a print sheet.
    /// If this stroke is null/empty, no outline is drawn.
    /// </summary>
    public Stroke? Border  { get; set; }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Gets or sets the space between labels within a page, vertically and
    /// horizontally.
    /// </summary>
    public Size Gap { get; set; }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Gets or sets the orientation of the sheet paper represented by this
    /// template.
    /// </summary>
    public PageOrientation Orientation { get; set; }

    //--------------------------------------------------------------------------

    ///<summary>
    ///Gets or sets the number of columns that a page is separated into 
    ///for printing. This also determines the number of times each item
    ///is repeated in a row on the page.
    ///</summary>
    public int ColumnCount { get; set; }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Gets or sets the number of rows that a page is separated into for
    /// printing. This also determines the number of times each item is
    /// repeated in a column on the page.
    /// </summary>
    public int RowCount { get; set; }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Gets or sets the amount of space between the page of paper and the
    /// printed label text.
    /// </summary>
    public Thickness Margin { get; set; }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Gets or sets the name of the template.
    /// </summary>
    public string Name { get; set; }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Gets or sets whether to scale to fit the printable area of the sheet,
    /// or position fields statically on the page.
    /// </summary>
    public bool ScaleToFit { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to allow editing of field IDs and Positions.
    /// </summary>
    public bool CanEditFields { get; set; } = true;

    /// <summary>
    /// Gets the collection of fields which appear on each label.
    /// </summary>
    public ObservableList<LabelField> Fields { get; }
        = new ObservableList<LabelField>();

    //--------------------------------------------------------------------------

    /// <summary>
    /// Gets the default print template.
    /// </summary>
    public static PrintTemplate Default => Defaults[1];

    //--------------------------------------------------------------------------

    /// <summary>
    /// Gets all default print templates.
    /// </summary>
    public static IReadOnlyArray<PrintTemplate> Defaults { get; } =
        new[]
        {
            new PrintTemplate(PageOrientation.Portrait, 1, 1)
            {
                // Entry 0 of Defaults, while Default returns entry 1, so inserting or reordering
                // entries changes Default. Its explicit Name replaces the constructor's "1 x 1
                // Portrait", which the next entry gets, and keeps the two apart in IsEquivalent,
                // which compares Name. It has no Fields and turns off both ScaleToFit and
                // CanEditFields.
                Name         = "1 x 1 Full Portrait",
                ScaleToFit   = false,
                CanEditFields = false,
            },
            new PrintTemplate(PageOrientation.Portrait, 1, 1)
            {
                Fields =
                {
                    new LabelField(LabelContent.SourceId  ) { Position = LabelPosition.TopLeft,     IsEnabled = false },
                    new LabelField(LabelContent.BatesNumber) { Position = LabelPosition.TopCenter,    IsEnabled = false },
                    new LabelField(LabelContent.Id        ) { Position = LabelPosition.TopRight                      },
                    new LabelField(LabelContent.Name      ) { Position = LabelPosition.BottomLeft,    IsEnabled = false },
                    new LabelField(LabelContent.Barcode   ) { Position = LabelPosition.BottomCenter,  IsEnabled = false },
                    new LabelField(LabelContent.PageNumber) { Position = LabelPosition.BottomRight,   IsEnabled = false },
                },
            },
            new PrintTemplate(PageOrientation.Landscape, 1, 2)
            {
                Fields =
                {
                    new LabelField(LabelContent.Name      ) { Position = LabelPosition.TopLeft,    IsEnabled = false },
                    new LabelField(LabelContent.BatesNumber) { Position = LabelPosition.TopCenter,   IsEnabled = false },
                    new LabelField(LabelContent.Id        ) { Position = LabelPosition.TopRight                    },
                    new LabelField(LabelContent.Empty     ) { Position = LabelPosition.BottomLeft,   IsEnabled = false },
                    new LabelField(LabelContent.Barcode   ) { Position = LabelPosition.BottomCenter, IsEnabled = false },
                    new LabelField(LabelContent.PageNumber) { Position = LabelPosition.BottomRight,  IsEnabled = false },
                },
            },
            new PrintTemplate(PageOrientation.Portrait, 2, 2)
            {
                Fields =
                {
                    new LabelField(LabelContent.Name      ) { Position = LabelPosition.TopLeft,    IsEnabled = false },
                    new LabelField(LabelContent.BatesNumber) { Position = LabelPosition.TopCenter,   IsEnabled = false },
                    new LabelField(LabelContent.Id        ) { Position = LabelPosition.TopRight                    },
                    new LabelField(LabelContent.Empty     ) { Position = LabelPosition.BottomLeft,   IsEnabled = false },
                    new LabelField(LabelContent.Barcode   ) { Position = LabelPosition.BottomCenter, IsEnabled = false },
                    new LabelField(LabelContent.PageNumber) { Position = LabelPosition.BottomRight,  IsEnabled = false },
                },
            },
            new PrintTemplate(PageOrientation.Landscape, 2, 3)
            {
                Fields =
                {
                    new LabelField(LabelContent.Name      ) { Position = LabelPosition.TopLeft,    IsEnabled = false },
                    new LabelField(LabelContent.BatesNumber) { Position = LabelPosition.TopCenter,   IsEnabled = false },
                    new LabelField(LabelContent.Id        ) { Position = LabelPosition.TopRight                    },
                    new LabelField(LabelContent.Empty     ) { Position = LabelPosition.BottomLeft,   IsEnabled = false },
                    new LabelField(LabelContent.Barcode   ) { Position = LabelPosition.BottomCenter, IsEnabled = false },
                    new LabelField(LabelContent.PageNumber) { Position = LabelPosition.BottomRight,  IsEnabled = false },
                },
            },
            new PrintTemplate(PageOrientation.Portrait, 3, 3)
            {
                Fields =
                {
                    new LabelField(LabelContent.Name      ) { Position = LabelPosition.TopLeft,    IsEnabled = false },
                    new LabelField(LabelContent.BatesNumber) { Position = LabelPosition.TopCenter,   IsEnabled = false },
                    new LabelField(LabelContent.Id        ) { Position = LabelPosition.TopRight                    },
                    new LabelField(LabelContent.Empty     ) { Position = LabelPosition.BottomLeft,   IsEnabled = false },
                    new LabelField(LabelContent.Barcode   ) { Position = LabelPosition.BottomCenter, IsEnabled = false },
                    new LabelField(LabelContent.PageNumber) { Position = LabelPosition.BottomRight,  IsEnabled = false },
                },
            },
        }.AsReadOnlyArray();

    #endregion

    #region constructors

    /// <summary>
    /// Initializes a new instance of <see cref="PrintTemplate"/>.
    /// </summary>
    public PrintTemplate()
        : base(DataObjectType.None)
    {
    }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Initializes a new instance of <see cref="PrintTemplate"/> with the
    /// specified orientation and row/column counts.
    /// </summary>
    /// <param name="orientation">
    /// Orientation of the sheet paper represented by the new print template.
    /// </param>
    /// <param name="rowCount">Number of rows per sheet.</param>
    /// <param name="columnCount">Number of columns per sheet.</param>
    public PrintTemplate(
        PageOrientation orientation,
        int             rowCount,
        int             columnCount)
        :
        base(DataObjectType.None)
    {
        // Assign these before the switch and the name: both read the properties, not the
        // parameters.
        Orientation   = orientation;
        RowCount      = rowCount;
        ColumnCount   = columnCount;

        // Only Portrait and Landscape get a name suffix. Any other value goes to Guard.Throw with
        // an ArgumentOutOfRangeException.
        var orientationText = string.Empty;
        switch (Orientation)
        {
            case PageOrientation.Portrait:
                // nameof fixes the suffix to the enum member's identifier, so renaming a member
                // changes every generated template name.
                orientationText = nameof(PageOrientation.Portrait);
                break;

            case PageOrientation.Landscape:
                orientationText = nameof(PageOrientation.Landscape);
                break;

            default:
                Guard.Throw(
                    new ArgumentOutOfRangeException());
                break;
        }

        // Rows come first. For example, (Landscape, 2, 3) gives "2 x 3 Landscape", and (Landscape,
        // 1, 2) gives "1 x 2 Landscape".
        Name = $"{RowCount} x {ColumnCount} {orientationText}";
    }

    #endregion

    #region methods

    /// <summary>
    /// Determines whether the receiver and the specified object are considered
    /// to be equivalent with a given tolerance.
    /// </summary>
    /// <param name="other">
    /// Another instance with which to compare.
    /// </param>
    /// <param name="tolerance">Tolerance used for double comparisons.</param>
    /// <returns>
    /// true if the receiving instance is equivalent to the specified instance;
    /// otherwise, false.
    /// </returns>
    public override bool IsEquivalent(
        object    other,
        Tolerance tolerance)
    {
        // Null and objects of any other type are never equivalent.
        if (other is not PrintTemplate other2)
        {
            return false;
        }

        // If only one side has a Border, the templates differ. Both null counts as a match.
        if (Border is null && other2.Border is not null ||
            Border is not null && other2.Border is null)
        {
            return false;
        }

        // When Border is null, the ?. yields null, not false, so this falls through. Past the
        // previous check, other2.Border is non-null whenever Border is. The tolerance is not
        // passed to the stroke comparison.
        if (Border?.IsEquivalent(other2.Border) == false)
        {
            return false;
        }

        // Orientation must match exactly. Margin and Gap are compared within the tolerance.
        if (Orientation != other2.Orientation ||
            !Margin.IsEquivalent(other2.Margin, tolerance) ||
            !Gap.IsEquivalent(other2.Gap, tolerance))
        {
            return false;
        }

        // Fields, ScaleToFit and CanEditFields are not compared, so templates that differ only in
        // those are equivalent.
        return
            Name        == other2.Name &&
            ColumnCount == other2.ColumnCount &&
            RowCount    == other2.RowCount;
    }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Copies the values of each field in the receiver to the destination.
    /// </summary>
    /// <param name="destination">Where to copy.</param>
    /// <param name="deepCopy">
    /// true to recursively duplicate any inner collections/objects so that
    /// mutations to them will not propagate to the original; otherwise false
    /// to copy only top-level references.
    /// </param>
    /// <remarks>
    /// Precondition: <paramref name="destination"/> is not null.
    /// </remarks>
    public override void CopyTo(PrintTemplate destination, bool deepCopy = false)
    {
        // Every property is copied, including Name, so the destination takes the source's identity
        // in IsEquivalent.
        destination.Orientation   = Orientation;
        destination.ColumnCount   = ColumnCount;
        destination.RowCount      = RowCount;
        destination.Name          = Name;
        // A shallow copy shares one Stroke instance between both templates. A deep copy clones it.
        // A null Border stays null either way.
        destination.Border        =                 deepCopy    ?
                                    Border?.Clone(true)           :
                                    Border;
        destination.Gap           = Gap;
        destination.Margin        = Margin;
        destination.CanEditFields = CanEditFields;
        destination.ScaleToFit    = ScaleToFit;
        // Fields has no setter, so its contents are replaced instead. On a shallow copy both
        // templates hold the same LabelField instances, and editing one field shows up in both.
        destination.Fields.SetItems(deepCopy ?
                                    Fields.SelectClonesToReadOnly(true) :
                                    Fields.ReadOnly);
    }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Fill each of the receiver's data fields from the supplied
    /// <see cref="IDataFields"/> instance.
    /// </summary>
    /// <param name="fields"><see cref="IDataFields"/> to fill.</param>
    protected override void FillSerializableFields(
        IDataFields fields)
    {
        // Register the base fields before this type's own.
        base.FillSerializableFields(fields);

        // Each value is stored under its property name through nameof, so renaming a property
        // changes the serialized key. Fields has no setter and is registered as a list through its
        // getter.
        fields.ForType<PrintTemplate>()
            .Add(nameof(Orientation),
                 r => r.Orientation,
                 (r, v) => r.Orientation = v)
            .Add(nameof(ColumnCount),
                 r => r.ColumnCount,
                 (r, v) => r.ColumnCount = v)
            .Add(nameof(RowCount),
                 r => r.RowCount,
                 (r, v) => r.RowCount = v)
            .Add(nameof(Name),
                 r => r.Name,
                 (r, v) => r.Name = v)
            .Add(nameof(Border),
                 r => r.Border,
                 (r, v) => r.Border = v)
            .Add(nameof(Gap),
                 r => r.Gap,
                 (r, v) => r.Gap = v)
            .Add(nameof(Margin),
                 r => r.Margin,
                 (r, v) => r.Margin = v)
            .Add(nameof(CanEditFields),
                 r => r.CanEditFields,
                 (r, v) => r.CanEditFields = v)
            .Add(nameof(ScaleToFit),
                 r => r.ScaleToFit,
                 (r, v) => r.ScaleToFit = v)
            .AddListField(
                nameof(Fields),
                r => r.Fields);
    }

    #endregion
}
