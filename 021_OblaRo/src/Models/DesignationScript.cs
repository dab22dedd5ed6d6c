using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// A script of designation scenes, each showing one designation of a deposition.
/// </summary>
public class DesignationScript : ScriptBase<DesignationScript, DesignationScene>
{
    public DesignationScript(IDataContext dataContext)
        : base(MediaType.DesignationScript, dataContext)
    {
    }

    /// <summary>
    /// Only designations can be attached to its scenes.
    /// </summary>
    public override bool CanChildHaveAttachment(IMediaRecord? record) => record is Designation;
}
