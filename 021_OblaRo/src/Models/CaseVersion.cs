/*
 * Concrete case header type that adds nothing to its base: it carries only the key and the version
 * string.
 */
using OblaRo.Data;

namespace OblaRo.Models;

public class CaseVersion : CasePropertiesBase<CaseVersion>
{
    #region constructors

    public CaseVersion(IDataContext dataContext) : base(dataContext)
    {       
    }
    #endregion
}
