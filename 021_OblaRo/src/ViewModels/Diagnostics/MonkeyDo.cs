/*
 * Actions the monkey diagnostics can take on pages, annotations and designations, with Nothing as
 * the zero default.
 */
namespace OblaRo.ViewModels.Diagnostics
{
    public enum MonkeyDo
    {
        Nothing = 0,
        /// <summary>
        /// The values are implicitly numbered 1 upward from here.
        /// </summary>
        ViewPages,
        DeletePages,
        ViewAnnotations,
        AddAnnotations,
        EditAnnotations,
        DeleteAnnotations,
        ViewDesignations,
        AddDesignations,
        EditDesignations,
        DeleteDesignations
    }
}
