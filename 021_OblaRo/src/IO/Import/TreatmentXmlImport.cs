using TreatmentDto = OblaRo.Dto.Drawing.TreatmentDto;

namespace OblaRo.IO.Import
{
    /// <summary>
    ///     Represents an importable Treatments XML file.
    /// </summary>
    public class TreatmentXmlImport(string path, IImportContext importContext) : XmlImport(path, importContext)
    {
        /// <summary>
        /// Loads the treatment records and passes them on as a media import; this class imports
        /// nothing itself.
        /// </summary>
        public override async Task Import(IExecutionStatus status)
        {
            // When the file cannot be loaded, nothing is imported and no error reaches the caller.
            if (!TryLoad(out TreatmentDto[] arrayOfData))
            {
                return;
            }

            // Null entries are dropped before the media import sees the array. Passing this import
            // makes it the context of the media import.
            TreatmentMediaImport mediaImport = new(arrayOfData.WhereNotNull().ToReadOnly(), this);         

            await mediaImport.Import(status);
        }
    }


    public abstract class XmlImport<TParent> : XmlImport
        where TParent : class, IParentRecord
    {
        /// <summary>
        /// Parent is left null here.
        /// </summary>
        protected XmlImport(string path, IImportContext importContext)
            : this(path, default, importContext)
        {
        }

        public XmlImport(string path, TParent parent, IImportContext importContext)
            : base(path, importContext)
        {
            Parent = parent;
        }

        /// <summary>
        ///     Gets or sets the parent DTO associated with the imported XML file.
        /// </summary>
        public TParent Parent { get; set; }
    }


    /// <summary>
    ///     Represents a XML file import and the business logic required to perform it.
    /// </summary>
    public abstract class XmlImport : XmlFile, IFileImport
    {
        protected XmlImport(string path, IImportContext importContext) : base(path, importContext.FileManager)
        {
            ImportContext = importContext;

            // Fixed at construction from the file name and never updated afterwards.
            DisplayName = Filename;
        }


        public IImportContext ImportContext { get; }

        /// <summary>
        ///     Gets a user-friendly display name representing the import.
        /// </summary>
        public string DisplayName { get;}


        public abstract Task Import(IExecutionStatus status);
    }
}
