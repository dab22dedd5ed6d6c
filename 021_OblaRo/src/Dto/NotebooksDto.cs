using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using System;
using System.Xml.Serialization;

namespace OblaRo.Dto
{
    /// <summary>
    /// Notebook transport object.
    /// </summary>
    [XmlType("Notebook")]
    public class NotebookDto : DataTransferObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotebookDto"/> class for serialization and deserialization
        /// purposes only.
        /// </summary>
        public NotebookDto()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotebookDto"/> class for serialization from an existing
        /// <see cref="Notebook"/> and store to transport.
        /// </summary>
        /// <param name="n">The notebook.</param>
        /// <param name="includeSubnotebooks">
        /// <c>false</c> excludes subnotebooks from the transport object.
        /// </param>
        public NotebookDto(Notebook n, bool includeSubnotebooks)
        {
            // Attributes stays null when the notebook has none, and the element is then left out
            // of the XML.
            var attributes = n.Attributes;

            if(attributes != null)
                Attributes = new NotebookAttributesDto(attributes);

            this.DisplayOrder = n.DisplayOrder;
            // Flags are stored as their integer value.
            this.Flags = (int)n.Flags;

            // Name is written only for a notebook that needs no attachment, and its children only
            // when subnotebooks are requested. Every other case writes the attachment's media
            // fields instead and leaves Name null.
            if (!n.IsAttachmentRequired)
            {
                Name = n.Name;
                // Children are always exported with includeSubnotebooks true, so passing true at
                // the top exports the whole subtree.
                if (includeSubnotebooks)
                    Notebooks = n.Children.SelectToArray((Notebook a) => new NotebookDto(a, true));
            }
            else
            {
                // With no attachment, MediaId and MediaName stay null and are omitted from the
                // XML.
                this.MediaId = n.Attachment?.Barcode;

                // Only IL2Media attachments carry a Bates number.
                if (n.Attachment is IL2Media)
                    this.MediaBatesNumber = ((IL2Media)n.Attachment).BatesNumber;

                this.MediaName = n.Attachment?.Name;

                // MediaKey is XmlIgnore and exists only in memory. An attachment that is not an
                // IMediaRecord, including a null one, gets Models.MediaId.EmptyL1 as its media
                // part.
                this.MediaKey = n.Attachment is IMediaRecord m
                    ? new MediaDatabaseKey(n.AttachmentDatabaseId, m.MediaId)
                    : new MediaDatabaseKey(n.AttachmentDatabaseId, Models.MediaId.EmptyL1);
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="MediaDatabaseKey"/> when the <see cref="Notebook"/> being represented is an
        /// attachment.
        /// </summary>
        [XmlIgnore]
        public MediaDatabaseKey MediaKey { get; set; }

        /// <summary>
        /// Gets or sets the attachment's media Id.
        /// </summary>
        [XmlAttribute]
        public string MediaId { get; set; }

        /// <summary>
        /// Gets or sets the name of the notebook or attachment.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the display order.
        /// </summary>
        [XmlAttribute]
        public int DisplayOrder { get; set; }

        /// <summary>
        /// Gets or sets the name of the attached media.
        /// </summary>
        [XmlAttribute]
        public string MediaName { get; set; }

        /// <summary>
        /// Gets or sets the Bates number of the attached media.
        /// </summary>
        [XmlAttribute]
        public string MediaBatesNumber { get; set; }

        /// <summary>
        /// Gets or sets notebook flags.
        /// </summary>
        [XmlAttribute]
        public int Flags { get; set; }

        /// <summary>
        /// Gets or sets the notebook.
        /// </summary>
        [XmlElement("Notebook")]
        public NotebookDto[] Notebooks { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="NotebookAttributesDto"/>.
        /// </summary>
        public NotebookAttributesDto Attributes { get; set; }
    }

    /// <summary>
    /// Represents an XML serializable collection of notebook attributes.
    /// </summary>
    public class NotebookAttributesDto : DataTransferObject<NotebookAttributes>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NotebookAttributesDto"/> class.
        /// </summary>
        /// <remarks>For serialization and deserialization purposes only.</remarks>
        public NotebookAttributesDto()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotebookAttributesDto"/> class.
        /// </summary>
        /// <param name="a">The <see cref="NotebookAttributes"/> from which to read to initialize this object.</param>
        public NotebookAttributesDto(NotebookAttributes a)
        {
            Tags = a.Tags.SelectToArray(Dto.Create);
        }

        /// <summary>
        /// Copies the tags to the specified <see cref="NotebookAttributes"/>.
        /// </summary>
        /// <param name="destination">The <see cref="NotebookAttributes"/> to which to copy.</param>
        /// <param name="deepCopy"><c>false</c> to copy as a reference; otherwise as a new instance.</param>
        public override void CopyTo(NotebookAttributes destination, bool deepCopy = false)
        {
            // SetItems replaces the tag list as a whole. When no tags are read, the destination's
            // tags are left as they are.
            if (Tags.TryGetValues(out var tags))
                destination.Tags.SetItems(tags);
        }

        /// <summary>
        /// Gets or sets the Tags.
        /// </summary>
        [XmlElement("Tag")]
        public ValueDto<Tag>[] Tags { get; set; }
    }

    /// <summary>
    /// Transfer object from wich to serialize/deserialize notebook export information.
    /// </summary>
    [XmlRoot("OblaRoNotebooks")]
    public class NotebookExportDto : RootDto
    {
        /// <summary>
        /// RootDto keeps only three components of this, so it is written as "1.0.0".
        /// </summary>
        static readonly Version CurrentVersion = new Version(1, 0, 0, 0);

        /// <summary>
        /// For serialization and deserialization purposes only.
        /// </summary>
        public NotebookExportDto()
            : base(CurrentVersion)
        {
        }

        /// <summary>
        /// Gets or sets the exported notebooks.
        /// </summary>
        [XmlElement("Notebook")]
        public NotebookDto[] Notebooks { get; set; }
    }
}
