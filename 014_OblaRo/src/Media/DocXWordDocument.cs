/*
 * Exposes a Word file on disk, read through the DocX library, as sections, tables, paragraphs and
 * plain text. The loaded DocX object is kept in _docx: the reference counter's first-added
 * callback loads it and its last-removed callback disposes it, both under SyncLock. Each reader
 * tries to hold an existing reference and returns an empty result when none is held or nothing was
 * loaded. Otherwise it converts the DocX objects into read-only WordDocument models while
 * reporting progress on the given status. Text extraction walks the raw XML recursively instead of
 * using DocX's paragraph objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Novacode;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Threading;
using Document = Novacode.Document;
using Paragraph = Novacode.Paragraph;
using Section = Novacode.Section;
using Table = Novacode.Table;

namespace OblaRo.Media
{
   [ServiceRegistration(
      CreationPolicy.Registered,
      typeof(IWordDocument))]
   public class DocXWordDocument :
      FileBase,
      IWordDocument
   {
      /// <summary>
      /// Built with OnFirstReferenceAdded and OnLastReferenceRemoved as its callbacks, so loading
      /// and disposing of _docx follow the reference count rather than Open and Close directly.
      /// </summary>
      private readonly ReferenceCounter _referenceCounter;
      /// <summary>
      /// Null when no load has run, after disposal, or when the file did not exist at load time;
      /// every reader checks it after taking a hold.
      /// </summary>
      private DocX _docx;

      public DocXWordDocument(
         string path,
         IMediaContext mediaContext) :
            base(
               path,
               mediaContext.FileManager)
      {
         _referenceCounter = new(
            OnFirstReferenceAdded,
            OnLastReferenceRemoved);

         MediaContext = mediaContext;
      }

      protected IMediaContext MediaContext { get; }

      /// <summary>
      /// Open and Close only forward to AddReference and RemoveReference, so each Open needs a
      /// matching Close before the document can be released.
      /// </summary>
      public void Open(CancellationToken token)
      {
         AddReference(token);
      }

      public void Close()
      {
         RemoveReference();
      }

      public void AddReference(CancellationToken token)
      {
         _referenceCounter.AddReference(token);
      }

      public void RemoveReference()
      {
         _referenceCounter.RemoveReference();
      }

      public IDisposable HoldReference(CancellationToken token)
      {
         return _referenceCounter.HoldReference(token);
      }

      /// <summary>
      /// Readers use this instead of HoldReference, so a read that finds no hold returns an empty
      /// result rather than opening the file itself.
      /// </summary>
      public bool TryHoldReferenceIfAny(out IDisposable held)
      {
         return _referenceCounter.TryHoldReferenceIfAny(out held);
      }

      /// <summary>
      /// Splits the flat paragraph list into sections with GetSectionsInternal, then converts each
      /// section together with its paragraphs and tables.
      /// </summary>
      public IReadOnlyArray<IWordDocumentSection> GetSections(IExecutionStatus status)
      {
         // open the document (incrementing the reference count)
         if (!TryHoldReferenceIfAny(
            out var heldDocxFile))
         {
            return ReadOnlyArray<IWordDocumentSection>.Empty;
         }

         // Disposing the hold releases the reference taken above, which may unload the document if
         // it was the last one.
         using (heldDocxFile)
         {
            if (_docx == null)
            {
               return ReadOnlyArray<IWordDocumentSection>.Empty;
            }

            status.Message = "Reading document...";
            status.SetPercentComplete(0f, 1f);

            var results = new List<IWordDocumentSection>();

            var sections = GetSectionsInternal(
               status.ToRange(0.75f));

            // Each converted section adds an equal share of progress, e.g. four sections add 0.25
            // each.
            var increment = 1.0f / sections.Count;

            foreach (var section in sections)
            {
               results.Add(
                  Convert(section));

               status.PercentComplete += increment;
            }

            status.Message = null;
            status.SetPercentComplete(1f, 1f);

            return results.AsReadOnlyArray();
         }
      }

      public IReadOnlyArray<IWordDocumentTable> GetTables(IExecutionStatus status)
      {
         // open the document (incrementing the reference count)
         if (!TryHoldReferenceIfAny(
            out var heldDocxFile))
         {
            return ReadOnlyArray<IWordDocumentTable>.Empty;
         }

         using (heldDocxFile)
         {
            if (_docx == null)
            {
               return ReadOnlyArray<IWordDocumentTable>.Empty;
            }

            status.Message = "Reading document...";
            status.SetPercentComplete(0f, 1f);

            var results = new List<IWordDocumentTable>();

            var tables = GetTablesInternal(
               status.ToRange(0.75f));

            var increment = 1.0f / tables.Count;

            foreach (var table in tables)
            {
               results.Add(
                  Convert(table));

               status.PercentComplete += increment;
            }

            status.Message = null;
            status.SetPercentComplete(1f, 1f);

            return results.AsReadOnlyArray();
         }
      }

      public IReadOnlyArray<IWordDocumentParagraph> GetParagraphs(IExecutionStatus status)
      {
         // open the document (incrementing the reference count)
         if (!TryHoldReferenceIfAny(out var heldDocxFile))
         {
            return ReadOnlyArray<IWordDocumentParagraph>.Empty;
         }

         using (heldDocxFile)
         {
            if (_docx == null)
            {
               return ReadOnlyArray<IWordDocumentParagraph>.Empty;
            }

            status.Message = "Reading document...";
            status.SetPercentComplete(0f, 1f);

            var results = new List<IWordDocumentParagraph>();

            var paragraphs = _docx.Paragraphs;

            var increment = 1.0f / paragraphs.Count;

            foreach (var paragraph in paragraphs)
            {
               results.Add(
                  Convert(paragraph));

               status.PercentComplete += increment;
            }

            status.Message = null;
            status.SetPercentComplete(1f, 1f);

            return results.AsReadOnlyArray();
         }
      }

      /// <summary>
      /// Returns null when no reference is held, but an empty string when a reference is held and
      /// nothing was loaded, so callers can tell the two cases apart.
      /// </summary>
      public string GetText(IExecutionStatus status)
      {
         // open the document (incrementing the reference count)
         if (!TryHoldReferenceIfAny(out var heldDocxFile))
         {
            return null;
         }

         using (heldDocxFile)
         {
            if (_docx == null)
            {
               return string.Empty;
            }

            status.Message = "Reading document...";
            status.SetPercentComplete(0f, 1f);

            var result = GetTextInternal();

            status.Message = null;
            status.SetPercentComplete(1f, 1f);

            return result;
         }
      }

      /// <summary>
      /// Leaves _docx null when the file is missing, which the readers turn into empty results; the
      /// lock keeps loading from interleaving with the disposal below.
      /// </summary>
      protected void OnFirstReferenceAdded(CancellationToken token)
      {
         if (!Exists)
         {
            return;
         }

         using (TimedLocker.Lock(SyncLock))
         {
            _docx = DocX.Load(Path);
         }
      }

      protected void OnLastReferenceRemoved()
      {
         using (TimedLocker.Lock(SyncLock))
         {
            // Clearing the field before Dispose means later checks of _docx see null rather than a
            // disposed object.
            var doc = _docx;
            _docx = null;

            doc?.Dispose();
         }
      }

      /// <summary>
      /// Each Convert overload maps one DocX type onto the library-neutral model, nesting down to
      /// paragraphs, which keep only their text.
      /// </summary>
      private IWordDocumentSection Convert(Section docxSection)
      {
         return new WordDocumentSection
         {
            Paragraphs =
               docxSection.SectionParagraphs.SelectToReadOnly(
               Convert),
            Tables =
               docxSection.Tables.SelectToReadOnly(
               Convert)
         };
      }

      private IWordDocumentTable Convert(Table docxTable)
      {
         return new WordDocumentTable
         {
            Rows = docxTable.Rows.SelectToReadOnly(Convert)
         };
      }

      private IWordDocumentTableRow Convert(Row docxRow)
      {
         return new WordDocumentTableRow
         {
            Paragraphs =
               docxRow.Paragraphs.SelectToReadOnly(
               Convert)
         };
      }


      private IWordDocumentParagraph Convert(Paragraph docxParagraph)
      {
         return new WordDocumentParagraph
         {
            Text = docxParagraph.Text
         };
      }

      /// <summary>
      /// Reads the whole table list at once, so progress only jumps from 0 to 1.
      /// </summary>
      private List<Table> GetTablesInternal(IExecutionStatus status)
      {
         status.SetPercentComplete(0f, 1f);

         List<Table> docxTables = _docx.Tables;

         status.SetPercentComplete(1f, 1f);

         return docxTables;
      }

      // Some help here:
      // https://stackoverflow.com/questions/42331402/docx4j-extracting-a-collection-of-paragraphs-from-word-2010-document-section-i/63787772#63787772

      private List<Section> GetSectionsInternal(IExecutionStatus status)
      {
         // In Word XML a section's properties (sectPr) sit inside the last paragraph of every
         // section except the final one, whose sectPr is a child of the body, so the loop cuts the
         // paragraph list at each paragraph holding a sectPr. Example: P1, P2 (with sectPr), P3,
         // P4 gives a section [P1, P2] here and a final [P3, P4] after the loop.
         var docxParagraphs = _docx.Paragraphs;
         var paragraphsInSection = new List<Paragraph>();
         var sections = new List<Section>();

         var increment = 1.0f / docxParagraphs.Count;

         status.SetPercentComplete(0f, 1f);

         // for each paragraph, 
         foreach (Paragraph docxPara in docxParagraphs)
         {
            // find the section properties held by the paragraph, if any
            var paragraphLastDescendant = docxPara.Xml.Descendants()
                                                  .FirstOrDefault(
                                                     s =>
                                                        s.Name.LocalName == "sectPr");

            // if the paragraph doesn't end a section
            if (paragraphLastDescendant == null)
            {
               // add the paragraph to the collection
               paragraphsInSection.Add(docxPara);
            }
            else
            {
               // add the paragraph, then the section, to the collections
               paragraphsInSection.Add(docxPara);

               // The sectPr found inside the paragraph supplies the section's properties, and the
               // accumulated list, including that paragraph, becomes its paragraphs.
               var docxSection = new Section(_docx.Document, paragraphLastDescendant)
               {
                  SectionParagraphs = paragraphsInSection
               };

               sections.Add(docxSection);

               // clear all paragraphs for a new section
               paragraphsInSection = new List<Paragraph>();
            }

            status.PercentComplete += increment;
         }

         // Paragraphs left after the last sectPr-bearing paragraph belong to the body-level
         // section; that section is added whenever a body element is found, even if the leftover
         // list is empty.
         var xmlBody = _docx.Xml.Element(
            XName.Get("body", DocX.w.NamespaceName));

         if (xmlBody != null)
         {
            // the last paragraphs are NOT PART of a section. Their section properties are part of the body,
            // which requires us to "invent" a new section for them and therefore
            // have to construct a Novacode.Section object manually.

            var lastParagraph = xmlBody.Element(
               XName.Get("sectPr", DocX.w.NamespaceName));

            var docxSection = new Section(_docx.Document, lastParagraph)
            {
               SectionParagraphs = paragraphsInSection
            };

            sections.Add(docxSection);
         }

         status.SetPercentComplete(1f, 1f);

         return sections;
      }

      /// <summary>
      /// Walks the whole document XML in document order, so text inside tables comes out in the
      /// same pass, with cell and row separators supplied by ToText.
      /// </summary>
      private string GetTextInternal()
      {
         // inspired here: https://docs.microsoft.com/en-us/dotnet/api/system.xml.linq.xelement.value?view=net-5.0

         StringBuilder sb = new();

         GetTextRecursive(
            _docx.Xml,
            ref sb);

         return sb.ToString();
      }

      /// <summary>
      /// Pre-order, depth-first: an element's own text is appended before its children's, and a
      /// form feed follows a sectPr's subtree to mark a section boundary. Example: a run holding t
      /// "Hi" followed by br yields "Hi\n".
      /// </summary>
      internal static void GetTextRecursive(
         XElement Xml,
         ref StringBuilder sb)
      {
         sb.Append(ToText(Xml));

         if (Xml.HasElements)
         {
            foreach (var element in Xml.Elements())
            {
               GetTextRecursive(
                  element,
                  ref sb);
            }
         }

         if (Xml.Name.LocalName == "sectPr")
         {
            sb.Append('\f');
         }
      }

      /// <summary>
      /// Maps one element to its own text contribution without visiting its children; every name
      /// not listed yields an empty string.
      /// </summary>
      internal static string ToText(XElement e)
      {
         // https://docs.microsoft.com/en-us/previous-versions/office/office-12/ee364735(v=office.12)

         switch (e.Name.LocalName)
         {
            // text, upper-cased if the run is set as caps
            case "t":
            case "delText":
               // Caps is only checked when the text sits directly in a run, by looking for a caps
               // element inside that run's rPr, whose mere presence counts; e.g. t "abc" in such a
               // run returns "ABC".
               if (e.Parent?.Name.LocalName == "r")
               {
                  var face = e.Parent.Elements()
                              .FirstOrDefault(a =>
                                 a.Name.LocalName == "rPr")
                             ?.
                            Elements()
                             .FirstOrDefault(a =>
                                 a.Name.LocalName == "caps");

                  if (face != null)
                  {
                     return e.Value.ToUpper();
                  }
               }

               return e.Value;

            // tab
            case "tc":
            // A table cell emits a tab before its content, because an element's own text is
            // appended before its children's.
            case "tab": return "\t";

            // new table row
            // line break
            case "tr":
            // A row emits a newline before its cells, e.g. a row with cells A and B yields
            // "\n\tA\tB".
            case "br": return "\n";
         }

         return string.Empty;
      }
   }
}
