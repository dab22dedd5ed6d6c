/*
 * Models a scanned page under a document, together with a page-level rotation attribute. When the
 * parent document shares one file across its pages, the page uses the parent's path and owns no
 * file. In that case its position in the file comes from a ":n" filename, or else from its barcode
 * id. Changing the barcode id writes the old number into the filename first, so the position
 * survives.
 */
using OblaRo.Data;
using OblaRo.Graphics;
using OblaRo.Logging;
using OblaRo.Media;
using System.IO;

namespace OblaRo.Models
{
    public class PageAttributes : MediaAttributes<PageAttributes>, IAnnotateableAttributes
    {
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<PageAttributes>()
                .Add(nameof(RotationDegrees),
                    r => r.RotationDegrees,
                    (r, v) => r.RotationDegrees = v);
        }

        public float RotationDegrees { get; set; }
    }

    public class Page : L2MediaWithFile<Page, PageAttributes, Document, Treatment>, IMediaSourceRecord, IAnnotateableRecord
    {
        public Page(IDataContext dataContext)
            : base(MediaType.Page, dataContext)
        {
        }

        public override string GetRelativeFilePath()
        {
            // A page of a shared multi-page file uses its parent's file path.
            if (IsFileShared)
                return Parent?.GetRelativeFilePath() ?? string.Empty;

            return base.GetRelativeFilePath() ?? string.Empty;
        }

        protected override void OnBarcodeIdChanged(int previousValue)
        {
            base.OnBarcodeIdChanged(previousValue);

            // A previous value of 0 means no position was ever assigned, so there is nothing to
            // keep.
            if (previousValue == 0)
                return;

            if (Parent?.IsFileShared != true)
                return;

            if (GetPageNumberFromFilename().HasValue)
                return;

            // Stores the old barcode id as ":n", so GetPageNumberInFile keeps returning the former
            // position. For example, a previous id of 3 gives ":3".
            Filename = $":{previousValue}";
        }

        public virtual int GetPageNumberInFile()
        {
            // A page with its own file is always page 1 of that file.
            if (Parent?.IsFileShared != true)
                return 1;

            var page = GetPageNumberFromFilename();
            if (page.HasValue)
                return page.Value;

            return BarcodeId;
        }

        private int? GetPageNumberFromFilename() => 
            Filename?.StartsWith(":") == true && int.TryParse(Filename[1..], out var page) ? 
            page : null;

        private bool IsFileShared => Parent?.IsFileShared ?? false;

        public bool IsMultiPageFile => IsFileShared;

        public override bool OwnsFile => !IsFileShared;

        /// <summary>
        /// Matches both ".tif" and ".tiff", ignoring case.
        /// </summary>
        public bool IsTiff => Path.GetExtension(GetRelativeFilePath()).ToLower().StartsWith(".tif");

        public bool IsPdf => Path.GetExtension(GetRelativeFilePath()).ToLower() == ".pdf";
    }
}
