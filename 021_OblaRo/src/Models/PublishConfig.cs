using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// Configuration settings for the current publish process.
/// </summary>
public class PublishConfig :
    SerializableObject<PublishConfig>
{
    #region properties

    /// <summary>
    /// Gets or sets a value indicating whether the 'Designation' should be
    /// treated as only a text field. (Load file publishing only).
    /// </summary>
    public bool IsDesignationAsTextOnly { get; set; }

    #endregion

    #region methods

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

        // The stored key is the property name through nameof, so renaming the property changes the
        // serialized key.
        fields.ForType<PublishConfig>()
              .Add(nameof(IsDesignationAsTextOnly),
                   r => r.IsDesignationAsTextOnly,
                   (r, v) => r.IsDesignationAsTextOnly = v);
    }

    #endregion

    #region Construction

    /// <summary>
    /// Initializes a new instance of the <see cref="PublishConfig"/> class.
    /// </summary>
    public PublishConfig()
        : base(DataObjectType.None)
    {
    }

    #endregion
}
